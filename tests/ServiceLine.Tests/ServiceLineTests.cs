/*
 * Integration tests for the billing service-line logic, run against a MySQL schema. Most tests
 * seed rows with raw SQL helpers, load lines through ServiceLineFacade.GetList, and assert on the
 * flags, rates, statuses, filters and remittance data computed for them. Tests keep apart by using
 * fresh random Medicaid ids from NewId and negative item ids from a shared counter, not by
 * clearing tables, so other tests' rows stay in the same tables. The split, group and average
 * tests build lines in memory with Mem and use no database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using CMN;
using DBMapper;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using TELBELIA.Persistence.Common;
using TELBELIA.Persistence.Facade.Cloud.Common;
using Xunit;
using SL = TELBELIA.DomainModel.Billing.ServiceLine;

namespace ServiceLine.Tests
{
    public class ServiceLineTests
    {
        /// <summary>
        /// Static, so it keeps counting across the per-test instances xUnit creates. Interlocked
        /// makes each increment atomic under parallel runs, and AddLine negates it, so the first
        /// seeded line gets ItemId -1, the next -2, and so on.
        /// </summary>
        private static int item_;
        /// <summary>
        /// One connection per test instance, taken from Adapt.Open in the constructor and passed to
        /// every helper and facade call.
        /// </summary>
        private readonly IDbConnection conn_;
        private static ServiceLineFacade F => ServiceLineFacade.Instance;

        /// <summary>
        /// Runs before every test, since xUnit builds a new instance per test. TestDb.Load only
        /// rebuilds the schema on its first call in the process.
        /// </summary>
        public ServiceLineTests()
        {
            TestDb.Load();
            conn_ = Adapt.Open;
            // INSERT IGNORE lets every constructor run repeat this seed without failing once the
            // row exists. T1019 is the default CPT of AddLine, so this row is the baseline pay
            // rate that default lines depend on.
            Mapper.Execute(conn_, null, "INSERT IGNORE INTO kdcbilling.pay_rate VALUES ('T1019', 1, 'U1', 5.00, '2000-01-01')");
        }

        /// <summary>
        /// Returns "M" plus the first 11 hex digits of a new GUID, upper-cased, 12 characters in
        /// all. Each test filters its loads by these ids, so rows left by other tests never reach
        /// its assertions.
        /// </summary>
        private static string NewId()
        {
            return "M" + Guid.NewGuid().ToString("N").Substring(0, 11).ToUpper();
        }

        /// <summary>
        /// Writes a service_line row directly, without the import path. The defaults describe an
        /// active T1019 line of 4 units for provider P1 with an ICD, and ProgramType is always 1.
        /// It returns the row's auto-increment Id through LAST_INSERT_ID, which the tests compare
        /// with SL.Id. Convert.ToInt32 narrows the 64-bit scalar. `Mod` is back-quoted because MOD
        /// is a MySQL keyword.
        /// </summary>
        private int AddLine(string m, DateTime date, string cpt = "T1019", int units = 4, string provider = "P1", string db = "KDC",
            string icd = "F840", bool active = true, float? rate = null, string mod = null, string label = null, string status = null,
            string eob = null, float paid = 0, string name = "DOE JOHN")
        {
            // Seeded lines get negative item ids, apart from the imported ones.
            return Convert.ToInt32(Mapper.Scalar(conn_, null,
                "INSERT INTO kdcbilling.service_line (ItemId, DB, Medicaid, Provider, FullName, ServiceDate, CPT, Units, ProgramType, ICD, IsActive, Rate, `Mod`, Label, Paid, TellusStatus, LastEOBText) " +
                "VALUES (@item, @db, @m, @provider, @name, @date, @cpt, @units, 1, @icd, @active, @rate, @mod, @label, @paid, @status, @eob); SELECT LAST_INSERT_ID()",
                new { item = -Interlocked.Increment(ref item_), db, m, provider, name, date, cpt, units, icd, active, rate, mod, label, paid, status, eob }));
        }

        /// <summary>
        /// Inserts one pa_provider header for member m with provider name ACME, then its lines and
        /// details. These are linked only by the PA number, so a PA with several lines or details
        /// is built in one call. Every PA line gets 40 units.
        /// </summary>
        private void AddPA(string m, string pa, DateTime from, DateTime to, params string[] linesAndDetails)
        {
            Mapper.Execute(conn_, null, "INSERT INTO kdcbilling.pa_provider (PANumber, Medicaid, StartDate, EndDate, ProviderName, ProceduresInfo) VALUES (@pa, @m, @from, @to, 'ACME', 'Code\tUnits\nT1019\t40')",
                new { pa, m, from, to });
            // "L:cpt:mod:from:to" is a PA line, "D:provider:cpt:from:to" a detail; dates are days of the PA's month.
            foreach (var x in linesAndDetails.Select(s => s.Split(':')))
            {
                // Day numbers count from `from`: with from = March 1, "L:T1019:U1:1:15" gives a
                // line from March 1 to March 15. For an L entry, a and b are CPT and modifier; for
                // a D entry they are provider and CPT. An empty middle field, as in
                // "L:S5130::1:31", stores an empty modifier.
                var args = new { pa, a = x[1], b = x[2], from = from.AddDays(int.Parse(x[3]) - 1), to = from.AddDays(int.Parse(x[4]) - 1) };
                // Any prefix other than "L" is written as a detail.
                Mapper.Execute(conn_, null, x[0] == "L"
                    ? "INSERT INTO kdcbilling.pa_line (PA, CPT, Modifier, StartDate, EndDate, Units) VALUES (@pa, @a, @b, @from, @to, 40)"
                    : "INSERT INTO kdcbilling.pa_detail (PA, Provider, CPT, StartDate, EndDate) VALUES (@pa, @a, @b, @from, @to)", args);
            }
        }

        /// <summary>
        /// Each call adds an eligibility row with a fixed date and name. RateAndStatus expects a
        /// member whose only row has eligible = false to get NotEligible.
        /// </summary>
        private void AddEligibility(string m, bool eligible)
        {
            Mapper.Execute(conn_, null, "INSERT INTO kdcbilling.eligibility (member, date, eligible, LastName, FirstName) VALUES (@m, '2030-01-01', @eligible, 'DOE', 'JOHN')", new { m, eligible });
        }

        /// <summary>
        /// Limits GetList to the given members, so each test sees only the lines it seeded.
        /// </summary>
        private List<SL> Load(DateTime from, DateTime to, params string[] medicaids)
        {
            return F.GetList(conn_, from, to, new ServiceLineFilter { Medicaids = medicaids.ToList() }, true, null);
        }

        [Fact]
        public void ImportOriginalServices_ThenGetList_KeepsBillingFields_RemovesVanished()
        {
            DateTime from = new DateTime(2030, 1, 5), to = new DateTime(2030, 1, 10);
            var m = NewId();
            var items = new[]
            {
                new ServiceItem { DB = "KDC", Medicaid = m, Provider = "P1", FullName = "DOE JOHN", ServiceDate = from, CPT = "T1019", Units = 4, ProgramType = MedicaidProviderType.FFS, ICD = "F840", IsActive = true },
                new ServiceItem { DB = "HDM", Medicaid = m, Provider = "P2", FullName = "DOE JOHN", ServiceDate = to, CPT = "S5170", Units = 1, ProgramType = MedicaidProviderType.MCO, IsActive = true },
                new ServiceItem { DB = "KDC", Medicaid = m, Provider = "P1", ServiceDate = to.AddDays(1), CPT = "T1019", Units = 4, IsActive = true },
                new ServiceItem { DB = "OTHER", Medicaid = m, Provider = "P1", ServiceDate = from, CPT = "T1019", Units = 4, IsActive = true }
            };
            // The later UPDATE matches on items[0].Id, so it depends on this insert filling in the
            // item's Id.
            foreach (var i in items)
                Mapper.Insert(i, conn_, null);
            // A lock-in provider REF1 for the member, whose NPI comes from billing_provider, is
            // expected to show up as LockInREF and LockInItem.NPI on the imported line.
            Mapper.Execute(conn_, null, "INSERT INTO kdcbilling.member_lockin_provider VALUES (@m, '2030-01-01', 'REF1')", new { m });
            Mapper.Execute(conn_, null, "INSERT INTO kdcbilling.billing_provider VALUES ('REF1', '1234567890')");
            // The plan is keyed by the weekday number of `from`. 5 January 2030 is a Saturday, so
            // day is 6. Only the T1019 line on that date gets a DailyPlan entry; the S5170 line on
            // Thursday the 10th gets none.
            Mapper.Execute(conn_, null, "INSERT INTO kdcbilling.service_plan VALUES (@m, @day, 'T1019', 4)", new { m, day = (int)from.DayOfWeek });

            var original = ServiceItemFacade.Instance.GetOriginalServices(from, to, conn_, null);
            Assert.Equal(new[] { "HDM", "KDC" }, original.Where(i => i.Medicaid == m).Select(i => i.DB).OrderBy(s => s));
            F.ImportServicesData(original, from, to, conn_, null);

            // Sorting by date makes lines[0] the KDC line on `from` and lines[1] the HDM line on
            // `to`.
            var lines = Load(from, to, m).OrderBy(l => l.ServiceDate).ToList();
            Assert.Equal(2, lines.Count);
            Assert.Equal(new object[] { "KDC", "P1", "T1019", 4, MedicaidProviderType.FFS, "F840" },
                new object[] { lines[0].DB, lines[0].Provider, lines[0].CPT, lines[0].Units, lines[0].ProgramType, lines[0].FirstICD });
            Assert.Equal("REF1", lines[0].LockInREF);
            Assert.Equal("1234567890", lines[0].LockInItem.NPI);
            Assert.Equal(4, lines[0].DailyPlan.Single().Units);
            Assert.Empty(lines[1].DailyPlan);
            Assert.NotNull(ServiceLineFacade.GetFirstServiceUpdate(conn_, from, to));

            // A label and an own rate survive the next import; a vanished item's line goes.
            lines[0].Label = "CLAIM7";
            lines[0].Rate = 9;
            // Writes only the Label and Rate columns, just as a user edit would, before the second
            // import.
            SQLCommandFactory.Current.Update(lines[0], x => x.Label, x => x.Rate).CreateCommand(conn_, null).ExecuteNonQuery();
            items[0].Units = 6;
            // The row in service_item is changed as well, so the re-import sees 6 units from the
            // database and from the object passed in.
            Mapper.Execute(conn_, null, "UPDATE kdcbilling.service_item SET Units = 6 WHERE Id = @Id", items[0]);
            // Only items[0] is passed, so the HDM line is expected to disappear. The surviving
            // line keeps its own rate of 9 and label CLAIM7 with the new 6 units: 6 × 9 = 54 to
            // bill.
            F.ImportServicesData(new List<ServiceItem> { items[0] }, from, to, conn_, null);

            var again = Load(from, to, m).Single();
            Assert.Equal(new object[] { 6, "CLAIM7", 9f, 54f }, new object[] { again.Units, again.Label, again.CalculatedRate.AmountPerUnit, again.ToBill });
            // The import log must be loaded before LastUpdate is asked. A log exists for the exact
            // imported range but not for a range that reaches five years further.
            ImportLogFacade.Instance.Load(conn_);
            Assert.NotNull(ImportLogFacade.Instance.LastUpdate(from, to));
            Assert.Null(ImportLogFacade.Instance.LastUpdate(from, to.AddYears(5)));
        }

        [Fact]
        public void Filter_EachCriterion()
        {
            DateTime d = new DateTime(2031, 2, 3);
            string m = NewId(), m2 = NewId();
            // The PA covers 28 days from d with a T1019/U1 line, so all three of m's lines fall
            // inside it, while m2's line has no PA at all.
            AddPA(m, "PAF" + m, d, d.AddDays(27), "L:T1019:U1:1:28");
            var withPA = AddLine(m, d, db: "PSS", name: "SMITH ANNA");
            var labelled = AddLine(m, d.AddDays(1), label: "CLAIM5", icd: "");
            var denied = AddLine(m, d.AddDays(2), status: "DENIED", eob: "E12,E45", icd: "F411");
            var paid = AddLine(m2, d.AddDays(3), paid: 20, icd: "F840");
            // The true flag records approval, so F411 counts as approved for m. This separates the
            // denied line, whose ICD is F411, in the SkipApprovedICD and SkipNotApprovedICD cases.
            ICD10ApproveStatusFacade.Instance.Add(conn_, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("F411", m) }, true);

            // Loaded once. Filter then runs on this list in memory, using conn_ only for lookups
            // such as ICD approval.
            var all = Load(d, d.AddDays(5), m, m2);
            // Ids are sorted, so each expected array follows insert order no matter what order
            // Filter returns.
            Func<ServiceLineFilter, IEnumerable<int>> ids = f => F.Filter(all, f, conn_).Select(l => l.Id).OrderBy(i => i);

            Assert.Equal(new[] { withPA, labelled, denied, paid }, ids(new ServiceLineFilter()));
            Assert.Equal(new[] { paid }, ids(new ServiceLineFilter { Medicaids = new List<string> { m2 } }));
            Assert.Equal(new[] { withPA, labelled, denied, paid }, ids(new ServiceLineFilter { Providers = new List<string> { "P1" } }));
            // Label and Name match regardless of case: "claim5" finds CLAIM5, and "smith" finds
            // SMITH ANNA.
            Assert.Equal(new[] { labelled }, ids(new ServiceLineFilter { Label = "claim5" }));
            // An error entry matches a line when it names the line's status and one of its EOB
            // codes: DENIED-E12 matches the line with status DENIED and EOB text "E12,E45". X1
            // matches nothing.
            Assert.Equal(new[] { denied }, ids(new ServiceLineFilter { Errors = new List<string> { "X1", "DENIED-E12" } }));
            Assert.Equal(new[] { paid }, ids(new ServiceLineFilter { SkipWithPA = true }));
            Assert.Equal(new[] { withPA, labelled, denied }, ids(new ServiceLineFilter { SkipWithoutPA = true }));
            Assert.Equal(new[] { withPA, denied, paid }, ids(new ServiceLineFilter { SkipWithoutICD = true }));
            Assert.Equal(new[] { withPA, labelled, paid }, ids(new ServiceLineFilter { SkipApprovedICD = true }));
            // The line with an empty ICD is kept here along with the line whose ICD is approved,
            // so a missing ICD is not treated as a non-approved one.
            Assert.Equal(new[] { labelled, denied }, ids(new ServiceLineFilter { SkipNotApprovedICD = true }));
            Assert.Equal(new[] { withPA, labelled, denied }, ids(new ServiceLineFilter { SkipPaid = true }));
            Assert.Equal(new[] { paid }, ids(new ServiceLineFilter { LineStatus = ServiceLineStatus.Types.Paid }));
            Assert.Equal(new[] { withPA }, ids(new ServiceLineFilter { Name = "smith" }));
            Assert.Equal(new[] { withPA }, ids(new ServiceLineFilter { DB = "PSS" }));
            Assert.Equal(new[] { labelled, denied, paid }, ids(new ServiceLineFilter { DB = "PSS", ExceptDB = true }));
            // A DB value that matches no line is expected to leave all four lines rather than
            // none.
            Assert.Equal(4, ids(new ServiceLineFilter { DB = "NONE" }).Count());
            Assert.Equal(new[] { denied, paid }, ids(new ServiceLineFilter { ServiceLineIds = new HashSet<int> { denied, paid } }));
        }

        [Fact]
        public void PAChecks_InPriorityOrder()
        {
            DateTime d = new DateTime(2031, 3, 1);
            string m = NewId(), m2 = NewId(), m3 = NewId(), m4 = NewId();
            // Member m's PA has a T1019/U1 line and an S5130 line with no modifier. Its details
            // are P1/T1019 for days 1–15 only and P1 with CPT X for the whole month. Each
            // deliberately failing line below misses exactly one of these.
            AddPA(m, "PA" + m, d, d.AddDays(30), "L:T1019:U1:1:31", "L:S5130::1:31", "D:P1:T1019:1:15", "D:P1:X:1:31");
            // Two T1019/U1 lines overlap on days 10–20, so m2's line on day 12 has more than one
            // PA line.
            AddPA(m2, "PA" + m2, d, d.AddDays(30), "L:T1019:U1:1:31", "L:T1019:U1:10:20", "D:P1:T1019:1:31", "D:P1:T1019:1:31");
            // The same detail is inserted twice, giving m3's line more than one matching detail.
            AddPA(m3, "PA" + m3, d, d.AddDays(30), "L:T1019:U1:1:31", "D:P1:T1019:1:31", "D:P1:T1019:1:31");
            // m4 has two separate PAs, PB and PC, covering the same dates, which yields the PA
            // CONFLICT message checked below.
            AddPA(m4, "PB" + m4, d, d.AddDays(30), "L:T1019:U1:1:31", "D:P1:T1019:1:31");
            AddPA(m4, "PC" + m4, d, d.AddDays(30), "L:T1019:U1:1:31", "D:P1:T1019:1:31");
            var ok = AddLine(m, d.AddDays(1));
            var outOfDate = AddLine(m, d.AddDays(40));
            var noCode = AddLine(m, d.AddDays(1), cpt: "S5125");
            var noModifier = AddLine(m, d.AddDays(1), mod: "U2");
            var noProvider = AddLine(m, d.AddDays(1), provider: "P2");
            var noDetailsCode = AddLine(m, d.AddDays(1), cpt: "S5130");
            var noDetailsOnDate = AddLine(m, d.AddDays(20));
            var multiLines = AddLine(m2, d.AddDays(11));
            var multiDetails = AddLine(m3, d.AddDays(11));
            var conflict = AddLine(m4, d.AddDays(11));
            var mNone = NewId();
            var none = AddLine(mNone, d);

            var lines = Load(d, d.AddDays(40), m, m2, m3, m4, mNone).ToDictionary(l => l.Id);
            // The nine checks are in priority order, matching the order of the cases array. The
            // two "multiply" flags are negated, so true always means the check passed.
            Func<int, bool[]> checks = id => new[] { lines[id].HasPA, lines[id].HasPAOnDate, lines[id].HasPALineCPT, lines[id].HasPALineModifier,
                lines[id].HasPADetailsProvider, lines[id].HasPADetailsCPT, lines[id].HasPADetailsOnDate, !lines[id].HasPAMultiplyLines, !lines[id].HasPAMultiplyDetails };
            // Each case fails its own check and passes every check before it.
            var cases = new[] { none, outOfDate, noCode, noModifier, noProvider, noDetailsCode, noDetailsOnDate, multiLines, multiDetails };
            // For case i, every earlier check must pass and check i must fail. Later checks are
            // not asserted, since a failed check can make them meaningless. For example,
            // noDetailsOnDate (day 21) passes everything up to HasPADetailsCPT but fails
            // HasPADetailsOnDate.
            for (var i = 0; i < cases.Length; i++)
            {
                var result = checks(cases[i]);
                Assert.True(result.Take(i).All(x => x), "case " + i);
                Assert.False(result[i], "case " + i);
            }

            Assert.True(checks(ok).All(x => x));
            // A line dated outside its PA still has the member's PAItem attached; only HasPAOnDate
            // fails.
            Assert.Equal("PA" + m, lines[outOfDate].PAItem.PA);
            Assert.Equal("ACME", lines[ok].PAItem.ProviderName);
            Assert.Null(lines[ok].PAInternalError);
            Assert.Equal($"PA CONFLICT: PB{m4}, PC{m4}", lines[conflict].PAInternalError);

            // PAProviderFacade caches: after the row's Medicaid changes in the database, GetList
            // still returns the cached PA until Reset clears it.
            Assert.Single(PAProviderFacade.Find(m));
            Assert.Single(PAProviderFacade.GetList(conn_, "", m2));
            Mapper.Execute(conn_, null, "UPDATE kdcbilling.pa_provider SET Medicaid = 'GONE' WHERE Medicaid = @m2", new { m2 });
            Assert.Single(PAProviderFacade.GetList(conn_, "", m2));
            PAProviderFacade.Reset();
            Assert.Empty(PAProviderFacade.GetList(conn_, "", m2));
            // CreateHtmlTable splits on both \r\n and \n, makes the first row header cells, drops
            // the empty row left by the trailing newline, and HTML-escapes < and >.
            Assert.Equal("<table border=\"1\"><tr><th>Code</th><th>Units</th></tr><tr><td>T1019</td><td>&lt;40&gt;</td></tr></table>",
                PAProviderFacade.CreateHtmlTable("Code\tUnits\r\nT1019\t<40>\n"));
        }

        [Fact]
        public void RateAndStatus()
        {
            DateTime d = new DateTime(2031, 5, 10);
            // R100/GT costs 5.00 from January and 6.00 from June 2031. The row with 2 in its
            // second column is never the one chosen for these ProgramType 1 lines.
            Mapper.Execute(conn_, null, "INSERT IGNORE INTO kdcbilling.pay_rate VALUES ('R100', 1, 'GT', 5.00, '2031-01-01'), ('R100', 1, 'GT', 6.00, '2031-06-01'), ('R100', 2, '', 8.00, '2031-01-01')");
            string m = NewId(), bad = NewId();
            // The PA runs from d through d + 40, so the line on d + 41 is the NoPA case.
            AddPA(m, "PR" + m, d, d.AddDays(40), "L:R100:GT:1:41", "L:T1019:U1:1:41", "D:P1:R100:1:41", "D:P1:T1019:1:41");
            AddEligibility(m, true);
            AddEligibility(bad, false);
            // Each line varies one thing from a billable baseline, and `expected` lists their
            // statuses in the same order. Paid 20 on a line billing 20 reads as Paid, while paid 5
            // stays Billable.
            var ids = new[]
            {
                AddLine(m, d, cpt: "R100"), AddLine(m, d.AddDays(31), cpt: "R100"), AddLine(m, d, cpt: "R100", rate: 7.5f, mod: "X"),
                AddLine(m, d, active: false), AddLine(m, d, paid: 20), AddLine(m, d, cpt: "NONE"), AddLine(bad, d), AddLine(m, d.AddDays(41)),
                AddLine(m, d, icd: ""), AddLine(m, d, status: "DENIED", eob: "E1"), AddLine(m, d, label: "CLAIM1"), AddLine(m, d, paid: 5)
            };
            var lines = Load(d, d.AddDays(41), m, bad).ToDictionary(l => l.Id);
            Func<int, object[]> rate = id => new object[] { lines[id].CalculatedRate.AmountPerUnit, lines[id].CalculatedRate.Modifier, lines[id].ToBill };
            Assert.Equal(new object[] { 5f, "GT", 20f }, rate(ids[0]));
            // Dated 10 June, after the 1 June rate change: 4 units × 6.00 = 24.
            Assert.Equal(new object[] { 6f, "GT", 24f }, rate(ids[1]));
            // An own rate and modifier override the table: 4 × 7.5 = 30 with modifier X.
            Assert.Equal(new object[] { 7.5f, "X", 30f }, rate(ids[2]));

            var expected = new[] { ServiceLineStatus.Types.Billable, ServiceLineStatus.Types.Billable, ServiceLineStatus.Types.Billable,
                ServiceLineStatus.Types.Inactive, ServiceLineStatus.Types.Paid, ServiceLineStatus.Types.NoRate, ServiceLineStatus.Types.NotEligible,
                ServiceLineStatus.Types.NoPA, ServiceLineStatus.Types.NoICD, ServiceLineStatus.Types.Denied, ServiceLineStatus.Types.Claimed, ServiceLineStatus.Types.Billable };
            Assert.Equal(expected, ids.Select(i => lines[i].Status.Type).ToArray());
            Assert.Equal("Claimed CLAIM1", lines[ids[10]].Status.Message);

            // Clearing the own rate computes it again.
            var own = lines[ids[2]];
            // Rate and Mod are cleared in the database as well, so a reload shows the line with no
            // own rate.
            own.Rate = null;
            own.Mod = null;
            SQLCommandFactory.Current.Update(own, x => x.Rate, x => x.Mod).CreateCommand(conn_, null).ExecuteNonQuery();
            // CalculateRate and CalculateLineStatus are recomputed by hand, because the in-memory
            // line is not reloaded. The line falls back to the 10 May table rate, 5.00 GT.
            own.CalculatedRate = F.CalculateRate(own);
            own.Status = F.CalculateLineStatus(own);
            Assert.Equal(new object[] { 5f, "GT", ServiceLineStatus.Types.Billable }, new object[] { own.CalculatedRate.AmountPerUnit, own.CalculatedRate.Modifier, own.Status.Type });
            Assert.Null(Load(d, d, m).Single(l => l.Id == own.Id).Rate);
        }

        [Fact]
        public void RemittanceSummary_Billable_WithAndWithoutDelay_Adjustable()
        {
            DateTime today = DateTime.Today, old = today.AddDays(-10);
            var m = NewId();
            // The PA runs from ten days ago through today, covering every line below.
            AddPA(m, "PD" + m, old, today, "L:T1019:U1:1:11", "D:P1:T1019:1:11");
            int recent = AddLine(m, today), older = AddLine(m, old), paidSame = AddLine(m, old.AddDays(1), cpt: "T1019"), paidLess = AddLine(m, old.AddDays(2));
            // An RA header dated today with zero totals. Its Id links the ra_line rows inserted
            // next.
            var ra = Convert.ToInt32(Mapper.Scalar(conn_, null, "INSERT INTO kdcbilling.ra (RADate, Paid, PaidCount, Charged, ChargedCount) VALUES (@today, 0, 0, 0, 0); SELECT LAST_INSERT_ID()", new { today }));
            // Each RA line is fixed to provider P1, charged 20, T1019 and 4 units. Only date, ICN,
            // status, paid amount and EOB vary.
            Action<DateTime, long, string, decimal, string> raLine = (date, icn, status, paid, eob) => Mapper.Execute(conn_, null,
                "INSERT INTO kdcbilling.ra_line (RemittanceId, Status, Medicaid, ICN, Provider, Charged, Paid, ProcedureCode, Units, ServiceDate, EOB) VALUES (@ra, @status, @m, @icn, 'P1', 20, @paid, 'T1019', 4, @date, @eob)",
                new { ra, status, m, icn, paid, date, eob });
            raLine(old.AddDays(1), 100, "PAID", 20, null);
            raLine(old.AddDays(2), 200, "PAID", 15, null);
            // paidLess gets two RA lines on its date, a PAID one for 15 and a later DENIED one
            // with E12. The test expects Paid 15 but status DENIED, EOB E12 and ClaimsInfo "2 x,
            // ICN 201 DENIED", which counts both lines and names the last one.
            raLine(old.AddDays(2), 201, "DENIED", 0, "E12");

            F.ImportRemittanceData(old, today, conn_, 1);
            var lines = Load(old, today, m).ToDictionary(l => l.Id);
            Assert.Equal(new object[] { 15f, "DENIED", "E12", "2 x, ICN 201 DENIED" },
                new object[] { lines[paidLess].Paid, lines[paidLess].TellusStatus, lines[paidLess].LastEOBText, lines[paidLess].ClaimsInfo });
            Assert.Equal(2, lines[paidLess].RALines.Count);
            Assert.Equal(2, lines[paidLess].RecentRALines.Count());
            Assert.NotNull(ServiceLineFacade.GetFirstRAUpdate(conn_, old, today));

            // The flag decides whether a line dated today can bill: true allows it and false does
            // not, while a ten-day-old line bills with false.
            Assert.True(F.IsBillable(lines[recent], true));
            Assert.False(F.IsBillable(lines[recent], false));
            Assert.True(F.IsBillable(lines[older], false));
            Assert.False(F.IsBillable(lines[paidSame], true));

            // An unpaid line is not adjustable. Lines with a payment are, whether paid in full or
            // in part.
            Assert.False(F.IsAdjustable(lines[older]));
            Assert.True(F.IsAdjustable(lines[paidSame]));
            Assert.True(F.IsAdjustable(lines[paidLess]));
        }

        /// <summary>
        /// Builds a line in memory for the database-free tests. Name is "N" plus the Medicaid id,
        /// and the modifier is "M" plus the rate, so rate 10 gives M10. The Group test relies on
        /// each rate giving a distinct modifier.
        /// </summary>
        private static SL Mem(int id, string db, string medicaid, DateTime date, float rate, int units = 1, string label = null, string cpt = "T1019",
            string paError = "", ServiceLineStatus.Types status = ServiceLineStatus.Types.Billable, string tellus = null, float paid = 0)
        {
            return new SL
            {
                Id = id, DB = db, Medicaid = medicaid, FullName = "N" + medicaid, ServiceDate = date, Units = units, Label = label, CPT = cpt, PAError = paError,
                TellusStatus = tellus, Paid = paid, CalculatedRate = new PayRate { AmountPerUnit = rate, Modifier = "M" + rate }, Status = new ServiceLineStatus(status, "")
            };
        }

        [Fact]
        public void SplitLines_CutsLargeLines()
        {
            // 50 units at rate 2 with 50 paid. The split gives chunks of 24, 24 and 2 units (48,
            // 48 and 4 to bill), and the paid amount is shared out over them as 24, 24 and 2.
            var big = Mem(1, "KDC", "A", DateTime.Today, 2, units: 50, paid: 50);
            var small = Mem(2, "KDC", "A", DateTime.Today, 2, units: 24);
            var split = ServiceLineFacade.SplitLines(new List<SL> { big, small }).ToList();
            Assert.Equal(new[] { 24, 24, 2, 24 }, split.Select(l => l.Units));
            Assert.Equal(new[] { 48f, 48f, 4f, 48f }, split.Select(l => l.ToBill));
            Assert.Equal(new[] { 24f, 24f, 2f, 0f }, split.Select(l => l.Paid));
            Assert.True(split.Take(3).All(l => l.Id == 1));
            // A line already within 24 units is passed through as the same instance.
            Assert.Same(small, split[3]);
            // The big line itself keeps its 50 units, so the chunks are new objects rather than
            // edits of the input.
            Assert.Equal(50, big.Units);
            Assert.Empty(ServiceLineFacade.SplitLines(new List<SL>()));
        }

        [Fact]
        public void Group_EachFlag_WeeklyMonthly_Average()
        {
            // 3 August 2031 is a Sunday. The lines fall on that Sunday, the following Saturday,
            // the next Sunday and 2 September.
            var sun = new DateTime(2031, 8, 3);
            var lines = new List<SL>
            {
                Mem(1, "KDC", "A", sun, 10, label: "L1", tellus: "DENIED"), Mem(2, "KDC", "A", sun.AddDays(6), 20, cpt: "S5125", paError: "NO PROC CODE"),
                Mem(3, "KDC", "B", sun.AddDays(7), 30, status: ServiceLineStatus.Types.Paid, paid: 30), Mem(4, "PSS", "A", sun.AddDays(30), 40)
            };
            Func<ServiceLineGroupFilter, List<ServiceLineGroup>> group = f => F.Group(lines, f, 5).ToList();
            // Each group becomes its comma-joined ids, and groups are sorted ordinally, so the
            // result does not depend on group order.
            Func<List<ServiceLineGroup>, string> members = gs => string.Join(";", gs.Select(g => string.Join(",", g.Lines.Select(l => l.Id))).OrderBy(x => x, StringComparer.Ordinal));

            var none = group(new ServiceLineGroupFilter()).Single();
            // One unit each, so bill totals equal the rates: 10 + 20 + 30 + 40 = 100, paid 30, own
            // 100 − 30 = 70. A single group's average equals its total, so the difference is 0.
            Assert.Equal(new object[] { 4, 100f, 30f, 70f, 100f, 0f }, new object[] { none.TotalCount, none.TotalToBill, none.TotalPaid, none.TotalOwn, none.AverageToBill, none.DifferenceToBill });
            Assert.Equal("1,2,3;4", members(group(new ServiceLineGroupFilter { Provider = true })));
            Assert.Equal("KDC", group(new ServiceLineGroupFilter { Provider = true })[0].Provider);
            var byMedicaid = group(new ServiceLineGroupFilter { Medicaid = true });
            Assert.Equal("1,2,4;3", members(byMedicaid));
            Assert.Equal("NA", byMedicaid[0].Name);
            Assert.Equal("1;2,3,4", members(group(new ServiceLineGroupFilter { Error = true })));
            Assert.Equal("1,3,4;2", members(group(new ServiceLineGroupFilter { CPT = true })));
            Assert.Equal("1,3,4;2", members(group(new ServiceLineGroupFilter { PAError = true })));
            Assert.Equal(4, group(new ServiceLineGroupFilter { Modifier = true }).Count);
            Assert.Equal(new[] { 10f, 20f, 30f, 40f }, group(new ServiceLineGroupFilter { Rate = true }).Select(g => g.Rate));
            Assert.Equal(new[] { "Billable", "Paid" }, group(new ServiceLineGroupFilter { Status = true }).Select(g => g.Status));
            Assert.Equal("1;2,3,4", members(group(new ServiceLineGroupFilter { Label = true })));

            var weeks = group(new ServiceLineGroupFilter { Weekly = true });
            Assert.Equal("1,2;3;4", members(weeks));
            // The first week starts on the Sunday and ends six days later. A group's StartDate is
            // expected to be the date of its first line, as sun + 30 shows for the third week.
            Assert.Equal(new[] { sun, sun.AddDays(7), sun.AddDays(30) }, weeks.Select(g => g.StartDate));
            Assert.Equal(sun.AddDays(6), weeks[0].EndDate);
            // Three weeks, 5% trims one at each end: the average is the middle week's 30.
            Assert.Equal(new[] { 30f, 30f, 30f }, weeks.Select(g => g.AverageToBill));
            // Weekly totals are 30, 30 and 40, and each difference is the total minus the shared
            // average of 30.
            Assert.Equal(new[] { 0f, 0f, 10f }, weeks.Select(g => g.DifferenceToBill));
            Assert.Equal("1,2,3;4", members(group(new ServiceLineGroupFilter { Monthly = true })));
        }

        [Fact]
        public void CalculateAverage_TrimsBothEnds()
        {
            Func<float[], int, float> avg = (totals, p) => ServiceLineFacade.CalculateAverage(totals.Select(t => new ServiceLineGroup { TotalToBill = t }).ToList(), p);
            // Sorted, the values are 10, 20, 30, 40, 1000. Dropping one from each end leaves 20,
            // 30, 40, whose mean is 30. At 5%, one value per end is still dropped.
            Assert.Equal(30f, avg(new[] { 1000f, 10, 20, 30, 40 }, 20));
            Assert.Equal(30f, avg(new[] { 1000f, 10, 20, 30, 40 }, 5));
            // Sorted, the values are 10 … 70, 1000. Dropping one per end leaves
            // 20+30+35+40+45+50+60+70 = 350 over 8 values, which is 43.75.
            Assert.Equal(43.75f, avg(new[] { 1000f, 10, 20, 30, 40, 45, 35, 50, 60, 70 }, 10));
            // With only two values nothing is dropped, even at 50%, so the result is the plain
            // mean of 10 and 20. An empty list gives 0.
            Assert.Equal(15f, avg(new[] { 10f, 20 }, 50));
            Assert.Equal(0f, avg(new float[0], 5));
        }

        [Fact]
        public void ICD10_TextAndFirstCode_AfterApprovalAndReset()
        {
            var d = new DateTime(2031, 9, 1);
            var m = NewId();
            AddLine(m, d, icd: "F840, F411");
            var line = Load(d, d, m).Single();
            // ICDText puts each code on its own line, keeping the commas. FirstICD and
            // ICDForBilling use every code while none has a status.
            Assert.Equal(new object[] { "F840,\nF411", "F840", "F840,F411" }, new object[] { line.ICDText, line.FirstICD, string.Join(",", line.ICDForBilling()) });

            // Each pair carries a second entry with a null ICD, which the test expects Add to
            // accept.
            Func<string, List<KeyValuePair<string, string>>> pair = icd => new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(icd, m), new KeyValuePair<string, string>(null, m) };
            ICD10ApproveStatusFacade.Instance.Add(conn_, pair("F840"), false);
            ICD10ApproveStatusFacade.Instance.Add(conn_, pair("F411"), true);
            line.ICDText = F.CalculateICDText(line, conn_);
            line.FirstICD = F.CalculateFirstICD(line, conn_);
            // Once F840 is rejected and F411 approved, the text labels each code, FirstICD moves
            // to F411, and billing uses only F411.
            Assert.Equal(new object[] { "F840 rejected,\nF411 approved", "F411", "F411", true, false },
                new object[] { line.ICDText, line.FirstICD, string.Join(",", line.ICDForBilling()), ICD10ApproveStatusFacade.Instance.IsApproved(conn_, "F411", m), ICD10ApproveStatusFacade.Instance.IsApproved(conn_, "F840", m) });

            ClientBillingInfoFacade.Reset();
            // Resetting ClientBillingInfoFacade and reloading still gives F411, so the approval
            // state is read back from the database.
            Assert.Equal("F411", Load(d, d, m).Single().FirstICD);

            // Reset deletes the member's approval rows, and the calculations return to the
            // unmarked text with F840 first.
            ICD10ApproveStatusFacade.Instance.Reset(conn_, new List<string> { m });
            Assert.Equal(new object[] { "F840,\nF411", "F840", false },
                new object[] { F.CalculateICDText(line, conn_), F.CalculateFirstICD(line, conn_), ICD10ApproveStatusFacade.Instance.IsApproved(conn_, "F411", m) });
            Assert.Equal(0L, Convert.ToInt64(Mapper.Scalar(conn_, null, "SELECT COUNT(*) FROM kdcbilling.icd10_approve_status WHERE Medicaid = @m", new { m })));

            // Get accepts a lower-case code and returns an entry whose Url contains the upper-case
            // code. A code of digits only returns null.
            Assert.Contains("F84.0", ICD10Facade.Get("f84.0").Url);
            Assert.Null(ICD10Facade.Get("1234"));
        }
    }
}
