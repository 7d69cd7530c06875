/*
 * Data classes for a reply that carries a printable document together with the details of the
 * issued form. The root holds the document content with its encoding and MIME type, the numeric
 * identifier, the transaction id and the gross and refund totals. It also nests shop, traveller,
 * traveller address and service objects. Property names mix styles (camelCase at the root,
 * PascalCase for Traveller and TravellerAddress, lowercase inside TravellerResponse), so renaming
 * one changes the name under which its data is matched.
 */
namespace RalnoRa.TaxFree.GlobalBlue.Responses
{
	public class EvtPdfPrintResponse
	{
		/// <summary>
		/// The content is text, with its encoding given in a separate field, and this class does no
		/// decoding.
		/// </summary>
		public string content { get; set; }
		public string encoding { get; set; }
		public string mimeType { get; set; }
		public string numericDocIdentifier { get; set; }
		/// <summary>
		/// A long, unlike the int shop and desk IDs.
		/// </summary>
		public long transactionID { get; set; }
		public decimal totalGrossAmount { get; set; }
		public decimal totalRefundAmount { get; set; }
		public string shopInvoiceNumber { get; set; }
		public ShopEventResponse shop { get; set; }
		public bool isConfirmChequeRequired { get; set; }
		public TravellerResponse Traveller { get; set; }
		public Travelleraddress TravellerAddress { get; set; }
		public Service service { get; set; }
	}
	public class ShopEventResponse
	{
		public string shopLegacyID { get; set; }
		public string shopZip { get; set; }
		public int shopID { get; set; }
		public string shopName2 { get; set; }
		public string deskLegacyID { get; set; }
		public string shopName1 { get; set; }
		public int deskID { get; set; }
		public string shopCity { get; set; }
		public string shopAddress2 { get; set; }
		public int shopCountryCode { get; set; }
		public string shopAddress1 { get; set; }
		public string shopCode { get; set; }
		public string vatRegNumber { get; set; }
		public bool is24HrShop { get; set; }
		/// <summary>
		/// The object-typed members accept any value and give no typed access; readers must check
		/// the runtime type themselves.
		/// </summary>
		public object timeZone { get; set; }
		public bool autoInvoiceNumber { get; set; }
		public object cultureInfo { get; set; }
		public object deskCharacterEncoding { get; set; }
		public bool isOfflineIssuingEnabled { get; set; }
		public object maxOfflineDocIDs { get; set; }
		public object legalEntity { get; set; }
		public object uiOptionsFile { get; set; }
		public object shopOptions { get; set; }
		public object shopTypeName { get; set; }
		public object amountsCalculationMode { get; set; }
	}
	public class TravellerResponse
	{
		public string gbidentifier { get; set; }
		public string firstname { get; set; }
		public string lastname { get; set; }
		public string passportnumber { get; set; }
		public string passportcountry { get; set; }
		public string dateofbirth { get; set; }
		public string profileid { get; set; }
		public string gender { get; set; }
		public string documenttype { get; set; }
		public string taxregistrationnumber { get; set; }
		public string freetext { get; set; }
		public string rawmrzdata { get; set; }
		public string mrzdatacapturemethod { get; set; }
		public string personalnumber { get; set; }
		public string expirydate { get; set; }
		public string nationality { get; set; }
		/// <summary>
		/// Nullable, so when no value is set it stays null, while passportcountrycode reads 0.
		/// </summary>
		public int? nationalitycountrycode { get; set; }
		public int passportcountrycode { get; set; }
		public string documentcapturedby { get; set; }
		public string countryofresidence { get; set; }
		public string fullname { get; set; }
		public string viptraveller { get; set; }
		public string globalblueid { get; set; }
		/// <summary>
		/// The underscore is part of the name as written.
		/// </summary>
		public string passportnumber_mask { get; set; }
	}
	public class Travelleraddress
	{
		public string address { get; set; }
		public string city { get; set; }
		public string zip { get; set; }
		public string countryofresidence { get; set; }
		public string email { get; set; }
		public string tourguidenumber { get; set; }
		public string statusofresidence { get; set; }
		public string arrivaldate { get; set; }
		public string departuredate { get; set; }
		public string portofentry { get; set; }
		public string freetext { get; set; }
		public string mobilenumber { get; set; }
		public string finaldestination { get; set; }
		public string countryname { get; set; }
		public string secondarydocumentnumber { get; set; }
	}
	public class Service
	{
		public int service { get; set; }
		public string servicetype { get; set; }
		public string shopinvoicenumber { get; set; }
		/// <summary>
		/// The traveller fee is a string here, not a decimal like the amounts on the root.
		/// </summary>
		public string travellerfee { get; set; }
		public string purchasedate { get; set; }
		public string externaldocumentreference { get; set; }
		public string description { get; set; }
		public string freetext { get; set; }
		/// <summary>
		/// A string array, like Purchase.purchasePaymentMethod in the issue request.
		/// </summary>
		public string[] purchasepaymentmethod { get; set; }
	}
}
