/*
 * Checks BillingReport on service lines inserted for one fresh Medicaid in a far-past year. The
 * report is built once with both optional flags off and once with both on. Row reads each printed
 * cell's text by reflection, so whole rows can be compared.
 */
using System;
using System.Linq;
using System.Reflection;
using CMN;
using DBMapper;
using TELBELIA.DomainModel.Billing;
using TELBELIA.DomainModel.Billing.Report;
using Xunit;

namespace Claims.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Read once; GetValue throws if the private field is missing.
        /// </summary>
        private static readonly FieldInfo text_ = typeof(Print1.Text).GetField("text_", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Text of every column in one row; GetItem takes the column first, then the row.
        /// </summary>
        private static string[] Row(Print1.Table table, int row)
        {
            return Enumerable.Range(0, table.Columns.Count).Select(c => (string)text_.GetValue(table.GetItem(c, row))).ToArray();
        }

        [Fact]
        public void BillingReport_OneRowPerMonthAndDatabase_OptionalColumnsByFlags()
        {
            TestDb.Load();
            // Digits of the current ticks from position eight on, so earlier runs' rows don't
            // match this Medicaid.
            var m = "R" + DateTime.Now.Ticks.ToString().Substring(8);
            var rnd = new Random();
            using (var conn = Adapt.Open)
            {
                // 10.00 per unit for RPT01; INSERT IGNORE skips a row that clashes with a unique
                // key on later runs.
                Mapper.Execute(conn, null, "INSERT IGNORE INTO kdcbilling.pay_rate VALUES ('RPT01', 1, '', 10.00, '2001-01-01')");
                Mapper.Execute(conn, null, "INSERT INTO kdcbilling.pa_provider (PANumber, Medicaid, StartDate, EndDate) VALUES (@pa, @m, '2001-01-01', '2001-12-31')", new { pa = "PA" + m, m });
                Mapper.Execute(conn, null, "INSERT INTO kdcbilling.pa_line (PA, CPT, StartDate, EndDate, Units) VALUES (@pa, 'RPT01', '2001-01-01', '2001-12-31', 99)", new { pa = "PA" + m });
                // February: 2 + 1 units at 10 gives 30 to bill, 10 paid, 20 own. March: 3 units
                // gives 30 with nothing paid; that line is inactive.
                foreach (var l in new[] { new { db = "PSS", date = "2001-02-10", units = 2, paid = 0, active = 1 }, new { db = "PSS", date = "2001-02-11", units = 1, paid = 10, active = 1 },
                    new { db = "HDM", date = "2001-03-05", units = 3, paid = 0, active = 0 } })
                    Mapper.Execute(conn, null, "INSERT INTO kdcbilling.service_line (ItemId, DB, Medicaid, Provider, ServiceDate, CPT, Units, ProgramType, ICD, IsActive, Paid) " +
                        "VALUES (@item, @db, @m, 'P1', @date, 'RPT01', @units, 1, 'F84.0', @active, @paid)", new { item = -rnd.Next(1, int.MaxValue), l.db, m, l.date, l.units, l.active, l.paid });
            }

            // The last two flags add the Billable visits and Visits columns.
            var plain = new BillingReport(new DateTime(2001, 2, 1), new DateTime(2001, 3, 31), Adapt.Open, null, false, false);
            plain.Create();
            var full = new BillingReport(new DateTime(2001, 2, 1), new DateTime(2001, 3, 31), Adapt.Open, null, true, true);
            full.Create();

            var t = plain.Pages[0].Table;
            // Row 1 is the header and rows 2 and 3 are the two months; row 0 is not checked.
            Assert.Equal(4, t.Rows.Count);
            Assert.Equal(new[] { "Month", "Database", "To bill", "Paid", "Own" }, Row(t, 1));
            Assert.Equal(new[] { "02/2001", ServiceProvider.DBName("PSS"), 30.ToString("N2"), 10.ToString("N2"), 20.ToString("N2") }, Row(t, 2));
            Assert.Equal(new[] { "03/2001", ServiceProvider.DBName("HDM"), 30.ToString("N2"), 0.ToString("N2"), 30.ToString("N2") }, Row(t, 3));

            t = full.Pages[0].Table;
            Assert.Equal(new[] { "Billable visits", "Visits" }, Row(t, 1).Skip(5));
            // In February only the unpaid line counts as billable, 1 of 2 visits; March's inactive
            // line gives 0 of 1.
            Assert.Equal(new[] { "1", "2" }, Row(t, 2).Skip(5));
            Assert.Equal(new[] { "0", "1" }, Row(t, 3).Skip(5));
        }
    }
}
