/*
 * Data classes for a tax-free issue request, plus GbDocIdentifier. TaxFreeIssueRequest is the root
 * and holds a traveller, the shop and desk, optional tour details and a purchase. The traveller
 * carries an address, a travel document and countries. The purchase carries payment methods and
 * receipts, and each receipt holds totals per VAT rate and item lines. Amount groups gross, net
 * and VAT values at the receipt, VAT-total and item levels. The classes only hold data and do no
 * calculation or checking.
 */
namespace RalnoRa.TaxFree.GlobalBlue.IssueModel
{
	public class TaxFreeIssueRequest
	{
		public Traveller traveller { get; set; }
		public Shop shop { get; set; }
		public TourInfo tourInfo { get; set; }
		public Purchase purchase { get; set; }
		public string shopInvoiceNumber { get; set; }
		public string externalDocumentReference { get; set; }
		/// <summary>
		/// The root uses typed key/value CustomParameter entries, while Traveller and PurchaseItem
		/// use untyped object arrays.
		/// </summary>
		public CustomParameter[] customParameters { get; set; }
	}

	public class Traveller
	{
		public Address address { get; set; }
		public TravelDocument travelDocument { get; set; }
		public string gender { get; set; }
		public string title { get; set; }
		public string firstName { get; set; }
		public string lastName { get; set; }
		public string taxRegistrationNumber { get; set; }
		public string mobileNumber { get; set; }
		public string email { get; set; }
		public string statusOfResidence { get; set; }
		public Country countryOfResidence { get; set; }
		/// <summary>
		/// A plain string, so its date format is set entirely by whoever fills it.
		/// </summary>
		public string dateOfBirth { get; set; }
		public Country nationality { get; set; }
		public object[] customParameters { get; set; }
	}

	public class Address
	{
		public string street { get; set; }
		public string state { get; set; }
		public string city { get; set; }
		public string zip { get; set; }
	}

	public class TravelDocument
	{
		public string documentType { get; set; }
		public string documentNumber { get; set; }
		public Country documentCountry { get; set; }
	}

	public class Country
	{
		public string icaoCode { get; set; }
		public string alpha2code { get; set; }
		public string alpha3code { get; set; }
		/// <summary>
		/// Stored as an int, so leading zeros are not kept; for example, code 040 holds 40.
		/// </summary>
		public int numericCode { get; set; }
	}

	public class Shop
	{
		public string shopId { get; set; }
		public string deskId { get; set; }
		public string shopAssistant { get; set; }
		public string till { get; set; }
	}

	public class TourInfo
	{
		public string tourNumber { get; set; }
		public string startDate { get; set; }
		public string endDate { get; set; }
	}

	public class Purchase
	{
		public string[] purchasePaymentMethod { get; set; }
		public Receipt[] receipts { get; set; }
	}

	public class Receipt
	{
		public string receiptNumber { get; set; }
		public string receiptDate { get; set; }
		public Amount totalAmount { get; set; }
		public TotalsPerVat[] totalsPerVat { get; set; }
		public PurchaseItem[] purchaseItems { get; set; }
		public string till { get; set; }
		public string storeCode { get; set; }
	}

	public class Amount
	{
		/// <summary>
		/// Nothing here checks that gross equals net plus VAT. Callers must keep the three values
		/// consistent.
		/// </summary>
		public decimal grossAmount { get; set; }
		public decimal netAmount { get; set; }
		public decimal vatAmount { get; set; }
	}

	public class TotalsPerVat
	{
		/// <summary>
		/// The rate is kept per total, so a receipt with two rates has two TotalsPerVat entries,
		/// each with its own Amount.
		/// </summary>
		public decimal vatRate { get; set; }
		public Amount totalAmount { get; set; }
	}

	public class PurchaseItem
	{
		public decimal vatRate { get; set; }
		public decimal quantity { get; set; }
		public decimal unitQuantity { get; set; }
		public string goodDescription { get; set; }
		public string goodDetailDescription { get; set; }
		public string goodCategory { get; set; }
		public string goodCustomsClassification { get; set; }
		public string measurementUnit { get; set; }
		public string serialNumber { get; set; }
		public string productCode { get; set; }
		public Amount amount { get; set; }
		public object[] customParameters { get; set; }
	}

	public class CustomParameter
	{
		public string key { get; set; }
		public string value { get; set; }
	}
	
	/// <summary>
	/// Identifier returns DocIdentifier, so ITaxFreeIdentifier users see the same string.
	/// TotalGrossAmount travels with it because reprinting passes both to GlobalBlueClient.Reprint.
	/// </summary>
	public class GbDocIdentifier : ITaxFreeIdentifier
	{
		public decimal TotalGrossAmount { get; set; }
		public string DocIdentifier { get; set; }
		public string Identifier => DocIdentifier;
	}
}
