/*
 * Holds the customer and document fields that ReadPassportMRZ reads from a passport's
 * machine-readable zone.
 */
using System;

namespace RalnoRa.TaxFree.Common
{
    public class PassportData
    {
        public string Country { get; set; }
        public DateTime DateOfBirth { get; set; }
        public string DocumentId { get; set; }
        public string DocumentCountry { get; set; }
        public string CustomerName { get; set; }
    }
}
