/*
 * Holds eligibility flags and amount limits. The shape matches TouristEligibilityDetectionResponse
 * except for the spelling CountryEligiblity and decimal rather than int amounts.
 */
namespace RalnoRa.TaxFree.GlobalBlue.Responses
{
	public class VoidResponse
	{
		public bool ResponseStatus { get; set; }
		public bool GrossAmountEligibility { get; set; }
		public bool CountryEligiblity { get; set; }
		public bool CreditCardEligibility { get; set; }
		public AmountEligibilityResult AmountEligibilityResult { get; set; }
	}

	public class AmountEligibilityResult
	{
		public decimal AmountBelowMinimum { get; set; }
		public decimal AmountOverMaximum { get; set; }
		public decimal MinAmount { get; set; }
		public decimal MaxAmount { get; set; }
	}
}
