/*
 * Runs integration tests for storing and reading remittance data in the shared test database. They
 * cover an advice header saved before its lines, an X12 remittance whose details go in bulk
 * batches, RAClaim and clipboard-report rows that are inserted or updated by ICN, and the cache
 * and import of RA error descriptions. The Lines helper inserts service lines with distinct
 * ItemIds and writes each generated Id back to the object, so tests can look up RA lines by
 * service line id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CMN;
using DBMapper;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using Xunit;

public class RemittanceTests
{
    public RemittanceTests()
    {
        // Runs before each test, as xUnit creates one instance per test.
        TestDb.Load();
    }

    private static object Scalar(string sql, object args = null) => Mapper.Scalar(Adapt.Open, null, sql, args);

    [Fact]
    public void PdfAdviceHeaderThenLinesAreReadBackByServiceLine()
    {
        var db = Adapt.Open;
        // The header must be saved first, because its generated Id is set on each line.
        var tr = DB.BeginTransaction(db);
        var r = new RemittanceAdvice { RADate = new DateTime(2001, 2, 3), Paid = 50, PaidCount = 1, Charged = 80, ChargedCount = 2 };
        RemittanceAdviceFacade.Instance.Save(db, tr, r);
        Assert.True(r.Id > 0);
        var day = new DateTime(2001, 1, 10);
        // The third line's provider is OTHER, so lookups by provider PDFP must skip it.
        var lines = new List<RALine>
        {
            new RALine { RemittanceId = r.Id, Status = "PAID", Medicaid = "PDF000000001", Provider = "PDFP", ICN = 9000000000000000001, Paid = 50, ServiceDate = day, ProcedureCode = "T1019", EOB = "E1, E2" },
            new RALine { RemittanceId = r.Id, Status = "DENIED", Medicaid = "PDF000000001", Provider = "PDFP", ICN = 9000000000000000002, ServiceDate = day, ProcedureCode = "T1019" },
            new RALine { RemittanceId = r.Id, Status = "PAID", Medicaid = "PDF000000001", Provider = "OTHER", ICN = 3, ServiceDate = day }
        };
        SaverWC.FastSaveWithoutId(lines, db, tr);
        tr.Commit();

        // Filtering on date, member and provider returns the two PDFP lines.
        var stored = RALineFacade.Instance.GetList(Adapt.Open, day, "PDF000000001", "PDFP");
        Assert.Equal(new ulong[] { 9000000000000000001, 9000000000000000002 }, stored.Select(l => l.ICN).OrderBy(i => i));
        Assert.All(stored, l => Assert.Equal(r.Id, l.RemittanceId));
        var paid = stored.Single(l => l.IsPaid);
        // The EOB "E1, E2" is split on the comma, and the space after it is dropped.
        Assert.Equal(new[] { "E1", "E2" }, paid.Errors);

        var sl = new ServiceLine { Medicaid = "PDF000000001", Provider = "PDFP", ServiceDate = day, DB = "PSS" };
        Lines.Insert(sl);
        // Lines.Insert set sl.Id, and matching by that service line finds the same two RA lines.
        var byLines = RALineFacade.Instance.GetByLines(Adapt.Open, new List<int> { sl.Id }).ToList();
        Assert.Equal(2, byLines.Count);
        // A stored line that also came in as recent is listed once.
        var recent = new[] { new RALine { Id = paid.Id, ICN = paid.ICN, Medicaid = paid.Medicaid, Provider = paid.Provider, ServiceDate = day, ProcedureCode = "T1019" } };
        // The copy lacks Status, RemittanceId, Paid and EOB, yet Union treats it as equal to the
        // stored line, so those fields play no part in its equality.
        Assert.Equal(2, byLines.Union(recent).Count());
    }

    [Fact]
    public void X12RemittanceHeaderSetsIdAndDetailsGoInBatchesOfOneTransaction()
    {
        var db = Adapt.Open;
        var tr = DB.BeginTransaction(db);
        var rem = new Claiming.Remittance { X12 = true, UID = "x12-batch.835", Date = new DateTime(2002, 3, 4), Paid = 10 };
        var mes = "";
        // DBSave returns true on success and sets the generated Id.
        Assert.True(rem.DBSave(db, tr, ref mes));
        Assert.True(rem.Id > 0);
        // There are 150 details and the first has a null ServiceDate, so the bulk insert must
        // write a null date.
        var recs = Enumerable.Range(0, 150).Select(i => (CMN.Record)new Claiming.RemittanceDetail { RemittanceId = (int)rem.Id, Medicaid = "X12" + i, ServiceDate = i == 0 ? (DateTime?)null : new DateTime(2002, 1, 1) }).ToList();
        // The batches hold 100 and 50 records. Both run in one transaction, so all 150 exist only
        // after the commit.
        foreach (var batch in new[] { recs.Take(100), recs.Skip(100) })
            DB.Command(SqlFormat.InsertBulkQuery(Claiming.RemittanceDetail.DBTable, batch), db, tr).ExecuteNonQuery();
        tr.Commit();
        Assert.Equal(150L, Convert.ToInt64(Scalar("select count(*) from billing.remittance_detail where RemittanceId = @id", new { id = rem.Id })));

        // A failing save reports its message instead of throwing.
        var bad = new Claiming.Remittance { UID = new string('u', 300) };
        // A 300-character UID is expected to make this save fail and fill the message.
        Assert.False(bad.DBSave(Adapt.Open, null, ref mes));
        Assert.NotEqual("", mes);
    }

    [Fact]
    public void RAClaimInsertsOrUpdatesTheRowWithTheSameIcn()
    {
        // DBTable is static, so this setting holds for every later RAClaim use.
        RAClaim.DBTable = "billing.icn_claims_ra";
        var db = Adapt.Open;
        var msg = "";
        var c = new RAClaim { ICN = "ICN-RA-1", MemberID = "M1", RaDate = new DTime(new DateTime(2003, 1, 2)), StartDate = new DTime(new DateTime(2003, 1, 1)), Amount = 5, Status = "Paid" };
        Assert.True(c.DBInsertUpdate(db, null, ref msg));
        c.Amount = 7;
        c.Status = "Adjusted";
        // Same ICN a second time: the row is updated, so the count stays 1. Status and Amount
        // change, and RaDate stays 2003-01-02.
        Assert.True(c.DBInsertUpdate(db, null, ref msg));
        Assert.Equal(1L, Convert.ToInt64(Scalar("select count(*) from billing.icn_claims_ra where ICN = 'ICN-RA-1'")));
        Assert.Equal("Adjusted", Scalar("select Status from billing.icn_claims_ra where ICN = 'ICN-RA-1'"));
        Assert.Equal(7m, Scalar("select Amount from billing.icn_claims_ra where ICN = 'ICN-RA-1'"));
        Assert.Equal(new DateTime(2003, 1, 2), Scalar("select RaDate from billing.icn_claims_ra where ICN = 'ICN-RA-1'"));

        RAClaim.DBTable = "billing.no_such_table";
        // With a missing table the call returns false, and the message names the table.
        Assert.False(c.DBInsertUpdate(db, null, ref msg));
        Assert.Contains("no_such_table", msg);
    }

    [Fact]
    public void ClipboardBlocksAreParsedAndWrittenOnTheIcn()
    {
        // A static table setting, so it stays pointed here after the test.
        ReportClaim.DBTable = "billing.remittance_advice";
        // Tab-separated claims, with blank lines splitting blocks: two claims, then one.
        var text = "CB1\tM10\tP1\t01/15/2004\t120.00\t95.50\tPAID\r\nCB2\tM11\tP1\t01/16/2004\t1,000.00\t0\tDENIED\r\n\r\n\r\nCB3\tM12\tP2\t02/01/2004\t10\t10\tPAID\r\n";
        var blocks = Claiming.ReportClaimBlock.Parse(text);
        Assert.Equal(new[] { 2, 1 }, blocks.Select(b => b.Claims.Count));
        var msg = "";
        Assert.All(blocks, b => Assert.True(b.DBInsertUpdate(Adapt.Open, null, ref msg)));
        // "1,000.00" is read with its thousands separator as 1000.
        Assert.Equal(1000m, Scalar("select Billed from billing.remittance_advice where ICN = 'CB2'"));
        // Dates are read as month/day/year.
        Assert.Equal(new DateTime(2004, 1, 15), Scalar("select ServiceDate from billing.remittance_advice where ICN = 'CB1'"));

        // Importing CB1 again changes its status in place and adds no row.
        Claiming.ReportClaimBlock.Parse("CB1\tM10\tP1\t01/15/2004\t120\t120\tADJUSTED").Single().DBInsertUpdate(Adapt.Open, null, ref msg);
        Assert.Equal("ADJUSTED", Scalar("select Status from billing.remittance_advice where ICN = 'CB1'"));
        Assert.Equal(1L, Convert.ToInt64(Scalar("select count(*) from billing.remittance_advice where ICN = 'CB1'")));
    }

    [Fact]
    public void ErrorDescriptionsAreCachedUntilResetAndRecentCodesAreAddedOnce()
    {
        Mapper.Execute(Adapt.Open, null, "insert into kdcbilling.ra_error (Code, Description) values ('EC1', 'first')");
        Assert.Equal("first", RAErrorFacade.Instance.GetDescription(Adapt.Open, "EC1"));
        Mapper.Execute(Adapt.Open, null, "update kdcbilling.ra_error set Description = 'second' where Code = 'EC1'");
        // The edit made after the first read is not seen, because the description is cached.
        Assert.Equal("first", RAErrorFacade.Instance.GetDescription(Adapt.Open, "EC1"));
        // Reset drops the cache, so the next read gets the new text.
        RAErrorFacade.Instance.Reset();
        Assert.Equal("second", RAErrorFacade.Instance.GetDescription(Adapt.Open, "EC1"));
        Assert.Null(RAErrorFacade.Instance.GetDescription(Adapt.Open, "EC-UNKNOWN"));

        // Recent: remittance of yesterday; old: ten days back.
        var recent = new RemittanceAdvice { RADate = DateTime.Today.AddDays(-1) };
        var old = new RemittanceAdvice { RADate = DateTime.Today.AddDays(-10) };
        RemittanceAdviceFacade.Instance.Save(Adapt.Open, null, recent);
        RemittanceAdviceFacade.Instance.Save(Adapt.Open, null, old);
        // Only the recent advice's codes are imported. EC2 appears twice but is added once, EC4
        // from the old advice is not added, and EC1 keeps its existing description.
        SaverWC.FastSaveWithoutId(new List<RALine>
        {
            new RALine { RemittanceId = recent.Id, EOB = "EC1,EC2" },
            new RALine { RemittanceId = recent.Id, EOB = "EC2,EC3" },
            new RALine { RemittanceId = old.Id, EOB = "EC4" }
        }, Adapt.Open, null);
        RAErrorFacade.Instance.ImportRecentErrors(Adapt.Open);
        var codes = RAErrorFacade.Instance.List(Adapt.Open, null).Where(e => e.Code.StartsWith("EC")).ToDictionary(e => e.Code, e => e.Description);
        Assert.Equal(new[] { "EC1", "EC2", "EC3" }, codes.Keys.OrderBy(k => k));
        Assert.Equal("second", codes["EC1"]);
    }
}

/// <summary>
/// Inserts service lines directly with SQL, filling only the columns the tests use.
/// </summary>
internal static class Lines
{
    /// <summary>
    /// Static, so ItemIds keep rising across every test in the run. The first insert uses 5000001.
    /// </summary>
    private static int item_ = 5000000;

    /// <summary>Inserts service lines, each with its own ItemId (a unique key of the table).</summary>
    public static void Insert(params ServiceLine[] lines)
    {
        foreach (var l in lines)
        {
            var conn = Adapt.Open;
            // ProgramType and IsActive are fixed to 0 for every inserted line.
            Mapper.Execute(conn, null, "insert into kdcbilling.service_line (ItemId, DB, Medicaid, Provider, ServiceDate, Units, ProgramType, IsActive, Paid) " +
                "values (@item, @DB, @Medicaid, @Provider, @ServiceDate, @Units, 0, 0, @Paid)", new { item = ++item_, l.DB, l.Medicaid, l.Provider, l.ServiceDate, l.Units, l.Paid });
            // last_insert_id is read on the same connection object as the insert, because MySQL
            // keeps that value per connection.
            l.Id = Convert.ToInt32(Mapper.Scalar(conn, null, "select last_insert_id()"));
        }
    }
}
