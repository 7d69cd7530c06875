/*
 * Holds a reprint reply: the gross and refund totals, and the coupon content with its MIME type
 * and encoding.
 */
using RalnoRa.Utils;
namespace RalnoRa.TaxFree.GlobalBlue.Responses
{
	public class ReprintResponse
	{
		public decimal TotalGrossAmount { get; set; }
		public decimal TotalRefundAmount { get; set; }
		public string Content { get; set; }
		public string MimeType { get; set; }
		public string Encoding { get; set; }
	}
}
