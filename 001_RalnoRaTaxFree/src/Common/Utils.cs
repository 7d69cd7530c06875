/*
 * Provides helpers for the tax-free module: name and string trimming, passport reading from a
 * scanned MRZ, printer selection and persistence, tax lookup, and a dialog that identifies a sale
 * document. ReadPassportMRZ uses DocumentNameToInformalName to reorder the MRZ name.
 * GetPrinterName and SetPrinterName pass a TaxFreePrinterSetting through ConfigProvider.
 * GetTaxFreeIdentifier asks the user for a document type, series and number, and a validator
 * checks that entry against the repository.
 */
using MRZCodeParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalnoRa.Data;
using RalnoRa.Entities;
using RalnoRa.Framework;
using RalnoRa.Utils;

namespace RalnoRa.TaxFree.Common
{
    public static class Utils
    {
        // necessário para que os caminhos das imagens na criação funcione como xaml
        public static Uri GetUri(string relativepath)
        {
            var assembly = System.Reflection.Assembly.GetCallingAssembly();
            return new Uri(@"pack://application:,,,/" + assembly.GetName()?.Name + @";component/" + relativepath, UriKind.RelativeOrAbsolute);
        }

        public static string TrimToMaxLength(this string str, int maxLength)
        {
            // Null or whitespace yields an empty string. Longer strings are cut before trimming,
            // so "ab  cd" with maxLength 4 becomes "ab  " and then "ab", shorter than the limit. A
            // negative maxLength makes Substring throw.
            if (string.IsNullOrWhiteSpace(str))
                return string.Empty;
            else if (str.Length > maxLength)
                return str.Substring(0, maxLength).Trim();
            else
                return str.Trim();
        }

        public static string FirstName(this string str)
        {
            if (string.IsNullOrWhiteSpace(str))
                return string.Empty;

            // Splits on single spaces, so a leading space makes the first token, and therefore the
            // result, empty.
            return str.Split(' ')[0];
        }

        public static string DocumentNameToInformalName(this string name)
        {
            // Only a name with exactly one comma is reordered: "SILVA, ANA MARIA" becomes "ANA
            // MARIA SILVA", and any other name is returned unchanged. A null name throws here.
            if (name.Split(',') is var splittedName && splittedName.Length == 2)
            {
                return $"{splittedName[1].Trim()} {splittedName[0].Trim()}";
            }

            return name;
        }

        public static string LastName(this string str)
        {
            if (string.IsNullOrWhiteSpace(str))
                return string.Empty;

            var spltiedStr = str.Split(' ');

            // Takes the last space-separated token; a trailing space makes the result empty.
            return spltiedStr[spltiedStr.Length - 1];
        }

        public static PassportData ReadPassportMRZ()
        {
            PassportData passport = null;
            TextRequest textRequest = new TextRequest();
            var value = string.Empty;

            // When RequestText returns false, or the MRZ type is Unknown, the method returns null.
            if (textRequest.RequestText("Faça scan ao Passaporte:", ref value))
            {
                var mrzCode = MrzCode.Parse(value);

                if (mrzCode.Type == CodeType.Unknown)
                {
                    MessageDispatcher.Show("Não foi possível ler a informação do passaporte.");
                }
                else
                {
                    // The birth date has a two-digit year, so the century comes from the current
                    // culture's calendar: with the default Gregorian cutoff, 850312 gives 12 March
                    // 1985. A malformed date makes ParseExact throw out of this method. Country
                    // and DocumentCountry both come from the MRZ country field.
                    passport = new PassportData()
                    {
                        Country = Localization.ConvertToISOAplha2(mrzCode[FieldType.Country]),
                        DateOfBirth = DateTime.ParseExact(mrzCode[FieldType.DateOfBirth], "yyMMdd", System.Globalization.CultureInfo.CurrentCulture),
                        DocumentId = mrzCode[FieldType.DocumentNumber],
                        DocumentCountry = Localization.ConvertToISOAplha2(mrzCode[FieldType.Country]),
                        CustomerName = mrzCode[FieldType.Name].DocumentNameToInformalName()
                    };

                }
            }

            return passport;
        }

        public static IEnumerable<string> GetPrinters()
        {
            // The query is deferred, so each enumeration reads the installed printers again.
            return from string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters
                   orderby printer
                   select printer;
        }

        public static string SelectPrinterFromExisting(string printerName, IEnumerable<string> existingPrinters)
        {
            // Matches case-insensitively against the list and returns null when printerName is
            // blank or not in the list.
            return existingPrinters.FirstOrDefault(pn => !string.IsNullOrWhiteSpace(printerName) && pn.Equals(printerName, System.StringComparison.CurrentCultureIgnoreCase));
        }

        public static string GetPrinterName()
        {
            var configProvider = new ConfigProvider();
            var printerSetting = new TaxFreePrinterSetting();

            // Returns whatever PrinterName the instance holds after Get; a new
            // TaxFreePrinterSetting starts with null.
            configProvider.Get(printerSetting);

            return printerSetting.PrinterName;
        }

        public static void SetPrinterName(string printerName)
        {
            var configProvider = new ConfigProvider();
            var printerSetting = new TaxFreePrinterSetting
            {
                PrinterName = printerName
            };

            // The saved setting carries the current terminal number as its SecondaryId.
            configProvider.Save(printerSetting);
        }

        public static TaxValue GetTaxValue(this int taxCodeId, int taxRegionId)
        {
            try
            {
                var balcao = new TaxCodeProvider();

                // Without a primary tax the result stays null, even if a secondary tax exists. The
                // secondary tax only adds SecondaryId and SecondaryTax to a primary result, whose
                // amounts start at zero.
                var primaryTax = balcao.GetPrimaryTax(taxCodeId, taxRegionId);
                var secondaryTax = balcao.GetSecondaryTax(taxCodeId, taxRegionId);
                TaxValue result = null;
                if (primaryTax != null)
                {
                    result = new TaxValue()
                    {
                        Id = primaryTax.Id,
                        Tax = primaryTax.Tax,
                        TaxCode = primaryTax.TaxCode,
                        TaxType = primaryTax.TaxType,
                        Description = primaryTax.Description,
                        DocumentDescription = primaryTax.DocumentDescription,
                        ExemptionKeyId = primaryTax.ExemptionKeyId,
                        TaxAmount = 0,
                        TaxIncidenceAmount = 0,
                        TaxTotalAmount = 0
                    };
                    if (secondaryTax != null)
                    {
                        result.SecondaryId = secondaryTax.Id;
                        result.SecondaryTax = secondaryTax.Tax;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Provider errors are logged and reported as a null result instead of being
                // thrown.
                Log.Write(ex);
            }

            return null;
        }

        /// <summary>
        /// Returns the tax free path in the user's application data folder.
        /// </summary>
        public static string GetTaxFreeAppDataFolderPath()
        {
            // The path includes the licence number, so each licence gets its own tax-free folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "XD People", XDLicence.Number, "TaxFree");
        }

        public static FunctionResponse<T> GetTaxFreeIdentifier<T>(string caption, ITaxFreeRepository<T> repository, out DocumentIdentifier identifier) where T : ITaxFreeIdentifier
        {
            var wasIssued = new FunctionResponse<T>();

            // Lists only fiscal sale document types and active series, each as an id and display
            // text for the dialog.
            var documents = GlobalVars.GlobalListXConfigDocumentsTypes.Where(x => x.IsFiscalSaleDocument(false)).Select(x => new KeyValuePair<int, string>(x.Id, x.KeyId + " " + x.Description)).ToList();

            var series = GlobalVars.GlobalListXConfigDocumentsSeries.Where(x => !x.Inactive).Select(x => new KeyValuePair<int, string>(x.Id, string.Format("{0} {1}", x.Id, x.Description))).ToList();

            var def = documents.FirstOrDefault(x => x.Key == IniFile.TerminalConfiguration.DefaultDocumentTypeId);
            var se = series.FirstOrDefault(x => x.Key == IniFile.TerminalConfiguration.DefaultSerieId);

            var defaultData = new DocumentIdentifier(IniFile.TerminalConfiguration.DefaultDocumentTypeId, IniFile.TerminalConfiguration.DefaultSerieId, 0);
            // FirstOrDefault on a KeyValuePair list yields Key 0 when the terminal default is
            // absent, so the first entry is used instead; an empty list makes the index throw.
            if (def.Key == 0)
                defaultData.Type = documents[0].Key;
            if (se.Key == 0)
                defaultData.Series = series[0].Key;

            var data = repository.GetLastIssuedDocument();

            var document = new RequestItemOptions("Documento", defaultData.Type, documents, "Value", "Key");
            var serie = new RequestItemOptions("Série", defaultData.Series, series, "Value", "Key");
            var number = new RequestItem<int>("Número", defaultData.Number);

            // The validator reads the current dialog values, queries the repository and stores the
            // response in wasIssued, so the method returns the last check made.
            var validator = new RequestItemValidator(delegate (BaseRequestItem[] allValues)
            {
                wasIssued = repository.TaxFreeWasIssued((int)document.Value, (int)serie.Value, number.Value);

                if (!wasIssued.Success)
                {
                    MessageDispatcher.Show("Não foi emitido TaxFree para este documento");
                }

                return wasIssued.Success;
            });

            MessageDispatcher.RequestData(caption, document, serie, number, validator);

            // The identifier is built from the dialog values, whatever the validator returned.
            identifier = new DocumentIdentifier((int)document.Value, (int)serie.Value, number.Value);

            return wasIssued;
        }
    }
}
