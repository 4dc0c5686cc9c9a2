using System;

namespace TELBELIA.DomainModel.Billing
{
    /// <summary>
    /// One claim of a claim report pasted from the clipboard (Claiming.ReportClaimBlock). DBTable is
    /// set by the caller; ICN is the table's unique key.
    /// </summary>
    public class ReportClaim
    {
        public static string DBTable;

        public string ICN { get; set; }
        public string Medicaid { get; set; }
        public string Provider { get; set; }
        public DateTime ServiceDate { get; set; }
        public decimal Billed { get; set; }
        public decimal Paid { get; set; }
        public string Status { get; set; }
    }
}
