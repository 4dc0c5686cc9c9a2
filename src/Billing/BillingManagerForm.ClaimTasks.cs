/*
 * Turns the service lines checked in the line panel into provider-level tasks for new or adjusted
 * claims, and also handles a few other form events. Each claim handler keeps only lines that have
 * eligibility and a first ICD, and groups them by provider. It removes tasks whose provider has no
 * stored MMIS login, then fills each task with a fixed 19-column header and one string record per
 * line. It creates all tasks before starting any of them. The remaining handlers load checked
 * services or clients, prepare a 270 request for a fixed member list, and dispose the form's
 * components.
 */
using Billing.MMIS.NodeRobot;
using TELBELIA;
using TELBELIA.DomainModel.Billing;
using TELBELIA.EligibilityHelper;
using TELBELIA.Persistence.Billing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Billing
{
    public partial class BillingManagerForm : Form
    {
        /// <summary>
        /// Builds and starts one New task per provider from the checked lines; lines are split by
        /// ServiceLineFacade before records are built, so a task may hold more records than the
        /// lines checked for it.
        /// </summary>
        private void sendNewClaimToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var mmis = Engine.GetMMISPasswords(ConnectConfig.ConnectToCloud);

            var tasks = new List<Task>();

            // Lines without eligibility or a first ICD are dropped silently; the record code below
            // reads line.Eligibility without a null check, so this filter must stay in place.
            var linesByProvider = linePanel.CheckedLines.Values.Where(x => x.Eligibility != null && !string.IsNullOrEmpty(x.FirstICD)).GroupBy(x => x.Provider);
            foreach (var group in linesByProvider)
            {
                var lines = group.ToList();

                // The task's Lines hold the split lines, and the record loop walks these rather
                // than the lines checked in the panel.
                tasks.Add(new Task()
                {
                    Provider = group.Key,
                    Lines = ServiceLineFacade.SplitLines(lines).ToList()
                });
            }

            // This must run before the record loop, because that loop reads password.Login with no
            // null check on the result of FirstOrDefault.
            RemoveTasksWithoutCredentials(tasks, mmis);
            foreach (var task in tasks)
            {     
                task.Type = TaskType.New;
                // Header order must match the order of the rec.Add calls below, since each record
                // is a positional row with no field names.
                task.Header = new[] { "Username", "Password", "Medicaid", "ServiceDate", "PA", "LastName", "FirstName", "ToBill", "RefNumber", "Provider", "RenProvider", "RefProvider", "DOB", "Modifier", "CPT", "Sex", "ICD", "Units", "Place" };
                // Every task left has a stored login for its provider.
                var password = mmis.FirstOrDefault(f => f.ProviderId == task.Provider);
                task.Records = new List<List<string>>();
                foreach (var line in task.Lines)
                {
                    var rec = new List<string>();
                    // Records.Any() is false only while the first line is processed; for a
                    // provider with three lines, row one carries the login and password and rows
                    // two and three carry "" in both columns.
                    rec.Add(task.Records.Any() ? "" : password.Login);
                    rec.Add(task.Records.Any() ? "" : password.Password);
                    rec.Add(line.Eligibility.Member);
                    // Service date and DOB are both written as MM/dd/yyyy.
                    rec.Add(line.ServiceDate.ToString("MM/dd/yyyy"));
                    rec.Add(line.PAItem == null ? "" : line.PAItem.PA);
                    rec.Add(line.Eligibility.LastName.Trim());
                    rec.Add(line.Eligibility.FirstName.Trim());
                    rec.Add(line.ToBill.ToString());
                    // LockInREF fills both RefNumber and RefProvider, and a null value becomes an
                    // empty string in each.
                    rec.Add(line.LockInREF ?? "");
                    // The line's provider is written twice, once under Provider and once under
                    // RenProvider.
                    rec.Add(line.Provider);
                    rec.Add(line.Provider);
                    rec.Add(line.LockInREF ?? "");
                    rec.Add(line.Eligibility.DOB.ToString("MM/dd/yyyy"));
                    rec.Add(line.CalculatedRate.Modifier ?? "");
                    rec.Add(line.CPT ?? "");
                    rec.Add(line.Eligibility.Sex ?? "");
                    // All billing ICD codes go into one comma-separated cell.
                    rec.Add(string.Join(",", line.ICDForBilling()));
                    rec.Add(line.Units.ToString());
                    rec.Add(line.Place);
                    task.Records.Add(rec);
                }
            }

            // Every task is created before any is started, and tasks are started one at a time in
            // list order.
            TaskService.CreateTasks(tasks);
            tasks.ForEach(x => TaskService.StartTask(x));
        }

        /// <summary>
        /// Same flow as sending a new claim, except that lines are not split and the tasks are
        /// marked Adjust.
        /// </summary>
        private void adjustClaimToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var mmis = Engine.GetMMISPasswords(ConnectConfig.ConnectToCloud);

            var tasks = new List<Task>();

            var linesByProvider = linePanel.CheckedLines.Values.Where(x => x.Eligibility != null && !string.IsNullOrEmpty(x.FirstICD)).GroupBy(x => x.Provider);
            foreach (var group in linesByProvider)
            {
                // Lines are taken as grouped, with no split, so each checked line yields exactly
                // one record.
                tasks.Add(new Task()
                {
                    Provider = group.Key,
                    Lines = group.ToList()
                });
            }

            RemoveTasksWithoutCredentials(tasks, mmis);
            foreach (var task in tasks)
            {                
                task.Type = TaskType.Adjust;
                task.Header = new[] { "Username", "Password", "Medicaid", "ServiceDate", "PA", "LastName", "FirstName", "ToBill", "RefNumber", "Provider", "RenProvider", "RefProvider", "DOB", "Modifier", "CPT", "Sex", "ICD", "Units", "Place" };
                // Relies on RemoveTasksWithoutCredentials having run above, just as the new-claim
                // handler does.
                var password = mmis.FirstOrDefault(f => f.ProviderId == task.Provider);
                task.Records = new List<List<string>>();
                foreach (var line in task.Lines)
                {
                    var rec = new List<string>();
                    // Same rule as for new claims: the credentials appear only on a task's first
                    // record.
                    rec.Add(task.Records.Any() ? "" : password.Login);
                    rec.Add(task.Records.Any() ? "" : password.Password);
                    rec.Add(line.Eligibility.Member);
                    rec.Add(line.ServiceDate.ToString("MM/dd/yyyy"));
                    rec.Add(line.PAItem == null ? "" : line.PAItem.PA);
                    rec.Add(line.Eligibility.LastName.Trim());
                    rec.Add(line.Eligibility.FirstName.Trim());
                    rec.Add(line.ToBill.ToString());
                    rec.Add(line.LockInREF ?? "");
                    rec.Add(line.Provider);
                    rec.Add(line.Provider);
                    rec.Add(line.LockInREF ?? "");
                    rec.Add(line.Eligibility.DOB.ToString("MM/dd/yyyy"));
                    rec.Add(line.CalculatedRate.Modifier ?? "");
                    rec.Add(line.CPT ?? "");
                    rec.Add(line.Eligibility.Sex ?? "");
                    rec.Add(string.Join(",", line.ICDForBilling()));
                    rec.Add(line.Units.ToString());
                    rec.Add(line.Place);
                    task.Records.Add(rec);
                }
            }

            TaskService.CreateTasks(tasks);
            tasks.ForEach(x => TaskService.StartTask(x));
        }

        /// <summary>
        /// These checkbox handlers do nothing; changing either box runs no code here.
        /// </summary>
        private void chkDelay_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void chkViewDetails_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Loads the services that are currently checked.
        /// </summary>
        private void button25_Click(object sender, EventArgs e)
        {
            LoadCheckedServices();
        }

        /// <summary>
        /// Loads the clients that are currently checked.
        /// </summary>
        private void button26_Click(object sender, EventArgs e)
        {
            LoadCheckedClients();
        }

        /// <summary>
        /// Sends a fixed list of member IDs to Prepare270 instead of reading them from the panel.
        /// </summary>
        private void create270RequestToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var member = new List<string>()
            {
            "000000000001",
            "000000000002",
            "000000000003",
            "000000000004",
            "000000000005",
            "000000000006",
            "000000000007",
            "000000000008",
            "000000000009",
            "000000000010",
            "000000000011",
            "000000000012",
            "000000000013",
            "000000000014",
            "000000000015",
            "000000000016",
            "000000000017",
            "000000000018",
            "000000000019",
            "000000000020",
            "000000000021",
            "000000000022",
            "000000000023",
            "000000000024",
            "000000000025",
            "000000000026",
            "000000000027",
            "000000000028",
            "000000000029",
            "000000000030",
            "000000000031",
            "000000000032",
            "000000000033",
            "000000000034",
            "000000000035",
            "000000000036",
            "000000000037",
            "000000000038",
            "000000000039",
            "000000000040",
            "000000000041",
            "000000000042",
            "000000000043",
            "000000000044",
            "000000000045",
            "000000000046",
            "000000000047",
            "000000000048",
            "000000000049",
            "000000000050",
            "000000000051",
            "000000000052",
            "000000000053",
            "000000000054",
            "000000000055",
            "000000000056",
            "000000000057",
            "000000000058",
            "000000000059",
            "000000000060",
            "000000000061",
            "000000000062",
            "000000000063",
            "000000000064",
            "000000000065",
            "000000000066",
            "000000000067",
            "000000000068",
            "000000000069",
            "000000000070",
            "000000000071",
            "000000000072",
            "000000000073",
            "000000000074",
            "000000000075",
            "000000000076",
            "000000000077",
            "000000000078",
            "000000000079",
            "000000000080",
            "000000000081",
            "000000000082",
            "000000000083",
            "000000000084",
            "000000000085",
            "000000000086",
            "000000000087",
            };

            // Each member ID is paired with today's date, so all entries share the same request
            // date.
            Engine.Prepare270(member.Select(x => new KeyValuePair<string, DateTime>(x, DateTime.Today)).ToList());
        }

        private void BillingManagerForm_Load(object sender, EventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            // Components are disposed only on an explicit dispose with a non-null container; the
            // base Dispose runs in every case.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
