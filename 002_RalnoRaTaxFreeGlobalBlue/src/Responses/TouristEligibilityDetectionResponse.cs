/*
 * Holds the eligibility flags and amount limits from an eligibility check.
 */
using RalnoRa.Utils;

namespace RalnoRa.TaxFree.GlobalBlue.Responses
{
	internal class TouristEligibilityDetectionResponse
	{
		public bool ResponseStatus { get; set; }
		public bool GrossAmountEligibility { get; set; }
		public bool CountyEligibility { get; set; }
		public AmounteligibilityResultResponse AmountEligibilityResult { get; set; }
		public bool CreditCardEligibility { get; set; }
	}

	internal class AmounteligibilityResultResponse
	{
		/// <summary>
		/// Whole-number ints, unlike the decimal limits in VoidResponse's AmountEligibilityResult.
		/// </summary>
		public int AmountBelowMinimum { get; set; }
		public int MinAmount { get; set; }
		public int AmountOverMaximum { get; set; }
		public int MaxAmount { get; set; }
	}
}
