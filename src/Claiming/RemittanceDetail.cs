/*
 * A plain record of one remittance detail whose public read/write properties of column types are
 * its columns under Mapper's rules; its table is named by a static field, not by [Table].
 */
using System;

namespace Claiming
{
    /// <summary>
    /// One service payment of an 835 claim (or the claim itself when it has none), written in bulk
    /// into DBTable.
    /// </summary>
    public class RemittanceDetail : CMN.Record
    {
        /// <summary>
        /// As a static field DBTable is never a column, and Mapper.Table throws for this class, so
        /// anything writing these rows has to be given this name.
        /// </summary>
        public static string DBTable = "billing.remittance_detail";

        /// <summary>
        /// No property is named Id, so Mapper.Key finds none and an insert writes every column,
        /// this one included.
        /// </summary>
        public int RemittanceId { get; set; }
        public int Status { get; set; }
        public string ControlNumber { get; set; }
        public string Medicaid { get; set; }
        public string TrackNumber { get; set; }
        public string Provider { get; set; }
        public decimal Charged { get; set; }
        public decimal Paid { get; set; }
        public string MOA { get; set; }
        public string ProcedureCode { get; set; }
        public string Modifier { get; set; }
        public decimal Units { get; set; }
        public string OriginalProcedureCode { get; set; }
        public string OriginalModifier { get; set; }
        public decimal Originalunits { get; set; }
        public DateTime? ServiceDate { get; set; }
        public string LineControl { get; set; }
        public string CAS { get; set; }
        public string Remarks { get; set; }
        public string Adjusted { get; set; }
    }
}
