/*
 * Builds a one-page table of billing totals per month and provider database for the period. The
 * constructor only stores its arguments. Create loads the period's service lines through
 * ServiceLineFacade with an empty filter and drops lines without a database code. It then groups
 * the rest by year, month and database and appends one row per group, ordered by year, month, then
 * database. The two flags widen the header and every row by the same optional columns.
 */
using System;
using System.Data;
using System.Linq;
using DBMapper;
using TELBELIA.Persistence.Billing;

namespace TELBELIA.DomainModel.Billing.Report
{
    /// <summary>
    /// Monthly statistics of the period: one row per month and provider database with the amounts
    /// to bill, paid and owed, and optionally the billable visits and the visits count.
    /// </summary>
    public class BillingReport : Print1.Document
    {
        private readonly DateTime from_, to_;
        private readonly IDbConnection conn_;
        private readonly IProgress progress_;
        private readonly bool showBillableVisits_, showVisitsCount_;

        public BillingReport(DateTime from, DateTime to, IDbConnection conn, IProgress progress, bool showBillableVisits, bool showVisitsCount)
        {
            from_ = from;
            to_ = to;
            conn_ = conn;
            progress_ = progress;
            showBillableVisits_ = showBillableVisits;
            showVisitsCount_ = showVisitsCount;
        }

        public override void Create()
        {
            var lines = ServiceLineFacade.Instance.GetList(conn_, from_, to_, new ServiceLineFilter(), false, progress_).Where(l => !string.IsNullOrEmpty(l.DB));
            var table = AddPage().Table;
            var bold = new Print1.Style("fontStyle:bold");
            var right = new Print1.Style("align:right");

            // Each header text is followed by the bold style, so header.Count / 2 is the number of
            // columns the title spans: 5, or 6 or 7 with the flags.
            var header = new object[] { "Month", bold, "Database", bold, "To bill", bold, "Paid", bold, "Own", bold }.ToList();
            if (showBillableVisits_)
                header.AddRange(new object[] { "Billable visits", bold });
            if (showVisitsCount_)
                header.AddRange(new object[] { "Visits", bold });
            table.Append($"Monthly statistics {from_:MM/dd/yyyy} - {to_:MM/dd/yyyy}", header.Count / 2, bold);
            table.Append(header.ToArray());

            foreach (var g in lines.GroupBy(l => new { l.ServiceDate.Year, l.ServiceDate.Month, l.DB }).OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month).ThenBy(g => g.Key.DB))
            {
                // The month is padded to two digits. Own on each line is ToBill minus Paid, so the
                // Own column equals To bill minus Paid up to float rounding.
                var row = new object[] { $"{g.Key.Month:00}/{g.Key.Year}", ServiceProvider.DBName(g.Key.DB),
                    g.Sum(l => l.ToBill).ToString("N2"), right, g.Sum(l => l.Paid).ToString("N2"), right, g.Sum(l => l.Own).ToString("N2"), right }.ToList();
                if (showBillableVisits_)
                    row.AddRange(new object[] { g.Count(l => ServiceLineFacade.Instance.IsBillable(l, true)).ToString(), right });
                if (showVisitsCount_)
                    row.AddRange(new object[] { g.Count().ToString(), right });
                table.Append(row.ToArray());
            }
        }
    }
}
