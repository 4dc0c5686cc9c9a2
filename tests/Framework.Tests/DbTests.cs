/*
 * Tests the data-access layer on a scratch table, kdcbilling.fw_row, which the constructor drops
 * and recreates before each test. FwRow maps to it: Total goes to column amount and Note is
 * skipped. Name is unique, which is what duplicate-key updates hit here. Tests write through
 * SqlFormat, SaverWC, SQLCommandFactory and Mapper, and read back with Rows by name prefix in Id
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CMN;
using DBMapper;
using Xunit;

namespace Framework.Tests
{
    [Table("kdcbilling.fw_row")]
    public class FwRow : CMN.Record
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Maps Total to the lower-case amount column; a null Total must be stored as NULL.
        /// </summary>
        [Column("amount")]
        public float? Total { get; set; }
        /// <summary>
        /// Reference type here: null is written as NULL and read back as null.
        /// </summary>
        public DTime Day { get; set; }
        /// <summary>
        /// Stored in the INT column Kind.
        /// </summary>
        public DayOfWeek Kind { get; set; }
        /// <summary>
        /// Not a column of fw_row, so every write must leave it out.
        /// </summary>
        [Ignore]
        public string Note { get; set; }
    }

    public class DbTests
    {
        /// <summary>
        /// Opened in the constructor and shared by all calls in one test.
        /// </summary>
        private readonly System.Data.IDbConnection conn_;

        public DbTests()
        {
            TestDb.Load();
            conn_ = Adapt.Open;
            // Dropping the table gives each test empty rows and restarts AUTO_INCREMENT.
            Mapper.Execute(conn_, null, "DROP TABLE IF EXISTS kdcbilling.fw_row; CREATE TABLE kdcbilling.fw_row (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(100) NOT NULL UNIQUE, amount FLOAT, Day DATETIME, Kind INT)");
        }

        private List<FwRow> Rows(string prefix)
        {
            // Prefix match through a parameter, so a prefix containing a quote, such as O', still
            // works.
            return Mapper.Select<FwRow>(conn_, null, "SELECT * FROM kdcbilling.fw_row WHERE Name LIKE @p ORDER BY Id", new { p = prefix + "%" });
        }

        private static List<FwRow> Make(string prefix, int n)
        {
            // Id is fixed at 9999 so saves can be shown to ignore it; Total equals the index, so
            // row 5 has Total 5.
            return Enumerable.Range(0, n).Select(i => new FwRow { Id = 9999, Name = prefix + i, Total = i, Day = new DTime(new DateTime(2024, 1, 2)), Kind = DayOfWeek.Friday }).ToList();
        }

        [Fact]
        public void SqlFormat_BatchesOf100_RoundTripEscapedValues()
        {
            // The SaveRemittance loop: 250 records give statements of 100, 100 and 50 rows.
            var recs = new List<CMN.Record>(Make("bulk", 249));
            // Quote, backslash, double quotes, CR LF, NUL, semicolon and dashes must survive
            // escaping; Total and Day are null.
            recs.Add(new FwRow { Name = "O'Brien \\ \"x\"\r\n\0;--", Total = null, Day = null });
            var queries = new List<string>();
            // Takes up to 100 records per pass and removes them from recs: 250 gives 100, then
            // 100, then 50.
            while (recs.Any())
            {
                var list = recs.Take(100).ToList();
                queries.Add(SqlFormat.InsertBulkQuery("kdcbilling.fw_row", list));
                recs.RemoveAll(list.Contains);
            }
            var tr = DB.BeginTransaction(conn_);
            // ExecuteNonQuery gives the rows written by each statement.
            Assert.Equal(new[] { 100, 100, 50 }, queries.Select(q => DB.Command(q, conn_, tr).ExecuteNonQuery()));
            tr.Commit();

            var rows = Rows("bulk");
            Assert.Equal(249, rows.Count);
            // Rows are in Id order, so index 5 is bulk5.
            Assert.Equal(new DateTime(2024, 1, 2), rows[5].Day.Date);
            Assert.Equal(5f, rows[5].Total);
            Assert.Equal(DayOfWeek.Friday, rows[5].Kind);
            var odd = Rows("O'").Single();
            Assert.Equal("O'Brien \\ \"x\"\r\n\0;--", odd.Name);
            Assert.Null(odd.Total);
            Assert.Null(odd.Day);

            // InsertBulkQueries does its own batching and must also give three statements for 250
            // records.
            Assert.Equal(3, SqlFormat.InsertBulkQueries("kdcbilling.fw_row", Make("q", 250)).Length);
        }

        [Fact]
        public void SaverWC_SavesWithoutId_AndUpdatesOnDuplicate()
        {
            // Batches of 100; the database assigns Ids, so 9999 must not appear.
            SaverWC.FastSaveWithoutId(Make("save", 250), conn_, null, 100);
            var rows = Rows("save");
            Assert.Equal(250, rows.Count);
            Assert.DoesNotContain(rows, r => r.Id == 9999);

            // save0 and save1 already exist, with save1's Total changed to 42; saveNew is new, so
            // the count grows from 250 to 251.
            var changed = Make("save", 2);
            changed[1].Total = 42;
            changed.Add(new FwRow { Name = "saveNew", Total = 7 });
            var tr = conn_.BeginTransaction();
            SaverWC.FastInsertOnDuplicateUpdate(changed, conn_, tr);
            tr.Commit();

            rows = Rows("save");
            Assert.Equal(251, rows.Count);
            Assert.Equal(42f, rows.Single(r => r.Name == "save1").Total);
            Assert.Equal(7f, rows.Single(r => r.Name == "saveNew").Total);
        }

        [Fact]
        public void Update_WritesOnlyNamedColumns_ReadAtCreateCommand()
        {
            var a = new FwRow { Name = "updA", Total = 1 };
            var b = new FwRow { Name = "updB", Total = 2 };
            // Insert returns a positive value and sets Id; consecutive inserts get consecutive
            // Ids.
            Assert.True(Mapper.Insert(a, conn_, null) > 0);
            Mapper.Insert(b, conn_, null);
            Assert.Equal(a.Id + 1, b.Id);

            // The Name change must stay unsaved because only Total is named in the update.
            a.Name = "updA-not-saved";
            a.Total = 10;
            var tr = conn_.BeginTransaction();
            SQLCommandFactory.Current.Update<FwRow>(a, x => x.Total).CreateCommand(conn_, tr).ExecuteNonQuery();
            tr.Commit();

            var both = new List<FwRow> { a, b };
            // Values are read when CreateCommand runs, not here, so the 99 totals and Monday set
            // afterwards are what get written.
            var update = SQLCommandFactory.Current.Update<FwRow>(both, x => x.Total, x => x.Kind);
            both.ForEach(x => x.Total = 99);
            b.Kind = DayOfWeek.Monday;
            Assert.Equal(2, update.CreateCommand(conn_, null).ExecuteNonQuery());

            var rows = Rows("upd");
            Assert.Equal(new[] { "updA", "updB" }, rows.Select(r => r.Name));
            Assert.All(rows, r => Assert.Equal(99f, r.Total));
            Assert.Equal(DayOfWeek.Monday, rows[1].Kind);
        }

        /// <summary>
        /// Passes only if 250 connections opened by Adapt.Open and never closed do not exhaust the
        /// pool.
        /// </summary>
        [Fact]
        public void Adapt_OpenMoreThanThePoolWithoutClosing()
        {
            // The program drops its connections unclosed, e.g. one per summary row.
            for (var i = 0; i < 250; i++)
                Assert.Equal(1L, Convert.ToInt64(Mapper.Scalar(Adapt.Open, null, "SELECT 1")));
        }

        [Fact]
        public void Mapper_ExpandsInLists_AndScalar()
        {
            // Default batch size; five Friday rows, in0 to in4.
            SaverWC.FastSaveWithoutId(Make("in", 5), conn_, null);
            var names = new[] { "in1", "in3", "missing" };
            // The array becomes one value per element; "missing" simply matches nothing. Only Name
            // is selected, so other properties stay at their defaults.
            Assert.Equal(new[] { "in1", "in3" }, Mapper.Select<FwRow>(conn_, null, "SELECT Name FROM kdcbilling.fw_row WHERE Name IN @names ORDER BY Name", new { names }).Select(r => r.Name));
            // An empty list must return no rows rather than fail as SQL.
            Assert.Empty(Mapper.Select<FwRow>(conn_, null, "SELECT * FROM kdcbilling.fw_row WHERE Name IN @names", new { names = new string[0] }));
            // The enum parameter is compared with the INT column; all five rows are Friday.
            Assert.Equal(5L, Convert.ToInt64(Mapper.Scalar(conn_, null, "SELECT COUNT(*) FROM kdcbilling.fw_row WHERE Kind = @k", new { k = DayOfWeek.Friday })));
            // No row gives null from Scalar.
            Assert.Null(Mapper.Scalar(conn_, null, "SELECT amount FROM kdcbilling.fw_row WHERE Name = 'none'"));
        }
    }
}
