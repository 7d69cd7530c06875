using System;
using RalnoRa.TaxFree.Common;
using RalnoRa.TaxFree.GlobalBlue.Functions;
using RalnoRa.Utils;
using Xunit;

namespace RalnoRa.TaxFree.Tests
{
    public class PassportAndSearchTests
    {
        public PassportAndSearchTests()
        {
            Host.Configure();
            GlobalVars.GlobalCustomer = null;
        }

        [Fact]
        public void PassportFoundAtTheServiceMakesTheCustomerFromTheServiceWithThePassportBirthDate()
        {
            Host.Run("GB_READ_PASSPORT", "P<CHNCHEN<<MEI<<<<<<<<<<<<<<<<<<<<<<<<<<<<<< E123456782CHN8811020F3201015<<<<<<<<<<<<<<08");

            var customer = GlobalVars.GlobalCustomer;
            Assert.Equal(("Mei Chen", "88 Nanjing Road", "CN", "E12345678"), (customer.Name, customer.Address, customer.Country, customer.IdentificationNumber));
            Assert.Equal(new DateTime(1988, 11, 2), customer.DateOfBirth);
            Assert.Equal("CN", ReadPassportExecutable.TaxFreeData.DocCountry);
        }

        [Fact]
        public void PassportUnknownToTheServiceMakesTheCustomerFromThePassport()
        {
            Host.Run("GB_READ_PASSPORT", "P<FRADUPONT<<MARIE<CLAIRE<<<<<<<<<<<<<<<<<<<19AB123454FRA9002155F3105054<<<<<<<<<<<<<<00");

            var customer = GlobalVars.GlobalCustomer;
            // With no record at the service, the name is the given names followed by the surname
            // in capitals, and KeyId is "0".
            Assert.Equal(("MARIE CLAIRE DUPONT", "0", "FR", "FR", "19AB12345"), (customer.Name, customer.KeyId, customer.Country, customer.IdentificationIssuerCountry, customer.IdentificationNumber));
        }

        [Fact]
        public void UnreadableScanIsReportedAndChangesNothing()
        {
            // The scan is too short to read, so the command reports this and leaves the customer
            // unset.
            Assert.Contains("Não foi possível ler a informação do passaporte.", Host.Run("GB_READ_PASSPORT", "P<CHNCHEN<<MEI E123456781CHN"));
            Assert.Null(GlobalVars.GlobalCustomer);
        }

        [Fact]
        public void SearchTakesTheTravellerIdFirstThenCountryAndDocumentThenMobile()
        {
            // With every field filled, the third answer (the traveller id) decides, giving the CN
            // traveller even though the country answer is Germany.
            Assert.Contains("Foi encontrado o passageiro Mei Chen", Host.Run("GB_SMART_SEARCH", "Germany", "C01X00T47", "GB1002", "12125550147"));
            Assert.Equal("CN", GlobalVars.GlobalCustomer.Country);

            // Without the third answer, the first two answers decide; the country may also be
            // given as its numeric code.
            Host.Run("GB_SMART_SEARCH", "276", "C01X00T47", "", "12125550147");
            Assert.Equal("2", GlobalVars.GlobalCustomer.KeyId);

            Host.Run("GB_SMART_SEARCH", "", "", "", "12125550147");
            Assert.Equal(("John Smith", "US"), (GlobalVars.GlobalCustomer.Name, GlobalVars.GlobalCustomer.Country));

            Assert.Contains("Não foi encontrada informação sobre o passageiro", Host.Run("GB_SMART_SEARCH", "", "", "GB9999", ""));
        }

        [Fact]
        public void SearchRefusesNoFieldsAndAMobileThatIsNoNumber()
        {
            Assert.Contains("Tem que prencher pelo menos um dos campos de pesquisa", Host.Run("GB_SMART_SEARCH", "", "", "", ""));
            // A mobile with a plus sign and a space is refused, and neither call sets a customer.
            Assert.Contains("Telephone inválido", Host.Run("GB_SMART_SEARCH", "", "", "", "+351 912"));
            Assert.Null(GlobalVars.GlobalCustomer);
        }

        [Fact]
        public void NameRulesOfThePassportReading()
        {
            // A single comma turns "SURNAME, GIVEN" into "GIVEN SURNAME"; text with no comma or
            // with more than one comma is left as it is.
            Assert.Equal("ANNA MARIA ERIKSSON", "ERIKSSON, ANNA MARIA".DocumentNameToInformalName());
            Assert.Equal("ERIKSSON", "ERIKSSON".DocumentNameToInformalName());
            Assert.Equal("A, B, C", "A, B, C".DocumentNameToInformalName());

            Assert.Equal(("Anna", "Eriksson"), ("Anna Maria Eriksson".FirstName(), "Anna Maria Eriksson".LastName()));
            // A leading space makes the first word empty, and a trailing space makes the last word
            // empty.
            Assert.Equal((string.Empty, string.Empty), (" Anna".FirstName(), "Anna ".LastName()));
            Assert.Equal((string.Empty, string.Empty), (((string)null).FirstName(), "  ".LastName()));

            // The text is cut to the length and the result is trimmed, so "Anna Maria" cut to 5
            // gives "Anna"; null gives an empty string.
            Assert.Equal("Anna", "Anna Maria".TrimToMaxLength(5));
            Assert.Equal("Anna", " Anna ".TrimToMaxLength(10));
            Assert.Equal(string.Empty, ((string)null).TrimToMaxLength(5));
        }
    }
}
