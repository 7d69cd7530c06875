/*
 * Checks that the settings command stores the account, service URLs, shop, desk and printer, and
 * that a wrong password or an empty printer is refused with nothing stored. It also checks that
 * the client turns an unreachable or refusing server into an unsuccessful response instead of an
 * exception.
 */
using RalnoRa.Data;
using RalnoRa.TaxFree.GlobalBlue;
using Xunit;

namespace RalnoRa.TaxFree.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsCommandSavesTheAccountAndThePrinter()
        {
            Host.Configure();

            var settings = new GlobalBlueSettings();
            Assert.True(new ConfigProvider().Get(settings));
            // These are the values that Host.Configure saves when it is called without arguments.
            Assert.Equal(("loja.demo", "demo-2026", Host.ApiUrl, Host.WebUrl, "1001", "1"), (settings.Username, settings.Password, settings.ApiUrl, settings.WebUrl, settings.ShopId, settings.DeskId));
            Assert.Equal("PDF", Common.Utils.GetPrinterName());
        }

        [Fact]
        public void WrongCredentialsOrNoPrinterAreRefusedAndNothingIsSaved()
        {
            Assert.Contains("Autenticação falhada", Host.Configure(password: "wrong"));
            // A refused configuration leaves no settings behind, so Get returns false.
            Assert.False(new ConfigProvider().Get(new GlobalBlueSettings()));

            Assert.Contains("Tem que selecionar uma impressora.", Host.Configure(printer: ""));
            Assert.False(new ConfigProvider().Get(new GlobalBlueSettings()));
            Assert.Null(Common.Utils.GetPrinterName());
        }

        [Fact]
        public void ClientReportsAnUnreachableOrRefusingServerAsAnUnsuccessfulResponse()
        {
            // This loopback address cannot be reached, so the response carries some non-empty
            // error text instead of throwing.
            var unreachable = new GlobalBlueClient(new GlobalBlueSettings { ApiUrl = "http://127.0.0.1:9/service/api" }).GetToken("loja.demo", "demo-2026");
            Assert.False(unreachable.Success);
            Assert.NotEmpty(unreachable.GetErrorMessage());

            var refused = new GlobalBlueClient(new GlobalBlueSettings { ApiUrl = Host.ApiUrl }).GetToken("loja.demo", "wrong");
            Assert.False(refused.Success);
            // A reachable server that rejects the password reports exactly "Unauthorized" as the
            // error.
            Assert.Equal("Unauthorized", refused.GetErrorMessage());
        }
    }
}
