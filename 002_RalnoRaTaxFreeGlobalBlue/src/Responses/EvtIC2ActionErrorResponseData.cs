/*
 * Holds an action error reply: its originator, the action, a success flag and an error.
 * Actionresponse.ToString gives "E1 - Bad" for code E1 with message Bad.
 */
namespace RalnoRa.TaxFree.GlobalBlue.Responses
{
	public class EvtIC2ActionErrorResponseData
	{
		public string originator { get; set; }
		public string action { get; set; }
		public bool success { get; set; }
		public Actionresponse actionResponse { get; set; }
	}

	public class Actionresponse
	{
		public string errorCode { get; set; }
		public string errorMessage { get; set; }

		public override string ToString()
		{
			return $"{errorCode} - {errorMessage}";
		}
	}
}
