/*
 * Runs the plugin's reprint and void commands, its document hook and its helpers against real
 * sales and issued cheques. The tests check both the printed output and the local records. Each
 * test starts from a sale made by Sales.NewSale and usually a cheque saved by Sales.IssueCheque.
 * Saving a gross amount of 99 instead of the cheque's 123 makes the service refuse the void, which
 * drives the refusal paths.
 */
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using RalnoRa.Data;
using RalnoRa.Entities;
using RalnoRa.TaxFree.Common;
using RalnoRa.TaxFree.GlobalBlue;
using RalnoRa.Utils;
using Xunit;

namespace RalnoRa.TaxFree.Tests
{
    public class ReprintVoidHookTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so host configuration and database settings
        /// are set up again before each test runs.
        /// </summary>
        public ReprintVoidHookTests()
        {
            Host.Configure();
            GlobalBlueRepository.InitializeDatabaseSettings();
        }

        [Fact]
        public void ReprintPrintsTheServiceCouponOnTheTerminalPrinter()
        {
            var sale = Sales.NewSale();
            var cheque = Sales.IssueCheque(sale.Guid);

            var printed = Sales.Printed(() => Host.Run("GB_REPRINT", "", "", sale.Number.ToString()));
            // The reprinted coupon must be a single page of 226 by 300 points, as pdfinfo reports
            // it for the PDF the printer queue wrote.
            Assert.Matches(@"Pages:\s+1\b", printed);
            Assert.Matches(@"Page size:\s+226(\.\d+)? x 300(\.\d+)? pts", printed);

            // A fresh sale with no cheque gets the no-TaxFree-issued message instead of a print.
            Assert.Contains("Não foi emitido TaxFree para este documento", Host.Run("GB_REPRINT", "", "", Sales.NewSale().Number.ToString()));
        }

        [Fact]
        public void VoidCancelsTheChequeThenTheSaleAndTheLocalRecord()
        {
            var sale = Sales.NewSale();
            Sales.IssueCheque(sale.Guid);

            Assert.Contains("Anulação efectuada com sucesso", Host.Run("GB_DELETE_TAXFREE", "", "", sale.Number.ToString()));
            Assert.True(Sales.SaleIsVoid(sale.Guid));
            Assert.True(Sales.TaxFreeIsVoid(sale.Guid));
            // Once voided, the record is no longer found as issued, so reprint answers as if no
            // cheque existed.
            Assert.Contains("Não foi emitido TaxFree para este documento", Host.Run("GB_REPRINT", "", "", sale.Number.ToString()));
        }

        [Fact]
        public void VoidRefusedByTheServiceLeavesTheLocalState()
        {
            var sale = Sales.NewSale();
            // The stored 99 differs from the cheque's 123, so the service rejects the void with a
            // gross-amount mismatch and neither void flag may change.
            Sales.IssueCheque(sale.Guid, savedGrossAmount: 99m);

            Assert.Contains("Total gross amount does not match the cheque", Host.Run("GB_DELETE_TAXFREE", "", "", sale.Number.ToString()));
            Assert.False(Sales.SaleIsVoid(sale.Guid));
            Assert.False(Sales.TaxFreeIsVoid(sale.Guid));
        }

        /// <summary>
        /// A credit note that refers to the given sale as its origin, used to trigger the hook's
        /// return path without saving a document.
        /// </summary>
        static SalesDocument CreditNote(System.Guid origin) => new SalesDocument
        {
            TypeEntity = GlobalVars.GlobalListXConfigDocumentsTypes.Single(x => x.InvoiceType == "NC"),
            DocumentIdentifier = "NC 1/1",
            DocumentReferences = { new DocumentReferenceBE { OriginDocumentGuid = origin, RelationType = DocumentRelationType.Origin } }
        };

        [Fact]
        public void HookVoidsTheChequeOnDeleteAndOnACreditNoteOnceAndANewChequeIsKept()
        {
            var hook = Host.Plugin.DocumentHooks.Single();
            var provider = new SalesDocumentProvider();

            var deleted = Sales.NewSale();
            Sales.IssueCheque(deleted.Guid);
            var document = provider.Get<SalesDocument>(deleted.Guid);
            // Passing true voids the sale's cheque on delete. The second call on the same document
            // must still succeed rather than fail on an already voided cheque.
            Assert.True(hook.OnValidating(document, true).Success);
            Assert.True(Sales.TaxFreeIsVoid(deleted.Guid));
            Assert.True(hook.OnValidating(document, true).Success);
            // After a void, a new cheque for the same sale guid is what TaxFreeWasIssued returns.
            var reissued = Sales.IssueCheque(deleted.Guid);
            Assert.Equal(reissued, GlobalBlueRepository.TaxFreeWasIssued(deleted.Guid).ResponseData.DocIdentifier);

            var returned = Sales.NewSale();
            Sales.IssueCheque(returned.Guid);
            Assert.True(hook.OnValidating(CreditNote(returned.Guid), false).Success);
            Assert.True(Sales.TaxFreeIsVoid(returned.Guid));
            Assert.True(hook.OnValidating(CreditNote(returned.Guid), false).Success);

            // A sale of document type 4 is deleted too, but its cheque must stay valid.
            var other = Sales.NewSale(typeId: 4);
            Sales.IssueCheque(other.Guid);
            Assert.True(hook.OnValidating(provider.Get<SalesDocument>(other.Guid), true).Success);
            Assert.False(Sales.TaxFreeIsVoid(other.Guid));
        }

        [Fact]
        public void HookBlocksWhenTheServiceRefusesOrTheRecordsCannotBeRead()
        {
            var hook = Host.Plugin.DocumentHooks.Single();
            var sale = Sales.NewSale();
            Sales.IssueCheque(sale.Guid, savedGrossAmount: 99m);
            var document = new SalesDocumentProvider().Get<SalesDocument>(sale.Guid);
            // Both the delete path and the credit-note path pass the service's refusal back as an
            // unsuccessful result carrying its message.
            foreach (var refused in new[] { hook.OnValidating(document, true), hook.OnValidating(CreditNote(sale.Guid), false) })
            {
                Assert.False(refused.Success);
                Assert.Contains("Total gross amount does not match the cheque", refused.GetErrorMessage());
            }

            // Moving the table away makes reading and saving the records fail. The credit-note
            // path reports this as a failed result, while the delete path and SaveIdentifier
            // throw. The finally block restores the table for the tests that follow.
            Db.CurrentDatabase.ExecuteCommand("RENAME TABLE GlobalBlueIssuedSales TO GlobalBlueIssuedSalesAway");
            try
            {
                Assert.False(hook.OnValidating(CreditNote(sale.Guid), false).Success);
                Assert.ThrowsAny<System.Exception>(() => hook.OnValidating(document, true));
                Assert.ThrowsAny<System.Exception>(() => GlobalBlueRepository.SaveIdentifier(Sales.NewSale().Guid, "700000000099", 123m));
            }
            finally
            {
                Db.CurrentDatabase.ExecuteCommand("RENAME TABLE GlobalBlueIssuedSalesAway TO GlobalBlueIssuedSales");
            }
        }

        [Fact]
        public void DocumentPromptWithThePluginRepositoryAcceptsOnlyADocumentWithATaxFree()
        {
            var sale = Sales.NewSale();
            var cheque = Sales.IssueCheque(sale.Guid);
            FunctionResponse<GlobalBlue.IssueModel.GbDocIdentifier> found = null;
            DocumentIdentifier identifier = null;

            // The last answer given is the sale number. With the plugin's repository, the prompt
            // returns the cheque identifier and fills the document identifier. A sale without a
            // cheque gives an unsuccessful result and prints the no-TaxFree message.
            Host.Answer(() => found = Common.Utils.GetTaxFreeIdentifier("Documento", new GlobalBlueRepository(), out identifier), "", "", sale.Number.ToString());
            Assert.True(found.Success);
            Assert.Equal((cheque, sale.Number), (found.ResponseData.Identifier, identifier.Number));

            var output = Host.Answer(() => found = Common.Utils.GetTaxFreeIdentifier("Documento", new GlobalBlueRepository(), out identifier), "", "", Sales.NewSale().Number.ToString());
            Assert.False(found.Success);
            Assert.Contains("Não foi emitido TaxFree para este documento", output);
        }

        [Fact]
        public void PrintPdfSizesThePaperFromTheLargestPage()
        {
            var pdf = new MemoryStream();
            // The first page is 100 by 150 and the second 200 by 300. The printed output keeps
            // both pages and uses 200 by 300, the larger size, as its paper.
            var document = new Document(new Rectangle(100f, 150f));
            PdfWriter.GetInstance(document, pdf);
            document.Open();
            document.Add(new Paragraph("1"));
            document.SetPageSize(new Rectangle(200f, 300f));
            document.NewPage();
            document.Add(new Paragraph("2"));
            document.Close();

            var printed = Sales.Printed(() => DocumentPrint.PrintPDF("PDF", new MemoryStream(pdf.ToArray())));
            Assert.Matches(@"Pages:\s+2\b", printed);
            Assert.Matches(@"Page size:\s+200(\.\d+)? x 300(\.\d+)? pts", printed);
        }

        [Fact]
        public void BarCodeAndQrCodeAddAnImage()
        {
            foreach (var add in new System.Action<Document>[] { doc => DocumentPrint.BarCode(doc, "700000000001"), doc => DocumentPrint.QRCode(doc, "https://example.com/700000000001") })
            {
                var pdf = new MemoryStream();
                var document = new Document();
                PdfWriter.GetInstance(document, pdf);
                document.Open();
                add(document);
                document.Close();
                // Both the barcode and the QR code must write an image object into the PDF bytes.
                Assert.Contains("/Subtype/Image", System.Text.Encoding.ASCII.GetString(pdf.ToArray()));
            }
        }
    }
}
