/*
 * Issues Global Blue tax-free forms for sales documents. Summary setup keeps the summary data and
 * settings in fields. The passport and SmartSearch commands fill those fields from the MRZ reader
 * and the Global Blue traveler lookup, keeping the found email and phone for the next request.
 * Issuing first checks whether a form already exists for the document and offers a reprint.
 * Otherwise it builds a request from the document's non-service lines and payments, hands it to a
 * shared form view, and saves the returned identifier and total on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RalnoRa.Data;
using RalnoRa.Entities;
using RalnoRa.Entities.TaxFree;
using RalnoRa.Framework;
using RalnoRa.TaxFree.Common;
using RalnoRa.TaxFree.GlobalBlue;
using RalnoRa.TaxFree.GlobalBlue.Functions;
using RalnoRa.TaxFree.GlobalBlue.IssueModel;
using RalnoRa.TaxFree.GlobalBlue.Responses;
using RalnoRa.Utils;

namespace RalnoRa.TaxFree
{
    public class GlobalBlueTaxFreeProvider : ITaxFreeProvider
    {
        /// <summary>
        /// Static, so one view is shared by every provider instance and reused between issues.
        /// </summary>
        private static GlobalBlueFormView view;
        /// <summary>
        /// Registered with the command broker in the constructor; its ID matches the CommandID of a
        /// button in TaxFreeSummaryOptions, which is how a button click reaches its handler.
        /// </summary>
        private readonly DelegateCommand<CommandParameter> readPassport;
        private readonly DelegateCommand<CommandParameter> smartSearch;
        /// <summary>
        /// Set by InitializeSummaryData and changed in place by ReadPassportMRZ and SmartSearch;
        /// both commands do nothing while it is null.
        /// </summary>
        private TaxFreeSummaryData taxFreeSummaryData = null;
        private GlobalBlueSettings globalBlueSettings = null;
        /// <summary>
        /// Filled by a successful SmartSearch and cleared by InitializeSummaryData, so contact
        /// details from an earlier traveler are not carried over.
        /// </summary>
        private string gbUserEmail = null;
        private string gbUserMobilePhone = null;

        public GlobalBlueTaxFreeProvider()
        {
            readPassport = new DelegateCommand<CommandParameter>("ReadPassportMRZ", (obj) => ReadPassportMRZ());
            smartSearch = new DelegateCommand<CommandParameter>("SmartSearchOption", (obj) => SmartSearch());
            CommandBroker.Register(readPassport);
            CommandBroker.Register(smartSearch);
        }

        public string Name => "Global Blue";

        public Uri Icon => Common.Utils.GetUri(@"Resources/GlobalBlue.png");

        /// <summary>
        /// A new list is built on each read.
        /// </summary>
        public List<MenuButton> TaxFreeSummaryOptions => new List<MenuButton>()
        {
            new MenuButton("ReadPassportMRZ")
            {
                Caption = "Ler Passaporte",
                CommandID = "ReadPassportMRZ",
                Icon = Common.Utils.GetUri(@"Resources/passport.png"),
                CommandParameter = new CommandParameter("ReadPassportMRZ")
            },
            new MenuButton("SmartSearch")
            {
                Caption = "SmartSearch",
                CommandID = "SmartSearchOption",
                Icon = Common.Utils.GetUri(@"Resources/zoom.png"),
                CommandParameter = new CommandParameter("SmartSearchOption")
            },
        };

        /// <summary>
        /// Keeps a reference to the caller's summary object so the command handlers write into what
        /// the caller holds. The settings must be TaxFreeSettings whose ProviderSettings is a
        /// GlobalBlueSettings, or a cast throws.
        /// </summary>
        public void InitializeSummaryData(IConfig settings, ref TaxFreeSummaryData summaryData)
        {
            taxFreeSummaryData = summaryData;
            TaxFreeSettings taxFreeSettings = (TaxFreeSettings)settings;
            GlobalBlueSettings gbSettings = (GlobalBlueSettings) taxFreeSettings.ProviderSettings;
            globalBlueSettings = gbSettings;
            gbUserEmail = null;
            gbUserMobilePhone = null;
        }

        /// <summary>
        /// Only a saved document can already have a form, so new documents skip the check. When a
        /// form exists, the user may reprint it, and the method returns either way without issuing
        /// again.
        /// </summary>
        public void IssueTaxFree(SalesDocument document, IConfig settings)
        {
            // if is not a new document, it means document is already on the DB, so we check if it was already issued
            if (!document.IsNew) {
                FunctionResponse<GbDocIdentifier> wasIssued = GlobalBlueRepository.TaxFreeWasIssued(document.Guid);
                // if tax free was already issued
                if (wasIssued.Success) { 
                    // if the user wants to reprint the tax free
                    if (MessageDispatcher.Show("Já foi emitido o tax free relativo a este documento. Pretende reimprimir?", string.Empty, MessageButton.YesNo) == MessageResult.Yes)
                        // we just reprint the tax free, using the GBDocIdentifier and the Total, both saved in the DomainStore
                        ReprintTaxFreeExecutable.ReprintTaxFree(wasIssued.ResponseData.DocIdentifier, wasIssued.ResponseData.TotalGrossAmount);
                    return;
                }
            }

            // The view is made once and reused, with the settings stored earlier; the issue call
            // below gets the settings passed in.
            if (view == null) view = new GlobalBlueFormView(globalBlueSettings);
            // The passed settings replace the stored ones, so they must be a GlobalBlueSettings or
            // the cast throws.
            globalBlueSettings = (GlobalBlueSettings)settings;
            TaxFreeIssueRequest tfRequest = GetTaxFreeIssueModel(document, IniFile.Terminal, globalBlueSettings);
            // On failure the view's error text, if any, goes on its own line. On success the
            // identifier and gross total are saved under the document GUID, which is what the
            // issued check above looks up.
            if (!view.IssueTaxFree(globalBlueSettings, tfRequest))
            {
                string message = "Não foi possível emitir o documento de tax free";
                if (!string.IsNullOrWhiteSpace(view.ErrorMessage)) message += "\n" + view.ErrorMessage;
                MessageDispatcher.ViewMessage(ViewMessageImage.Error, "Emissão de Tax Free", message);
            }
            else
            {
                GlobalBlueRepository.SaveIdentifier(document.Guid, view.NumericDocIdentifier, view.TotalGrossAmount);
            }
        }

        /// <summary>
        /// Checks the repository without first testing whether the document is new. The header and
        /// detail lists are not used to build the request; the full sales document is reloaded by
        /// GUID on the worker thread.
        /// </summary>
        public void IssueTaxFree(DocumentHeaderBE document, List<DocumentBodyBE> details, IConfig settings)
        {
            // Written inside the worker thread and read only after Join, so it carries any error
            // out of the thread.
            string message = string.Empty;
            FunctionResponse<GbDocIdentifier> wasIssued = GlobalBlueRepository.TaxFreeWasIssued(document.Guid);
            if (wasIssued.Success) {
                if (MessageDispatcher.Show("Já foi emitido o tax free relativo a este documento. Pretende reimprimir?", string.Empty, MessageButton.YesNo) == MessageResult.Yes)
                    ReprintTaxFreeExecutable.ReprintTaxFree(wasIssued.ResponseData.DocIdentifier, wasIssued.ResponseData.TotalGrossAmount);
            } else {
                // necessary to open on MTA thread (where DataAccess was called) so it can run in UIContext,
                // spawn new thread, run in STA, and mark current thread to wait for child thread
                Thread thread = new Thread(() =>
                {
                    // A view made on an earlier, finished thread cannot be used here, so a new one
                    // is made.
                    if (view == null || !view.CheckAccess()) view = new GlobalBlueFormView(globalBlueSettings);
                    SalesDocumentProvider provider = new SalesDocumentProvider();
                    SalesDocument fullDocument = provider.Get<SalesDocument>(document.Guid);

                    // The passed settings replace the stored ones and must be a
                    // GlobalBlueSettings.
                    globalBlueSettings = (GlobalBlueSettings)settings;
                    TaxFreeIssueRequest tfRequest = GetTaxFreeIssueModel(fullDocument, IniFile.Terminal, globalBlueSettings);
                    if (!view.IssueTaxFree(globalBlueSettings, tfRequest))
                    {
                        message = "Não foi possível emitir o documento de tax free";
                        if (!string.IsNullOrWhiteSpace(view.ErrorMessage)) message += "\n" + view.ErrorMessage;
                    }
                    else
                    {
                        // The message stays empty on success, so no error dialog is shown
                        // afterwards; a failed save is shown instead.
                        try
                        {
                            GlobalBlueRepository.SaveIdentifier(document.Guid, view.NumericDocIdentifier, view.TotalGrossAmount);
                        }
                        catch (Exception ex)
                        {
                            // A failed save is reported with the exception text even though the
                            // form itself was issued.
                            message = ex.Message;
                        }
                    }
                });
                // The view runs on an STA thread, as UI objects require. Join blocks the caller
                // until issuing and saving end, so message is final when read below.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();

                // An empty message means success, so no dialog appears.
                if (!string.IsNullOrEmpty(message)) MessageDispatcher.ViewMessage(ViewMessageImage.Error, "Emissão de Tax Free", message);
            }
        }

        /// <summary>
        /// Gives the host a blank settings object of the type this class casts to.
        /// </summary>
        public IConfig NewSettingsInstance()
        {
            return new GlobalBlueSettings();
        }

        public bool ShowSettings(TaxFreeSettings settings)
        {
            return GlobalBlueSettingsExecutable.ShowSettings(settings);
        }

        /// <summary>
        /// Compares only calendar dates against the local clock. A document created at 23:59
        /// yesterday fails at 00:01 today; one created at 00:01 today passes until midnight.
        /// </summary>
        public FunctionResponse Validate(SalesDocument document, TaxFreeSettings settings)
        {
            FunctionResponse response = new FunctionResponse(true);
            if(document.CreateDate.Date != DateTime.Now.Date) {
                response.AppendError("A emissão de TaxFree tem que ser feita no mesmo dia que a emissão da fatura.");
            }
            return response;
        }

        /// <summary>
        /// Same same-day rule as the SalesDocument overload, using the header's CreationDate.
        /// </summary>
        public FunctionResponse Validate(DocumentHeaderBE document, List<DocumentBodyBE> details, TaxFreeSettings settings)
        {
            FunctionResponse response = new FunctionResponse(true);
            if (document.CreationDate.Date != DateTime.Now.Date) {
                response.AppendError("A emissão de TaxFree tem que ser feita no mesmo dia que a emissão da fatura.");
            }
            return response;
        }

        /// <summary>
        /// Runs the MRZ read on an STA thread and blocks until it ends. Nothing changes unless a
        /// passport was read and both summary data and settings are set.
        /// </summary>
        private void ReadPassportMRZ() {
            Thread t = new Thread(new ThreadStart(
                () => {
                    PassportData data = Common.Utils.ReadPassportMRZ();
                    if (data != null && taxFreeSummaryData != null && globalBlueSettings != null) {
                        taxFreeSummaryData.Country = data.Country;
                        taxFreeSummaryData.DateOfBirth = data.DateOfBirth;
                        taxFreeSummaryData.DocId = data.DocumentId;
                        taxFreeSummaryData.DocCountry = data.DocumentCountry;
                        taxFreeSummaryData.CustomerName = data.CustomerName;
                        // For a document from any country other than "PT" the VAT is set to "0";
                        // for "PT" the existing value is kept.
                        if(taxFreeSummaryData.DocCountry != "PT")
                            taxFreeSummaryData.Vat = "0";
                        // Runs on the same worker thread, so the traveler lookup finishes before
                        // the command returns.
                        SmartSearch();
                    }
                }
            ));
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
        }

        /// <summary>
        /// Needs summary data, settings, a country and a document ID; if any is missing it does
        /// nothing.
        /// </summary>
        private void SmartSearch() {
            if (taxFreeSummaryData != null
                && globalBlueSettings != null
                && !string.IsNullOrWhiteSpace(taxFreeSummaryData.Country)
                && !string.IsNullOrWhiteSpace(taxFreeSummaryData.DocId)) {
                // The stored country is matched on its two-letter code and sent as that entry's
                // ISO_3166 value; an unknown code stops the search.
                CountryCodes code = Localization.CountryCodes.FirstOrDefault(x => x.ISO_3166_1_ALPHA_2 == taxFreeSummaryData.Country);
                if (code != null) {
                    GlobalBlueClient client = new GlobalBlueClient(globalBlueSettings);
                    FunctionResponse<GetTravelerResponse> response = client.GetTraveler(code.ISO_3166, taxFreeSummaryData.DocId);
                    // A null or failed response leaves the summary untouched. On success an
                    // unparsable birth date keeps the current one, while name, address and zip are
                    // overwritten and the city is written into State.
                    if (response != null && response.Success) { 
                        if(DateTime.TryParse(response.ResponseData.DateOfBirth, out DateTime dateTime)) taxFreeSummaryData.DateOfBirth = dateTime;
                        taxFreeSummaryData.CustomerName = response.ResponseData.FirstName + " " + response.ResponseData.LastName;
                        taxFreeSummaryData.Address = response.ResponseData.Address;
                        taxFreeSummaryData.PostalCode = response.ResponseData.Zip;
                        taxFreeSummaryData.State = response.ResponseData.City;
                        // Kept for GetTaxFreeIssueModel, where these values win over the invoice
                        // entity's contact details.
                        gbUserEmail = response.ResponseData.EmailAddress;
                        gbUserMobilePhone = response.ResponseData.MobileNumber;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the sales document to a Global Blue issue request, trimming text to fixed maximum
        /// lengths, for example 32 for names and 100 for street and email.
        /// </summary>
        private TaxFreeIssueRequest GetTaxFreeIssueModel(SalesDocument document, int terminal, GlobalBlueSettings settings)
        {
            // Changes the document itself: the invoice entity falls back to the document entity
            // because phone, email and gender are read from it below.
            if (document.ExtraInfo.InvoiceEntity == null)
                document.ExtraInfo.InvoiceEntity = document.Entity;

            TaxFreeIssueRequest request = new TaxFreeIssueRequest
            {
                shopInvoiceNumber = document.DocumentIdentifier,
                externalDocumentReference = document.SignatureStampPT,
                shop = new GlobalBlue.IssueModel.Shop { 
                    deskId = settings.DeskId,
                    shopId = settings.ShopId,
                    shopAssistant = document.SalesMan?.Name?.TrimToMaxLength(50),
                    till = terminal.ToString()
                },
                tourInfo = new TourInfo(),
                traveller = new Traveller
                {
                    firstName = Common.Utils.FirstName(document.EntityName).TrimToMaxLength(32),
                    lastName = Common.Utils.LastName(document.EntityName).TrimToMaxLength(32),
                    dateOfBirth = document.ExtraInfo.CustomerBirthDate.ToString("yyyy-MM-dd"),
                    taxRegistrationNumber = document.ExtraInfo.CustomerIdentificationIssuerCountry == "PT" ? document.ClientVat : string.Empty, // set TaxRegistrationNumber
                    mobileNumber = gbUserMobilePhone ?? document.ExtraInfo.InvoiceEntity.MobilePhone1.TrimToMaxLength(20),
                    email = gbUserEmail ?? document.ExtraInfo.InvoiceEntity.Email1.TrimToMaxLength(100),
                    gender = document.ExtraInfo.InvoiceEntity.Gender ? "Male" : "Female",
                    address = new GlobalBlue.IssueModel.Address
                    {
                        street = document.Address.Line1.TrimToMaxLength(100),
                        state = document.Address.StateOrProvince.TrimToMaxLength(50),
                        zip = document.Address.PostalCode,
                        city = document.Address.City.TrimToMaxLength(50),
                    },
                    countryOfResidence = GlobalBlue.Utils.GetCountry(document.ExtraInfo.CustomerResidenceCountry),
                    travelDocument = new TravelDocument()
                    {
                        documentType = document.ExtraInfo.IdentificationDocumentType == 0 ? "Passport" : "Other", // set DocumentType (Passport, ID)
                        documentNumber = document.ExtraInfo.CustomerIdentificationNumber,
                        documentCountry = GlobalBlue.Utils.GetCountry(document.ExtraInfo.CustomerIdentificationIssuerCountry) // set DocumentCountry
                    },
                    nationality = GlobalBlue.Utils.GetCountry(document.ExtraInfo.CustomerResidenceCountry) // set Nationality
                },
                purchase = new Purchase() { 
                    purchasePaymentMethod = GetPayments(document.PaymentDetails),
                    receipts = new Receipt[] {
                        new Receipt {
                            // The receipt repeats the document number and date, and takes the till
                            // and store code from the terminal configuration.
                            receiptDate = document.CreateDate.ToString("yyyy-MM-dd"),
                            receiptNumber = document.DocumentIdentifier,
                            totalAmount = new Amount {
                                grossAmount = document.TotalAmount,
                                netAmount = document.TotalNetAmount,
                                vatAmount = document.TotalTaxAmount
                            },
                            totalsPerVat = GetTotalsPerVat(document),
                            purchaseItems = GetPurchaseItems(document),
                            till = IniFile.Terminal.ToString(),
                            storeCode = IniFile.TerminalConfiguration.IdShop.ToString()
                        }
                    }
                },
                customParameters = new CustomParameter[] { }
            };
            return request;
        }

        /// <summary>
        /// Maps each payment to one of five labels and drops duplicates. Two cash payments and one
        /// credit card give the two labels Cash and Credit. Payments whose PaymentType() is null
        /// are skipped, and no payments give an empty array.
        /// </summary>
        private string[] GetPayments(List<InvoicePaymentDetailsBE> payments) {
            HashSet<string> res = new HashSet<string>();
            foreach (InvoicePaymentDetailsBE paymentDetails in payments) {
                if (paymentDetails.PaymentType() != null) { 
                    string paymentType;
                    if (paymentDetails.PaymentMechanism == PaymentMechanism.Cash.ToString()) paymentType = "Cash";
                    else if (paymentDetails.PaymentMechanism == PaymentMechanism.Cheque.ToString()) paymentType = "Cheque";
                    else if (paymentDetails.PaymentMechanism == PaymentMechanism.CreditCard.ToString()) paymentType = "Credit";
                    else if (paymentDetails.PaymentMechanism == PaymentMechanism.DebitCard.ToString()) paymentType = "DebitCard";
                    else paymentType = "Other";
                    if (!res.Contains(paymentType)) res.Add(paymentType);
                }
            }

            return res.ToArray();
        }

        /// <summary>
        /// Groups non-service lines by the rate that GetTaxValue returns for the document's tax
        /// region, and sums the amounts per rate. Gross is recomputed from each line's net with the
        /// item's first tax, and VAT is gross minus net. Lines with net 10 and 20 and computed
        /// gross 12.30 and 24.60 give one entry: net 30, gross 36.90, VAT 6.90.
        /// </summary>
        private TotalsPerVat[] GetTotalsPerVat(SalesDocument document) {
            Dictionary<decimal, TotalsPerVat> totalsPerTax = new Dictionary<decimal, TotalsPerVat>();
            foreach (SalesDocumentDetail dd in document.Details.Where(x => x.Item.ItemType != (int)ItemType.Service)) {
                var tax = dd.Item.Tax1.GetTaxValue(document.TaxRegion.Id);
                var grossAmount = Calculate.CalculateTaxIncludedPrice(dd.TotalNetAmount, dd.Item.Tax1);
                // The first line at a rate creates the entry with a new Amount, which the sums
                // below add into.
                if (!totalsPerTax.ContainsKey(tax.Tax)) {
                    totalsPerTax.Add(tax.Tax, new TotalsPerVat() { totalAmount = new Amount(), vatRate = tax.Tax });
                }
                totalsPerTax[tax.Tax].totalAmount.grossAmount += grossAmount;
                totalsPerTax[tax.Tax].totalAmount.vatAmount += (grossAmount - dd.TotalNetAmount);
                totalsPerTax[tax.Tax].totalAmount.netAmount += dd.TotalNetAmount;
            }
            // Dictionary gives no ordering guarantee, so the rates may come back in any order.
            var ret = totalsPerTax.Values.ToArray();
            return ret;
        }
        
        /// <summary>
        /// Builds one item per non-service line, with the same filter and gross and VAT derivation
        /// as GetTotalsPerVat. Item amounts per rate therefore add up to that method's totals.
        /// </summary>
        private PurchaseItem[] GetPurchaseItems(SalesDocument document) {
            List<PurchaseItem> pis = new List<PurchaseItem>();
            foreach (SalesDocumentDetail dd in document.Details.Where(x => x.Item.ItemType != (int)ItemType.Service)) {
                var tax = dd.Item.Tax1.GetTaxValue(document.TaxRegion.Id);
                var grossAmount = Calculate.CalculateTaxIncludedPrice(dd.TotalNetAmount, dd.Item.Tax1);
                var pi = new PurchaseItem
                {
                    goodDescription = dd.Description.TrimToMaxLength(50),
                    vatRate = tax.Tax,
                    quantity = dd.Quantity,
                    amount = new GlobalBlue.IssueModel.Amount() { grossAmount = grossAmount, vatAmount = (grossAmount - dd.TotalNetAmount), netAmount = dd.TotalNetAmount },
                    productCode = dd.ItemKeyId,
                    goodCustomsClassification = dd.ItemGroup.TaxFreeClassification.ToString()
                };
                pis.Add(pi);
            }
            var ret = pis.ToArray();
            return ret;
        }

    }
}
