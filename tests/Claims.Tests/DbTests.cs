/*
 * Database tests for the claims engine. Each test makes a random eight-character tag so its rows
 * can be picked out of shared tables, writes through Engine, TaskService or ClaimPackage, and then
 * reads the rows back with plain SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Billing.MMIS.NodeRobot;
using CMN;
using DBMapper;
using TELBELIA;
using TELBELIA.EligibilityHelper;
using Xunit;

namespace Claims.Tests
{
    public class DbTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so the database is loaded before each one.
        /// </summary>
        public DbTests()
        {
            TestDb.Load();
        }

        [Fact]
        public void Credentials_ComeFromTheDatabaseTheFlagNames()
        {
            // Eight hex characters used as ProviderId and Provider, the only filter the assertions
            // use.
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var conn = Adapt.Open)
            {
                // No column list, so the values follow table order: login, password, secret code,
                // provider id.
                Mapper.Execute(conn, null, "insert into kdcbilling.mmis_credential values (@login, 'p1', 's1', @tag)", new { login = "L" + tag, tag });
                Mapper.Execute(conn, null, "insert into billing_cloud.mmis_credential values (@login, 'p2', 's2', @tag)", new { login = "C" + tag, tag });
            }

            // false reads the kdcbilling rows, true the billing_cloud rows, as the two asserts
            // show.
            var local = Engine.GetMMISPasswords(false).Where(c => c.ProviderId == tag).ToList();
            var cloud = Engine.GetMMISPasswords(true).Where(c => c.ProviderId == tag).ToList();

            Assert.Equal(new[] { "L" + tag + "/p1/s1" }, local.Select(c => $"{c.Login}/{c.Password}/{c.SecretCode}"));
            Assert.Equal(new[] { "C" + tag + "/p2/s2" }, cloud.Select(c => $"{c.Login}/{c.Password}/{c.SecretCode}"));
        }

        [Fact]
        public void TaskService_QueuesOneRowPerTask_ThenStartsIt()
        {
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            // The first task has a record with an empty username and a Medicaid containing a
            // comma; the second task has no records.
            var tasks = new List<Task>
            {
                new Task { Provider = tag, Type = TaskType.Void, Header = new[] { "Username", "Medicaid" }, Records = new List<List<string>> { new List<string> { "u", "A1" }, new List<string> { "", "B,2" } } },
                new Task { Provider = tag, Type = TaskType.New, Header = new[] { "Username" }, Records = new List<List<string>>() }
            };

            TaskService.CreateTasks(tasks);
            // Only the first task is started, so the second must stay NEW.
            TaskService.StartTask(tasks[0]);

            using (var conn = Adapt.Open)
            {
                var rows = Mapper.Select<TaskRow>(conn, null, "select Id, Type, Data, State from billing_cloud.billing__tasks where Provider = @tag order by Id", new { tag });
                // CreateTasks must set each Task.Id to its inserted row's Id, in list order.
                Assert.Equal(tasks.Select(t => t.Id), rows.Select(r => (long)r.Id));
                Assert.Equal(new[] { "Void/STARTED", "New/NEW" }, rows.Select(r => r.Type + "/" + r.State));
                // CSV with CRLF and the header first: a field with a comma is quoted, and an empty
                // field stays empty.
                Assert.Equal("Username,Medicaid\r\nu,A1\r\n,\"B,2\"\r\n", rows[0].Data);
            }
        }

        [Fact]
        public void ClaimPackage_NumbersIncrease_AndKeepTheirType()
        {
            var first = Claiming.ClaimPackage.Create(Claiming.ClaimPackage.Types.ADJUST);
            var second = Claiming.ClaimPackage.Create(Claiming.ClaimPackage.Types.VOID);

            // Create returns the new package's Id, so a later call must give a larger number.
            Assert.True(second > first);
            using (var conn = Adapt.Open)
                Assert.Equal("VOID", Mapper.Scalar(conn, null, "select Type from kdcbilling.claim_package where Id = @id", new { id = second }));
        }

        /// <summary>
        /// Id is read as int and widened to long to compare with Task.Id.
        /// </summary>
        public class TaskRow
        {
            public int Id { get; set; }
            public string Type { get; set; }
            public string Data { get; set; }
            public string State { get; set; }
        }
    }
}
