using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using RalnoRa.Data;
using RalnoRa.TaxFree.GlobalBlue;
using RalnoRa.TaxFree.GlobalBlue.IssueModel;

namespace RalnoRa.TaxFree.Tests
{
    /// <summary>Sales as the till leaves them, and their tax free cheques.</summary>
    static class Sales
    {
        /// <summary>A new sale of the host's type and series 1; returns its guid and number.</summary>
        internal static (Guid Guid, int Number) NewSale(int typeId = 1)
        {
            var guid = Guid.NewGuid();
            var number = Convert.ToInt32(Db.CurrentDatabase.GetDataRow("SELECT COALESCE(MAX(Number), 0) + 1 FROM DocumentsHeaders").ItemArray[0]);
            Db.CurrentDatabase.ExecuteCommand("INSERT INTO DocumentsHeaders (Guid, DocumentTypeId, SerieId, Number, CreationDate, EntityName, TotalAmount) VALUES (@guid, @type, 1, @number, NOW(), 'Hans Muster', 123)",
                Db.CurrentDatabase.CreateParameter("@guid", guid), Db.CurrentDatabase.CreateParameter("@type", typeId), Db.CurrentDatabase.CreateParameter("@number", number));
            return (guid, number);
        }

        /// <summary>
        /// Issues a cheque at the service stand-in through the web app's issue post and saves its
        /// identifier as the provider does, with the amount given (the cheque's own by default).
        /// </summary>
        internal static string IssueCheque(Guid sale, decimal? savedGrossAmount = null)
        {
            var settings = new GlobalBlueSettings();
            new ConfigProvider().Get(settings);
            var model = new TaxFreeIssueRequest
            {
                shop = new Shop { shopId = settings.ShopId, deskId = settings.DeskId },
                traveller = new Traveller { lastName = "Hans Muster" },
                purchase = new Purchase { receipts = new[] { new Receipt { receiptNumber = "FT 1/1", totalAmount = new Amount { grossAmount = 123m, netAmount = 100m, vatAmount = 23m } } } }
            };
            var page = Encoding.UTF8.GetString(new WebClient().UploadValues(Host.WebUrl + "/integra", new NameValueCollection
            {
                { "sessiontoken", new GlobalBlueClient(settings).GetToken().ResponseData.Token },
                { "issuemodel", JsonConvert.SerializeObject(model) }
            }));
            var identifier = Regex.Match(page, "\"numericDocIdentifier\":\"(\\d+)\"").Groups[1].Value;
            GlobalBlueRepository.SaveIdentifier(sale, identifier, savedGrossAmount ?? 123m);
            return identifier;
        }

        internal static bool SaleIsVoid(Guid sale) => Convert.ToBoolean(Db.CurrentDatabase.GetDataRow("SELECT IsVoid FROM DocumentsHeaders WHERE Guid = @guid", Db.CurrentDatabase.CreateParameter("@guid", sale)).ItemArray[0]);

        internal static bool TaxFreeIsVoid(Guid sale) => Convert.ToBoolean(Db.CurrentDatabase.GetDataRow("SELECT IsVoid FROM GlobalBlueIssuedSales WHERE DocumentGuid = @guid", Db.CurrentDatabase.CreateParameter("@guid", sale)).ItemArray[0]);

        /// <summary>
        /// Runs a print and waits for the PDF that the PDF queue makes of it; returns what pdfinfo
        /// tells of it.
        /// </summary>
        internal static string Printed(Action print)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF")).FullName;
            var before = Directory.GetFiles(folder);
            print();
            string file = null;
            for (var i = 0; i < 150 && (file == null || !File.ReadAllText(file).TrimEnd().EndsWith("%%EOF")); i++)
            {
                Thread.Sleep(200);
                file = Directory.GetFiles(folder).Except(before).FirstOrDefault();
            }
            using (var pdfinfo = Process.Start(new ProcessStartInfo("pdfinfo", $"\"{file}\"") { RedirectStandardOutput = true, UseShellExecute = false }))
                return pdfinfo.StandardOutput.ReadToEnd();
        }
    }
}
