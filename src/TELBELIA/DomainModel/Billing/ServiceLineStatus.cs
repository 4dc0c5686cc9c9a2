/*
 * Holds plain data types for the service-line code: a status with its type and message, filter and
 * grouping options, a group with its totals, a rate per unit with its modifier, and one drawing
 * strip of a cell. Apart from GetTitle, which turns a status type into display text, these types
 * carry no logic of their own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TELBELIA.DomainModel.Billing
{
    /// <summary>
    /// Type and Message are read-only and are set once by the constructor.
    /// </summary>
    public class ServiceLineStatus
    {
        /// <summary>
        /// All (0) is "no status" in a filter; the others in the order CalculateLineStatus checks them.
        /// </summary>
        public enum Types
        {
            All = 0,
            /// <summary>
            /// Values count up from 1 after All, so Inactive is 1 and Billable is 9.
            /// </summary>
            Inactive,
            Paid,
            NoRate,
            NotEligible,
            NoPA,
            NoICD,
            Denied,
            Claimed,
            Billable
        }

        public ServiceLineStatus(Types type, string message)
        {
            Type = type;
            Message = message;
        }

        public Types Type { get; }
        public string Message { get; }

        /// <summary>
        /// Only NoRate, NotEligible, NoPA and NoICD get spaced titles. Every other type, All
        /// included, shows its enum name; for example, Denied gives "Denied".
        /// </summary>
        public static string GetTitle(Types type)
        {
            switch (type)
            {
                case Types.NoRate: return "No rate";
                case Types.NotEligible: return "Not eligible";
                case Types.NoPA: return "No PA";
                case Types.NoICD: return "No ICD";
                default: return type.ToString();
            }
        }
    }

    public class ServiceLineFilter
    {
        /// <summary>
        /// A new filter has every list null, every flag false, LineStatus at All and DB null, which
        /// is how BillingReport passes it.
        /// </summary>
        public List<string> Medicaids { get; set; }
        public List<string> Providers { get; set; }
        public string Label { get; set; }
        public List<string> Errors { get; set; }
        public bool SkipWithPA { get; set; }
        public bool SkipWithoutPA { get; set; }
        public bool SkipApprovedICD { get; set; }
        public bool SkipNotApprovedICD { get; set; }
        public bool SkipWithoutICD { get; set; }
        public bool SkipPaid { get; set; }
        public ServiceLineStatus.Types LineStatus { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A database code; "NONE", empty or null: any database.
        /// </summary>
        public string DB { get; set; }
        /// <summary>
        /// Every database except DB.
        /// </summary>
        public bool ExceptDB { get; set; }
        public HashSet<int> ServiceLineIds { get; set; }
    }

    /// <summary>
    /// Each flag adds its field to the grouping key; Weekly and Monthly split the groups by
    /// week (from Sunday) or by calendar month.
    /// </summary>
    public class ServiceLineGroupFilter
    {
        public bool Provider { get; set; }
        public bool Medicaid { get; set; }
        public bool Error { get; set; }
        public bool CPT { get; set; }
        public bool PAError { get; set; }
        public bool Modifier { get; set; }
        public bool Rate { get; set; }
        public bool Status { get; set; }
        public bool Label { get; set; }
        public bool Weekly { get; set; }
        public bool Monthly { get; set; }
    }

    public class ServiceLineGroup
    {
        public string Provider { get; set; }
        public string Medicaid { get; set; }
        public string Name { get; set; }
        public string Error { get; set; }
        public string CPT { get; set; }
        public string PAError { get; set; }
        public string Modifier { get; set; }
        public float Rate { get; set; }
        public string Status { get; set; }
        public string Label { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int TotalCount { get; set; }
        public float TotalOwn { get; set; }
        public float TotalPaid { get; set; }
        public float TotalToBill { get; set; }
        public float AverageToBill { get; set; }
        public float DifferenceToBill { get; set; }
        public List<ServiceLine> Lines { get; set; }
    }

    public class PayRate
    {
        /// <summary>
        /// ServiceLine.ToBill multiplies this by Units and rounds to cents; for example, 12.345 per
        /// unit for 4 units gives 49.38. Engine appends Modifier to the CPT of an 837P service line
        /// when it is not empty.
        /// </summary>
        public float AmountPerUnit { get; set; }
        public string Modifier { get; set; }
    }

    /// <summary>
    /// One strip of a Plan or Info cell.
    /// </summary>
    public class DrawUnit
    {
        public string Text { get; set; }
        /// <summary>
        /// A strip that sets no colors draws black text on white. Font has no default and stays
        /// null.
        /// </summary>
        public Color BackColor { get; set; } = Color.White;
        public Color ForeColor { get; set; } = Color.Black;
        public Font Font { get; set; }
    }
}
