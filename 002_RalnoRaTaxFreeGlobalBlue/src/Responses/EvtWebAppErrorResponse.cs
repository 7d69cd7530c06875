/*
 * Holds the message text of a web application error reply.
 */
namespace RalnoRa.TaxFree.GlobalBlue.Responses
{
	public class EvtWebAppErrorResponse
	{
		public string Message { get; set; }
	}
}
