/*
 * Runs integration tests against the shared test database on eligibility import and billing
 * statistics. It covers inserting or updating eligibility rows and refreshing clients from the
 * latest one, building eligibility request pairs, setting Paid on service lines from recent
 * remittance lines, payment listings and the last-week total, and monthly unit sums. Each test
 * writes rows with its own member ids, provider or department prefix, or measures a difference
 * from a baseline, so rows left by other tests do not change its assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CMN;
using DBMapper;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using Xunit;

public class EligibilityAndStatisticsTests
{
    public EligibilityAndStatisticsTests()
    {
        // xUnit builds a new instance for every test, so this runs before each one.
        TestDb.Load();
    }

    /// <summary>
    /// Runs a query with no transaction and returns its single value.
    /// </summary>
    private static object Scalar(string sql, object args = null) => Mapper.Scalar(Adapt.Open, null, sql, args);

    // The client refresh of the 271 import, as BillingManagerForm.Imports.cs runs it.
    private const string ClientUpdate = "update telbelia_global.client c left outer join kdcbilling.vlasteligibility le ON le.medicaid = c.medicaid left outer join kdcbilling.eligibility e on e.member = le.medicaid and e.date = le.lastdate set c.eligible = e.eligible, c.eligibilitydate = e.date";

    [Fact]
    public void EligibilityRowsAreInsertedOrUpdatedAndClientsTakeTheLatest()
    {
        // Both clients start with known values. The second gets no eligibility rows, so the
        // refresh must null it.
        Mapper.Execute(Adapt.Open, null, "insert into telbelia_global.client (medicaid, eligible, eligibilitydate) values ('EL0000000001', 0, '2000-01-01'), ('EL0000000002', 1, '2000-01-01')");
        var db = Adapt.Open;
        var t = db.BeginTransaction();
        // Two dates for one member give two rows; the count check below confirms it.
        SaverWC.FastInsertOnDuplicateUpdate(new List<Eligibility>
        {
            new Eligibility { Member = "EL0000000001", Date = new DateTime(2005, 1, 1), IsEligibile = true, LastName = "OLD" },
            new Eligibility { Member = "EL0000000001", Date = new DateTime(2005, 3, 1), IsEligibile = true, LastName = "DOE", DOB = new DateTime(1980, 5, 6) }
        }, db, t);
        // The same member and date again updates the row.
        SaverWC.FastInsertOnDuplicateUpdate(new List<Eligibility>
        {
            new Eligibility { Member = "EL0000000001", Date = new DateTime(2005, 3, 1), IsEligibile = false, LastName = "DOE", DOB = new DateTime(1980, 5, 6) }
        }, db, t);
        // Runs inside the same transaction as the inserts, so the refresh sees them before commit.
        // The latest row is 2005-03-01 with eligibility false, so the client gets eligible 0 and
        // that date.
        Mapper.Execute(db, t, ClientUpdate);
        t.Commit();

        // The second call reused member and date 2005-03-01, so it updated that row and did not
        // add a third.
        Assert.Equal(2L, Convert.ToInt64(Scalar("select count(*) from kdcbilling.eligibility where member = 'EL0000000001'")));
        var e = Mapper.Select<Eligibility>(Adapt.Open, null, "select * from kdcbilling.eligibility where member = 'EL0000000001' and date = '2005-03-01'").Single();
        Assert.False(e.IsEligibile);
        // The DOB given in the update is kept.
        Assert.Equal(new DateTime(1980, 5, 6), e.DOB);
        Assert.Equal(0, Convert.ToInt32(Scalar("select eligible from telbelia_global.client where medicaid = 'EL0000000001'")));
        Assert.Equal(new DateTime(2005, 3, 1), Scalar("select eligibilitydate from telbelia_global.client where medicaid = 'EL0000000001'"));
        // No eligibility rows: the outer joins set the client to null.
        Assert.Null(Scalar("select eligible from telbelia_global.client where medicaid = 'EL0000000002'"));
    }

    [Fact]
    public void EligibilityRequestTakesEach12CharacterIdAndServiceDateOnce()
    {
        // The first two lines are duplicates, the third has a new date, and "SHORT" is not 12
        // characters long.
        var d1 = new DateTime(2006, 1, 1);
        var lines = new List<ServiceLine>
        {
            new ServiceLine { Medicaid = "ER0000000001", ServiceDate = d1 },
            new ServiceLine { Medicaid = "ER0000000001", ServiceDate = d1 },
            new ServiceLine { Medicaid = "ER0000000001", ServiceDate = d1.AddDays(1) },
            new ServiceLine { Medicaid = "SHORT", ServiceDate = d1 }
        };
        var pairs = EligibilityFacade.Instance.GetDataForEligibilityRequest(lines);
        // The duplicate collapses, the short id is dropped, and the two dates come back in input
        // order.
        Assert.Equal(new[] { d1, d1.AddDays(1) }, pairs.Select(p => p.Value));
        Assert.All(pairs, p => Assert.Equal("ER0000000001", p.Key));
    }

    [Fact]
    public void RecentRaLinesUpdatePaidOfTheServiceLinesOfThePeriod()
    {
        // hit lies in the period and has recent RA lines. outside is two months later, beyond the
        // 30-day window. noRecent has only an RA line from the old advice.
        var day = new DateTime(2007, 5, 1);
        var hit = new ServiceLine { Medicaid = "UP0000000001", Provider = "UPP", ServiceDate = day, Paid = 1, DB = "PSS" };
        var outside = new ServiceLine { Medicaid = "UP0000000001", Provider = "UPP", ServiceDate = day.AddMonths(2), Paid = 1, DB = "PSS" };
        var noRecent = new ServiceLine { Medicaid = "UP0000000002", Provider = "UPP", ServiceDate = day, Paid = 1, DB = "PSS" };
        Lines.Insert(hit, outside, noRecent);
        // One advice is dated today and one 30 days back; RA lines are tied to them by
        // RemittanceId.
        var recent = new RemittanceAdvice { RADate = DateTime.Today };
        var old = new RemittanceAdvice { RADate = DateTime.Today.AddDays(-30) };
        RemittanceAdviceFacade.Instance.Save(Adapt.Open, null, recent);
        RemittanceAdviceFacade.Instance.Save(Adapt.Open, null, old);
        // For hit, the expected Paid of 30 is the recent PAID line alone. The old 40, the recent
        // VOID -40 and the DENIED 99 do not show in the result.
        SaverWC.FastSaveWithoutId(new List<RALine>
        {
            new RALine { RemittanceId = old.Id, Status = "PAID", Paid = 40, Medicaid = "UP0000000001", Provider = "UPP", ServiceDate = day },
            new RALine { RemittanceId = recent.Id, Status = "VOID", Paid = -40, Medicaid = "UP0000000001", Provider = "UPP", ServiceDate = day },
            new RALine { RemittanceId = recent.Id, Status = "PAID", Paid = 30, Medicaid = "UP0000000001", Provider = "UPP", ServiceDate = day },
            new RALine { RemittanceId = recent.Id, Status = "DENIED", Paid = 99, Medicaid = "UP0000000001", Provider = "UPP", ServiceDate = day },
            new RALine { RemittanceId = recent.Id, Status = "PAID", Paid = 30, Medicaid = "UP0000000001", Provider = "UPP", ServiceDate = day.AddMonths(2) },
            new RALine { RemittanceId = old.Id, Status = "PAID", Paid = 20, Medicaid = "UP0000000002", Provider = "UPP", ServiceDate = day }
        }, Adapt.Open, null);

        // The window runs from day to day plus 30, so outside keeps Paid 1. noRecent keeps 1
        // because its only line is old.
        RARecentLineFacade.Instance.UpdateServiceLines(Adapt.Open, day, day.AddDays(30));

        var paid = Mapper.Select<ServiceLine>(Adapt.Open, null, "select * from kdcbilling.service_line where Provider = 'UPP'").ToDictionary(s => s.Id, s => s.Paid);
        Assert.Equal(30f, paid[hit.Id]);
        Assert.Equal(1f, paid[outside.Id]);
        Assert.Equal(1f, paid[noRecent.Id]);
    }

    [Fact]
    public void PaymentsListEachRemittanceInRangeAndTotalTheLastWeek()
    {
        // The baseline is taken first because the total also counts rows other tests wrote.
        var before = WeeklyPaymentFacade.GetRecentPaymentsAmount(Adapt.Open);
        RemittanceAdviceFacade.Instance.Save(Adapt.Open, null, new RemittanceAdvice { RADate = new DateTime(2008, 6, 2), Paid = 10.5f });
        RemittanceAdviceFacade.Instance.Save(Adapt.Open, null, new RemittanceAdvice { RADate = new DateTime(2008, 7, 2), Paid = 99 });
        RemittanceAdviceFacade.Instance.Save(Adapt.Open, null, new RemittanceAdvice { RADate = DateTime.Today.AddDays(-2), Paid = 100 });
        var msg = "";
        new Claiming.Remittance { Date = new DateTime(2008, 6, 9), Paid = 20.25m }.DBSave(Adapt.Open, null, ref msg);
        new Claiming.Remittance { Date = DateTime.Today.AddDays(-8), Paid = 1000 }.DBSave(Adapt.Open, null, ref msg);
        new Claiming.Remittance { Date = DateTime.Today, Paid = 7 }.DBSave(Adapt.Open, null, ref msg);

        // June 2008 picks up the 10.5 advice and the 20.25 remittance. The July advice is out of
        // range, so both kinds of record feed the list.
        var p = WeeklyPaymentFacade.GetRemittancePayments(Adapt.Open, new DateTime(2008, 6, 1), new DateTime(2008, 6, 30));
        Assert.Equal(new[] { 10.5f, 20.25f }, p.OrderBy(x => x.RADate).Select(x => x.Paid));
        Assert.Equal(new DateTime(2008, 6, 9), p.Max(x => x.RADate));
        // 107 is 100 from two days ago plus 7 from today. The 1000 from eight days back falls
        // outside the week. The last argument is the decimal precision.
        Assert.Equal(107f, WeeklyPaymentFacade.GetRecentPaymentsAmount(Adapt.Open) - before, 2);
    }

    [Fact]
    public void UnitsAreSummedPerDepartmentAndMonthInTheRange()
    {
        // In range, UNIT_A has January 2+3=5 and February 4, and UNIT_B has January 8. Its 16 in
        // March is after 2009-02-28.
        Lines.Insert(
            new ServiceLine { DB = "UNIT_A", Medicaid = "UNIT", ServiceDate = new DateTime(2009, 1, 5), Units = 2 },
            new ServiceLine { DB = "UNIT_A", Medicaid = "UNIT", ServiceDate = new DateTime(2009, 1, 31), Units = 3 },
            new ServiceLine { DB = "UNIT_A", Medicaid = "UNIT", ServiceDate = new DateTime(2009, 2, 1), Units = 4 },
            new ServiceLine { DB = "UNIT_B", Medicaid = "UNIT", ServiceDate = new DateTime(2009, 1, 5), Units = 8 },
            new ServiceLine { DB = "UNIT_B", Medicaid = "UNIT", ServiceDate = new DateTime(2009, 3, 1), Units = 16 });
        // Filtering on the prefix ignores departments from other tests.
        var recs = UnitsStatisticRecordFacade.GetRecords(Adapt.Open, new DateTime(2009, 1, 1), new DateTime(2009, 2, 28))
            .Where(r => r.Department.StartsWith("UNIT_")).OrderBy(r => r.Department).ThenBy(r => r.MonthId).ToList();
        // MonthId is the year times 100 plus the month, for example 2009 and 1 give 200901.
        Assert.Equal(new[] { "UNIT_A 200901 2009/1 5", "UNIT_A 200902 2009/2 4", "UNIT_B 200901 2009/1 8" },
            recs.Select(r => $"{r.Department} {r.MonthId} {r.Year}/{r.Month} {r.Units}"));
    }
}
