using System;
using System.Collections.Generic;
using System.Linq;
using DBMapper;

namespace TELBELIA.DomainModel.Billing
{
    /// <summary>
    /// One claim line of a remittance advice. It meets its service line on Provider, Medicaid and
    /// ServiceDate (see db/schema.sql).
    /// </summary>
    [Table("kdcbilling.ra_line")]
    public class RALine
    {
        public int Id { get; set; }
        public int RemittanceId { get; set; }
        public string Status { get; set; }
        public string Medicaid { get; set; }
        public ulong ICN { get; set; }
        public ulong? Adjusted { get; set; }
        public string Provider { get; set; }
        public decimal Charged { get; set; }
        public decimal Paid { get; set; }
        public string ProcedureCode { get; set; }
        public string Modifier { get; set; }
        public decimal Units { get; set; }
        public DateTime ServiceDate { get; set; }
        public string EOB { get; set; }
        public string Remarks { get; set; }
        public string AdjustmentReason { get; set; }
        public string ICD { get; set; }
        public string PA { get; set; }

        /// <summary>
        /// The EOB codes of the line, in their order.
        /// </summary>
        public IEnumerable<string> Errors => (EOB ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);

        public bool IsPaid => Status == "PAID";

        // Stored and recent lines are rows of one table: the same row read twice is one line,
        // while split lines of one claim (same ICN, code and date) stay apart.
        public override bool Equals(object obj)
        {
            var o = obj as RALine;
            return o != null && o.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id;
        }
    }
}
