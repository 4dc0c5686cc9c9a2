using System;
using System.Collections.Generic;

namespace X12N
{
    /// <summary>One service line of a PDF remittance advice (see RemittancePdfParser for the layout).</summary>
    public class ClaimLine
    {
        public string ICN { get; set; }
        public string MemberId { get; set; }
        /// <summary>"" when the column is blank; "A123_F840" carries the ICD after the underscore.</summary>
        public string PatientNumber { get; set; } = "";
        public DateTime? FromDTE { get; set; }
        public string Proc { get; set; }
        public string M1 { get; set; }
        public decimal? UnitsBilled { get; set; }
        public decimal? Billed { get; set; }
        public decimal? TotalPaid { get; set; }
        /// <summary>PAID, DENIED, VOID or PEND; the further lines of a claim take their claim's status.</summary>
        public string Status { get; set; }
        public string PAuthNo { get; set; }
        /// <summary>ICN of the claim this line adjusts or voids.</summary>
        public string Adjusted { get; set; }
        public string AdjustmentReason { get; set; }
        public List<string> EOBS { get; } = new List<string>();
        public List<string> Remarks { get; } = new List<string>();
        /// <summary>The id of the PROVIDER line above the claim line.</summary>
        public string Provider { get; set; }
    }
}
