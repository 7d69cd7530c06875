/*
 * Helpers for the tax-free integration: country lookup, coupon printing, repair of issue-model
 * JSON, a prompt that picks a sales document, and voiding of a tax-free form. Printing is routed
 * by MIME type, and plain-text coupons are first rebuilt as a PDF from tag-marked lines, then sent
 * to DocumentPrint. The document prompt takes its choices from GlobalVars and its defaults from
 * the terminal configuration, and its validator asks GlobalBlueRepository whether a form was
 * issued. Both DeleteTaxFree overloads fill GlobalBlueSettings through a ConfigProvider before
 * they build the GlobalBlueClient, and they change local records only after the remote Void
 * succeeds.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using RalnoRa.Data;
using RalnoRa.Entities;
using RalnoRa.Entities.TaxFree;
using RalnoRa.Framework;
using RalnoRa.TaxFree.Common;
using RalnoRa.TaxFree.GlobalBlue.IssueModel;
using RalnoRa.TaxFree.GlobalBlue.Responses;
using RalnoRa.Utils;

namespace RalnoRa.TaxFree.GlobalBlue
{
    static class Utils
    {

        /// <summary>
        /// Matches the code against the alpha-2 column of Localization.CountryCodes, ignoring case,
        /// and returns null when nothing matches. A null code also gives null, because
        /// string.Equals with a null value is false. The alpha-3 code fills both alpha3code and
        /// icaoCode.
        /// </summary>
        internal static Country GetCountry(string countryCode)
        {
            CountryCodes countryCodes = Localization.CountryCodes.FirstOrDefault(x => x.ISO_3166_1_ALPHA_2.Equals(countryCode, StringComparison.InvariantCultureIgnoreCase));
            if (countryCodes == null) return null;

            Country country = new Country()
            {
                alpha2code = countryCodes.ISO_3166_1_ALPHA_2,
                alpha3code = countryCodes.ISO_3166_1_ALPHA_3,
                numericCode = countryCodes.ISO_3166,
                icaoCode = countryCodes.ISO_3166_1_ALPHA_3
            };
            return country;
        }

        /// <summary>
        /// Runs the print on a pool thread but blocks the caller until it ends, so printing is
        /// synchronous from the caller's side.
        /// </summary>
        internal static void PrintTFCoupon(string printerName, string base64data, string mimeType)
        {
            try
            {
                Task t = Task.Run(() =>
                {
                    // A paperless coupon needs no output. Only text/plain and application/pdf,
                    // compared case-sensitively, print anything, and every other type falls
                    // through silently.
                    if (mimeType.Equals("application/paperless", StringComparison.InvariantCultureIgnoreCase)) return;
                    if (mimeType == "text/plain") PrintText(printerName, base64data);
                    if (mimeType == "application/pdf") DocumentPrint.PrintPDF(printerName, base64data);
                });

                // An exception thrown inside the task reaches the catch wrapped in an
                // AggregateException, and that wrapper is what gets rethrown.
                t.Wait();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Turns a base64 text coupon with inline tags into a PDF in memory, one line at a time,
        /// and prints it. A tag changes only the line it is on.
        /// </summary>
        internal static void PrintText(string printerName, string base64data)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                float pointsPerMM = (28.346457f);
                // Sizes are in PDF points: 8 × 28.346457 ≈ 226.8 wide and 150 × 28.346457 ≈ 4252
                // tall.
                float width = 8f * pointsPerMM;
                float height = 150f * pointsPerMM;

                iTextSharp.text.Document document = new iTextSharp.text.Document(new RectangleReadOnly(width, height), 10f, 10f, 10f, 10f);
                PdfWriter pdfWriter = PdfWriter.GetInstance(document, memoryStream);

                document.AddAuthor("Example Vendor");
                document.AddAuthor("Example Partner");
                document.AddCreator("Sample Software");
                document.AddKeywords("eTaxFree");
                document.AddSubject("eTaxFree Ticket");
                document.AddTitle("Sample eTaxFree Ticket");

                // Metadata has to be set before Open, and content can only be added after it.
                document.Open();

                // The bytes are decoded with Encoding.Default, so non-ASCII characters follow the
                // platform's default encoding.
                string data = Encoding.Default.GetString(Convert.FromBase64String(base64data));
                using (StringReader myReader = new StringReader(data))
                {
                    string line;

                    while ((line = myReader.ReadLine()) != null)
                    {
                        // TearOff is handled on its own. It starts a new page, and the rest of the
                        // line still goes through the branches below, so a bare TearOff line also
                        // adds a blank line.
                        if (line.Contains("<TearOff>"))
                        {
                            line = line.Replace("<TearOff>", "");
                            document.NewPage();
                        }

                        // The branch order matters. The combined CENTER+IMG and CENTER+BOLD tags
                        // must be tested before plain CENTER, BOLD and IMG, or they would be
                        // caught by those simpler branches.
                        if (line.Contains("<CENTER><IMG>"))
                        {
                            line = line.Replace("<CENTER><IMG>", "");
                            line = line.Replace("</IMG></CENTER>", "");
                            var theResourceUri = Common.Utils.GetUri("Resources/gb.jpg");
                            System.Windows.Resources.StreamResourceInfo streamResourceInfo = System.Windows.Application.GetResourceStream(theResourceUri);

                            using (streamResourceInfo.Stream)
                            using (System.Drawing.Image logo = System.Drawing.Image.FromStream(streamResourceInfo.Stream))
                                DocumentPrint.AddImage(document, (Bitmap)logo, 140f, 120f);
                        }
                        else if (line.Contains("<CENTER><BOLD>"))
                        {
                            line = line.Replace("<CENTER><BOLD>", "");
                            line = line.Replace("</BOLD></CENTER>", "");
                            document.Add(new Paragraph(line, verdanaBold) { Alignment = Element.ALIGN_CENTER });
                        }
                        else if (line.Contains("<INVERSE>"))
                        {
                            line = line.Replace("<INVERSE>", "");
                            line = line.Replace("</INVERSE>", "");
                            Paragraph inverseText = new Paragraph();
                            Chunk chunk = new Chunk(line);
#pragma warning disable CA1416
                            // A black background with the white font below gives a centred
                            // reversed-video strip.
                            chunk.SetBackground(new BaseColor(0, 0, 0));
#pragma warning restore CA1416
                            chunk.Font = FontFactory.GetFont("Verdana", 8f, BaseColor.White);
                            inverseText.Alignment = Element.ALIGN_CENTER;
                            inverseText.Add(chunk);

                            document.Add(inverseText);
                        }
                        else if (line.Contains("<CENTER>"))
                        {
                            line = line.Replace("<CENTER>", "");
                            line = line.Replace("</CENTER>", "");
                            // A CENTER line gets an explicit line break after it, which the other
                            // text branches do not add.
                            DocumentPrint.CenteredText(document, line);
                            DocumentPrint.BreakLine(document);
                        }
                        else if (line.Contains("<BOLD>"))
                        {
                            line = line.Replace("<BOLD>", "");
                            line = line.Replace("</BOLD>", "");
                            document.Add(new Paragraph(line, verdanaBold));
                        }
                        else if (line.Contains("<BC>"))
                        {
                            line = line.Replace("<BC>", "");
                            line = line.Replace("</BC>", "");
                            DocumentPrint.BarCode(document, line);
                        }
                        else if (line.Contains("<QR>"))
                        {
                            line = line.Replace("<QR>", "");
                            line = line.Replace("</QR>", "");

                            // A QR tag with no payload is dropped instead of drawing an empty
                            // code.
                            if (!string.IsNullOrWhiteSpace(line))
                                DocumentPrint.QRCode(document, line);
                        }
                        else if (line.Contains("<IMG>"))
                        {
                            // Any other line holding IMG gets this logo. The tag text itself is
                            // never printed.
                            var theResourceUri = Common.Utils.GetUri("Resources/eTaxFreeLogo.png");
                            DocumentPrint.AddImage(document, theResourceUri, 104f, 120f);
                        }
                        else if (string.IsNullOrWhiteSpace(line))
                        {
                            DocumentPrint.BreakLine(document);
                        }
                        else if (!string.IsNullOrWhiteSpace(line))
                        {
                            document.Add(new Paragraph(line, verdana));
                        }
                    }
                }

                // Closing the document flushes the PDF into memoryStream. Only after that are the
                // bytes complete.
                document.Close();
                pdfWriter.Close();

                // ToArray copies the finished bytes into a fresh stream. MemoryStream allows this
                // even after it is closed.
                DocumentPrint.PrintPDF(printerName, new MemoryStream(memoryStream.ToArray()));
            }
        }

        /// <summary>
        /// These shared 8-point Verdana fonts are used by the BOLD, CENTER+BOLD and plain-text
        /// branches.
        /// </summary>
        static readonly iTextSharp.text.Font verdanaBold = FontFactory.GetFont("Verdana", 8f, iTextSharp.text.Font.BOLD);
        static readonly iTextSharp.text.Font verdana = FontFactory.GetFont("Verdana", 8f, iTextSharp.text.Font.NORMAL);


        /// <summary>
        /// Returns the JSON minified. If the first parse fails, every backslash that does not start
        /// a valid escape is doubled and the text is parsed again. A second failure, or a root that
        /// is not an object, throws to the caller.
        /// </summary>
        internal static string SanitizeIssueModelJSON(string imJSONString)
        {
            JToken jsonToken = null;
            try
            {
                jsonToken = JToken.Parse(imJSONString);
            }
            catch
            {
                List<int> problemBackslashPositions = new List<int>();

                FindPositionsOfProblemBackslash(imJSONString, problemBackslashPositions, -1);
                // For example, problem positions [8, 12] insert at 8 and then at 13, because the
                // first insertion shifted the later text one character to the right.
                for (int i = 0; i < problemBackslashPositions.Count; i++)
                {
                    int pos = problemBackslashPositions[i];
                    pos = pos + i; //to compensate for the backslashes already inserted
                    imJSONString = imJSONString.Insert(pos, @"\");
                }

                jsonToken = JToken.Parse(imJSONString);
            }
            // Re-parsing as a JObject requires the root to be an object, so a valid JSON array
            // still throws here.
            JObject issueModelJobject = JObject.Parse(jsonToken.ToString());
            
            return issueModelJobject.ToString(Formatting.None);
        }

        /// <summary>
        /// Recursive, one call per backslash found. Positions are appended in ascending order,
        /// which the insertion loop above relies on.
        /// </summary>
        private static void FindPositionsOfProblemBackslash(string jsonText, List<int> bsPosition, int lastPosition)
        {
            // The search starts after lastPosition, so the first call with -1 scans from index 0.
            int bsIndex = jsonText.IndexOf(@"\", lastPosition + 1);

            if (bsIndex != -1)
            {
                string prevChar = jsonText.Substring(bsIndex - 1, 1);
                string nextChar = jsonText.Substring(bsIndex + 1, 1);
                int nextPosition = bsIndex;

                // A valid JSON escape, such as \\, \/, \n or \", is kept as a pair, and the search goes
                // on after both characters. Any other backslash is recorded so a second one can be
                // inserted before it.
                if (!@"\/""bfnrtu".Contains(nextChar))
                {
                    bsPosition.Add(bsIndex);
                }
                else
                {
                    // This skips the escaped character too. In "\\x" the search resumes at index
                    // 2, so the second backslash is not judged on its own.
                    nextPosition = bsIndex + 1;
                }
                FindPositionsOfProblemBackslash(jsonText, bsPosition, nextPosition);
            }
        }

        /// <summary>
        /// Shows a dialog for document type, series and number, and returns the last result of the
        /// issue check. The chosen values come back through identifier whatever that result is.
        /// </summary>
        internal static FunctionResponse<GbDocIdentifier> GetGbDocumentIdentifier(string caption, out DocumentIdentifier identifier)
        {
            FunctionResponse<GbDocIdentifier> wasIssued = new FunctionResponse<GbDocIdentifier>();

            List<KeyValuePair<int, string>> publicPaymentTypes = GlobalVars.GlobalListXConfigDocumentsTypes.Where(x => x.IsFiscalSaleDocument(false)).
                Select(x => new KeyValuePair<int, string>(x.Id, x.KeyId + " " + x.Description)).ToList();

            List<KeyValuePair<int, string>> series = GlobalVars.GlobalListXConfigDocumentsSeries.Where(x => !x.Inactive).
                Select(x => new KeyValuePair<int, string>(x.Id, $"{x.Id} {x.Description}")).ToList();

            // A configured id missing from the list yields a default pair whose Key is 0, which is
            // treated as not found below.
            KeyValuePair<int, string> defaultDoc = publicPaymentTypes.FirstOrDefault(x => x.Key == IniFile.TerminalConfiguration.DefaultDocumentTypeId);
            KeyValuePair<int, string> defaultSerie = series.FirstOrDefault(x => x.Key == IniFile.TerminalConfiguration.DefaultSerieId);

            DocumentIdentifier docId = new DocumentIdentifier(IniFile.TerminalConfiguration.DefaultDocumentTypeId, IniFile.TerminalConfiguration.DefaultSerieId, 0);
            // The fallback needs at least one entry in the list when the configured default is
            // absent.
            if (defaultDoc.Key == 0) docId.Type = publicPaymentTypes[0].Key;
            if (defaultSerie.Key == 0) docId.Series = series[0].Key;

            // The last issued document, when the repository reports success, replaces type, series
            // and number, including the configured defaults.
            FunctionResponse<DocumentIdentifier> documentIdentifier = GlobalBlueRepository.GetLastIssuedDocument();
            if (documentIdentifier != null && documentIdentifier.Success)
            {
                docId = documentIdentifier.ResponseData;
            }

            RequestItemOptions document = new RequestItemOptions("Documento", docId.Type, publicPaymentTypes, "Value", "Key");
            RequestItemOptions serie = new RequestItemOptions("Série", docId.Series, series, "Value", "Key");
            RequestItem<int> number = new RequestItem<int>("Número", docId.Number);

            // Get the row to void, properly validated
            RequestItemValidator rivalidate = new RequestItemValidator(allValues =>
            {
                // wasIssued is captured, so each validation overwrites what the method finally
                // returns. If validation never runs, the empty response created above is returned.
                wasIssued = GlobalBlueRepository.TaxFreeWasIssued((int)document.Value, (int)serie.Value, number.Value);
                if (!wasIssued.Success)
                {
                    MessageDispatcher.Show("Não foi emitido TaxFree para este documento");
                }
                return wasIssued.Success;
            });

            MessageDispatcher.RequestData(caption, document, serie, number, rivalidate);

            // The identifier is built from whatever values the dialog holds when it returns.
            identifier = new DocumentIdentifier((int)document.Value, (int)serie.Value, number.Value);

            return wasIssued;
        }
        
        /// <summary>
        /// Voids remotely first, then voids the local sales document and marks the tax-free record
        /// void. A failed remote void is returned unchanged and touches nothing locally.
        /// </summary>
        internal static FunctionResponse DeleteTaxFree(DocumentIdentifier docId, GbDocIdentifier gbId)
        {
            FunctionResponse<VoidResponse> result = new FunctionResponse<VoidResponse>();
            try
            {
                ConfigProvider provider = new ConfigProvider();

                GlobalBlueSettings settings = new GlobalBlueSettings();

                // Settings must be filled before the client is built, since the client is
                // constructed from them.
                provider.Fill(settings);

                GlobalBlueClient client = new GlobalBlueClient(settings);
                result = client.Void(gbId.TotalGrossAmount, gbId.DocIdentifier);

                if (result.Success)
                {
                    try
                    {
                        SalesDocumentProvider p = new SalesDocumentProvider();
                        if (p != null)
                        {
                            // Void and VoidTaxFree depend on the document loaded here, and the
                            // tax-free record is found by its Guid.
                            var sd = p.Get<SalesDocument>(docId);
                            p.Void(sd);
                            GlobalBlueRepository.VoidTaxFree(sd.Guid);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The remote void already happened, so the overall result stays
                        // successful. The local failure is only reported as an error text.
                        result.Success = true;
                        result.ErrorList.Add($"O TaxFree foi anulado com sucesso, contudo não foi possível anular o documento {docId.StringIdentifier}\n{ex.Message}");
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure before or during the remote void ends up here as an unsuccessful
                // response.
                result.Success = false;
                result.AppendError(e.Message);
            }

            return result;
        }

        /// <summary>
        /// Starts from success and acts only when a tax-free form exists for the document's Guid.
        /// Otherwise it returns success with no errors. Unlike the other overload, it never voids
        /// the sales document itself.
        /// </summary>
        internal static FunctionResponse DeleteTaxFree(Entities.SalesDocument document)
        {
            FunctionResponse fr = new FunctionResponse(true);
            FunctionResponse<GbDocIdentifier> wasIssued = new FunctionResponse<GbDocIdentifier>();

            wasIssued = GlobalBlueRepository.TaxFreeWasIssued(document.Guid);
            if (wasIssued.Success)
            {
                try
                {
                    ConfigProvider provider = new ConfigProvider();

                    GlobalBlueSettings settings = new GlobalBlueSettings();

                    provider.Fill(settings);

                    GlobalBlueClient client = new GlobalBlueClient(settings);
                    // The amount and identifier stored when the form was issued are passed to
                    // Void.
                    FunctionResponse<VoidResponse> result = client.Void(wasIssued.ResponseData.TotalGrossAmount, wasIssued.ResponseData.DocIdentifier);
                    if (result.Success)
                    {
                        GlobalBlueRepository.VoidTaxFree(document.Guid);
                    } 
                    else
                    {
                        // Remote and thrown failures are reported through the same leading
                        // message, and the local record is left as it was.
                        fr.AppendError($"Não foi possível anular o TaxFree associado a este documento.\n{result.GetErrorMessage()}");
                    }
                }
                catch (Exception ex)
                {
                    fr.AppendError($"Não foi possível anular o TaxFree associado a este documento.\n{ex.Message}");
                }
            } 

            return fr;
        }
    }


}
