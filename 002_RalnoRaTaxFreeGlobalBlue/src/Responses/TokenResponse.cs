/*
 * Holds an authentication token and a user status code, stamped with the local time when the
 * object is created.
 */
using RalnoRa.Utils;
using System;
namespace RalnoRa.TaxFree.GlobalBlue.Responses
{
	internal class TokenResponse
	{
		private DateTime _timeStamp;
		public TokenResponse()
		{
			// Set once with DateTime.Now; TimeStamp has no setter, so the stamp cannot be changed.
			_timeStamp = DateTime.Now;
		}

		public string Token { get; set; }
		public int UserStatusCode { get; set; }
		public DateTime TimeStamp { get => _timeStamp;}
	}
}
