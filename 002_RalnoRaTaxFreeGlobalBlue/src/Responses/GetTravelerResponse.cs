/*
 * Data classes for a traveller lookup reply: name, contact details, address, travel dates, a token
 * wrapper, document details and the shop. This Shop is a second class of that name, beside the one
 * in IssueModel. Code that imports both namespaces must qualify which Shop it means.
 * GetTravelerResponse is internal, while the nested types are public.
 */
using RalnoRa.Utils;
namespace RalnoRa.TaxFree.GlobalBlue.Responses
{
	internal class GetTravelerResponse
	{
		public string Zip { get; set; }
		public string LastName { get; set; }
		public string FirstName { get; set; }
		public string DepartureDate { get; set; }
		/// <summary>
		/// An int, whereas Traveldocumentresponse.DocumentCountryCode is a string.
		/// </summary>
		public int CountryCode { get; set; }
		public string City { get; set; }
		public string ArrivalDate { get; set; }
		public string Address { get; set; }
		public string CountryName { get; set; }
		public string EmailAddress { get; set; }
		public Travellertoken TravellerToken { get; set; }
		public int PassportNumISOCode { get; set; }
		public string Title { get; set; }
		public string DateOfBirth { get; set; }
		public Shop Shop { get; set; }
		public string State { get; set; }
		public string MobileNumber { get; set; }
		public Traveldocumentresponse TravelDocumentResponse { get; set; }
		public string Nationality { get; set; }
		/// <summary>
		/// Campaigns and Prompts are plain string arrays, and nothing here gives their entries any
		/// structure.
		/// </summary>
		public string[] Campaigns { get; set; }
		public string[] Prompts { get; set; }
	}

	public class Travellertoken
	{
		public string TokenLookupValue { get; set; }
	}

	public class Shop
	{
		public string ShopLegacyID { get; set; }
		public string ShopZip { get; set; }
		public int ShopID { get; set; }
		public string ShopName2 { get; set; }
		public string DeskLegacyID { get; set; }
		public string ShopName1 { get; set; }
		public int DeskID { get; set; }
		public string ShopCity { get; set; }
		public string ShopAddress2 { get; set; }
		public int ShopCountryCode { get; set; }
		public string ShopAddress1 { get; set; }
		public string ShopCode { get; set; }
		public string VatRegNumber { get; set; }
		public bool Is24HrShop { get; set; }
		public bool AutoInvoiceNumber { get; set; }
		public bool IsOfflineIssuingEnabled { get; set; }
		public object[] LegalEntity { get; set; }
	}

	public class Traveldocumentresponse
	{
		public string DocumentNumber { get; set; }
		public string DocumentCountryCode { get; set; }
		public string DocumentCountryName { get; set; }
		public string DocumentType { get; set; }
	}
}
