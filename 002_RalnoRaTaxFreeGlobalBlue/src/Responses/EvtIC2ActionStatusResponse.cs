/*
 * Holds the status string returned for an action.
 */
namespace RalnoRa.TaxFree.GlobalBlue.Responses
{
	public class EvtIC2ActionStatusResponse
	{
		public string status { get; set; }
	}
}
