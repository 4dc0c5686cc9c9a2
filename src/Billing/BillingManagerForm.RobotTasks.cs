/*
 * Turns the grid's checked service lines into MMIS robot tasks, exports 837 claim files to CSV and
 * imports the claim files a PA robot produces. The task builders share one sequence. Each loads
 * the MMIS credentials, groups lines into one Task per provider, drops providers without
 * credentials, then fills Type, Header and Records. Credentials go only on the first record. All
 * tasks are created through TaskService before any is started. The PA test path instead starts a
 * PaRobot per provider and imports its claim files as they arrive. Each file's text is run as one
 * database command inside a transaction.
 */
using Billing.MMIS.NodeRobot;
using CMN;
using TELBELIA;
using TELBELIA.DomainModel.Billing;
using TELBELIA.EligibilityHelper;
using TELBELIA.Robots.Pa;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using X12N;

namespace Billing
{
    public partial class BillingManagerForm : Form
    {
        private void testToolStripMenuItem1_Click(object sender, EventArgs e)
        {
        }

        private void loadClientsDataToolStripMenuItem_Click(object sender, EventArgs e)
        {
            
        }
        private void btnAdjustClaim_Click(object sender, EventArgs e)
        {
            // Sends the panel's claims as type A8 with both flags off, where the CMS_1500 button
            // passes chkDelay.Checked and true.
            linePanel.SendClaim(ClaimType.A8, false, false);
        }

        private void btnSetLabel_Click(object sender, EventArgs e)
        {
            
        }

        private void updateServicesFromPreparedDataToolStripMenuItem_Click(object sender, EventArgs e)
        {
           
        }
        private void ChangeDate()
        {
            // Minutes since the cache was last refreshed, shown as hours and minutes; for example
            // 1500 becomes "(25h 0min ago)".
            var minutes = _screenService.WhenCacheWasUpdated();
            var whenText = $"({minutes / 60}h {minutes % 60}min ago)";
            btnRefresh.Text = "Refresh " + whenText;
            // From 1440 minutes (24 hours) on, refresh is switched on automatically; a box the
            // user already checked is never cleared here.
            if (!chkRefreshCache.Checked)
            {
                chkRefreshCache.Checked = (minutes >= 1440);
            }

            btnRefresh.Enabled = true;
        }

        private void testSignStationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opened modeless, so the billing form stays usable.
            var frm = new SignStation.SignStationForm();
            frm.Show();
        }
        
        private void parseX12837FileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Each entry pairs a file path (Key, used to name the CSV) with what the 837 parser
            // takes (Value); nothing is written when no file is returned.
            var x12 = PreParseFiles("837");
            if (x12.Any())
            {
                foreach (var file in x12)
                {
                    var parserX12 = new X12Parser837(file.Value);
                    parserX12.Parse();

                    // The CSV goes beside the source with the same base name, for example
                    // C:\in\a.837 gives C:\in\a.csv; an older CSV of that name is removed first.
                    var newFile = Path.GetDirectoryName(file.Key) + "\\" + Path.GetFileNameWithoutExtension(file.Key) + ".csv";
                    if (File.Exists(newFile))
                    {
                        File.Delete(newFile);
                    }

                    var lines = new List<string>();
                    // Every cell is wrapped in double quotes and inner double quotes become single
                    // quotes, so commas in names stay in one column; Smith "Jr" is written as
                    // "Smith 'Jr'".
                    var headerCells = new List<string> { "LastName", "FirstName", "IdType", "Id", "ClaimId",
                        "Amount", "Units","Date","CPT","ReferenceType","ReferenceId","ProviderLastName","ProviderFirstName","ProviderIDType","ProviderID"}
                            .Select(x => $"\"{x.Replace("\"", "'")}\"");
                    lines.Add(String.Join(",", headerCells));
                    // One row per LX record, with the client's name, ID and claim columns repeated
                    // on each of that client's rows.
                    foreach (var client in parserX12.Clients)
                    {
                        foreach (var lxRecord in client.LXRecords)
                        {
                            // Null values are written as empty quoted cells; amount, units and
                            // date are formatted, the date as MM/dd/yyyy.
                            var cells = new List<string>
                            {
                                client.LastName,
                                client.FirstName,
                                client.IDType,
                                client.ID,
                                client.ClaimId,
                                lxRecord.Amount.ToString(),
                                lxRecord.Units.ToString(),
                                lxRecord.Date.ToString("MM/dd/yyyy"),
                                lxRecord.CPT,
                                lxRecord.RefType,
                                lxRecord.RefId,
                                lxRecord.LastName,
                                lxRecord.FirstName,
                                lxRecord.IDType,
                                lxRecord.ID,
                            }
                            .Select(x => $"\"{(x ?? "").Replace("\"", "'")}\"");

                            var claimString = String.Join(",", cells);
                            lines.Add(claimString);
                        }
                    }

                    File.WriteAllLines(newFile, lines);
                }
            }
        }

        private void button1_Click_1(object sender, EventArgs e)
        {
            linePanel.SendClaim(ClaimType.CMS_1500, chkDelay.Checked, true);
        }

        private void btnPaymentsRefresh_Click(object sender, EventArgs e)
        {
            
        }

        private void button7_Click(object sender, EventArgs e)
        {
            
        }

        private void adjustSelectedLineToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Adjusts the selected line through the panel's node-robot route rather than by
            // sending a claim file.
            linePanel.AdjustPerNodeRobot();
        }

        private void request276ToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }

        private void forCheckedServiceLinesToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        private void forCheckedClientsToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        private void gvServices_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header rows and columns report index -1; those clicks are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }

            // Toggles a check box on a click anywhere in its cell, not only on the box; a null
            // value counts as unchecked, so the first click checks it.
            if (gvServices[e.ColumnIndex, e.RowIndex] is DataGridViewCheckBoxCell cell && !cell.ReadOnly)
            {
                bool current = cell.Value != null && (bool) cell.Value;
                cell.Value = !current;
                // RefreshEdit shows the new value at once, and NotifyCurrentCellDirty(true) marks
                // the cell as edited so the change is treated as a pending edit.
                gvServices.RefreshEdit();
                gvServices.NotifyCurrentCellDirty(true);
            }
        }

        private void gvServices_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }


            // Toggling is done in gvServices_CellClick; this handler only redraws the edited cell.
            gvServices.RefreshEdit();
        }

        /// <summary>
        /// Drops the tasks of providers with no stored MMIS login and names those providers, so
        /// the tasks of the other providers are still created.
        /// </summary>
        private static void RemoveTasksWithoutCredentials(List<Task> tasks, List<MMISCredential> mmisPasswords)
        {
            // A task is missing when no credential's ProviderId equals its Provider; one message
            // lists every such provider.
            var missing = tasks.Where(t => !mmisPasswords.Any(f => f.ProviderId == t.Provider)).ToList();
            if (missing.Any())
            {
                MessageBox.Show("MMIS credentials not found for provider " + string.Join(", ", missing.Select(t => t.Provider)));
                // Removes from the caller's own list, so the callers go on with only the providers
                // that have logins.
                tasks.RemoveAll(missing.Contains);
            }
        }

        private void voidCheckedServiceLinesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Void flow: one record per checked line, keyed by Medicaid ID and service date.
            var mmisPasswords = Engine.GetMMISPasswords(ConnectConfig.ConnectToCloud);
            var tasks = linePanel.CreateCheckedLinesViewTask();
            RemoveTasksWithoutCredentials(tasks, mmisPasswords);
            tasks.ForEach(t =>
            {
                t.Type = TaskType.Void;
                t.Header = new[] { "Username", "Password", "Medicaid", "ServiceDate" };
                // Found for every remaining task, since RemoveTasksWithoutCredentials has already
                // run.
                var credentials = mmisPasswords.FirstOrDefault(f => f.ProviderId == t.Provider);
                t.Records = new List<List<string>>();
                foreach (var line in t.Lines)
                {
                    // Only the first record carries login and password, later ones leave them
                    // blank; three lines give rows (login, password, ...), ("", "", ...), ("", "",
                    // ...).
                    var record = new List<string>
                        {
                            t.Records.Any() ? "" : credentials.Login,
                            t.Records.Any() ? "" : credentials.Password,
                            line.Medicaid,
                            line.ServiceDate.ToString("MM/dd/yyyy"),
                        };
                    t.Records.Add(record);
                }
            });
            // All tasks are created before any is started.
            TaskService.CreateTasks(tasks);
            tasks.ForEach(t => TaskService.StartTask(t));
        }

        /// <summary>
        /// View flow per client: a client with several checked lines gets one record covering the
        /// screen's whole From–To period.
        /// </summary>
        private void LoadCheckedClients()
        {
            var mmisPasswords = Engine.GetMMISPasswords(ConnectConfig.ConnectToCloud);
            var tasks = linePanel.CreateCheckedLinesViewTask();
            RemoveTasksWithoutCredentials(tasks, mmisPasswords);
            tasks.ForEach(t =>
            {
                t.Type = TaskType.View;
                t.Header = new[] { "Username", "Password", "Medicaid", "StartDate", "EndDate" };
                var credentials = mmisPasswords.FirstOrDefault(f => f.ProviderId == t.Provider);
                // Lines for Medicaid IDs A, A and B give two records, A and B.
                var clients = t.Lines.Select(l => l.Medicaid).Distinct().ToList();
                t.Records = new List<List<string>>();
                foreach (var client in clients)
                {
                    var record = new List<string>
                    {
                        t.Records.Any() ? "" : credentials.Login,
                        t.Records.Any() ? "" : credentials.Password,
                        client,
                        _screenService.From.ToString("MM/dd/yyyy"),
                        _screenService.To.ToString("MM/dd/yyyy"),
                    };
                    t.Records.Add(record);
                }
            });
            TaskService.CreateTasks(tasks);
            tasks.ForEach(t => TaskService.StartTask(t));
        }
        private void lOADCheckedClientsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LoadCheckedClients();
        }

        /// <summary>
        /// View flow per service line: one record per line, with the service date used as both
        /// start and end date.
        /// </summary>
        private void LoadCheckedServices()
        {
            var mmisPasswords = Engine.GetMMISPasswords(ConnectConfig.ConnectToCloud);
            var tasks = linePanel.CreateCheckedLinesViewTask();
            RemoveTasksWithoutCredentials(tasks, mmisPasswords);
            tasks.ForEach(t =>
            {
                t.Type = TaskType.View;
                t.Header = new[] { "Username", "Password", "Medicaid", "StartDate", "EndDate" };
                var credentials = mmisPasswords.FirstOrDefault(f => f.ProviderId == t.Provider);
                t.Records = new List<List<string>>();
                foreach (var line in t.Lines)
                {
                    var record = new List<string>
                    {
                        t.Records.Any() ? "" : credentials.Login,
                        t.Records.Any() ? "" : credentials.Password,
                        line.Medicaid,
                        line.ServiceDate.ToString("MM/dd/yyyy"),
                        line.ServiceDate.ToString("MM/dd/yyyy"),
                    };
                    t.Records.Add(record);
                }
            });
            TaskService.CreateTasks(tasks);
            tasks.ForEach(t => TaskService.StartTask(t));
        }
        private void lOADCheckedServicesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LoadCheckedServices();
        }
        /// <summary>
        /// Builds PA lookup tasks in one of three modes: every known provider, the provider picked
        /// in the combo box (any entry but the first), or the providers of the checked lines.
        /// </summary>
        private void GetPA()
        {
            var mmisPasswords = Engine.GetMMISPasswords(ConnectConfig.ConnectToCloud);

            var tasks = new List<Task>();
            if (chkLoadPAAll.Checked)
            {
                //all providers
                var providers = ServiceProvider.All.Select(p => p.Value.Id).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();

                var lines = linePanel.CheckedLines.Values.Where(x => x.Medicaid.Length == 12).ToList();
                tasks = providers.Select(x => new Task { Provider = x, Lines = lines }).ToList();
            }
            else if (cobLoadPAProvider.SelectedIndex > 0)
            {
                //selected provider
                var lines = linePanel.CheckedLines.Values.Where(x => x.Medicaid.Length == 12).ToList();
                tasks.Add(new Task { Provider = cobLoadPAProvider.SelectedItem as string, Lines = lines });

            }
            else
            {
                //all lines
                var providerGroups = linePanel.CheckedLines.Values.GroupBy(x => x.Provider);
                foreach (var providerGroup in providerGroups)
                {
                    tasks.Add(new Task { Provider = providerGroup.Key, Lines = providerGroup.ToList() });
                }
            }

            RemoveTasksWithoutCredentials(tasks, mmisPasswords);
            tasks.ForEach(t => {
                t.Type = TaskType.GetPaInfo;
                t.Header = new[] { "Username", "Password", "Medicaid", "StartDate", "EndDate" };
                var credentials = mmisPasswords.FirstOrDefault(f => f.ProviderId == t.Provider);
                t.Records = new List<List<string>>();
                List<string> clients = t.Lines.Select(l => l.Medicaid).Distinct().ToList();
                // Extra IDs typed in tePaMedicaid are added to every task; "A1, B2;;A1" gives A1
                // and B2, merged with the lines' IDs by the Distinct below.
                if (!string.IsNullOrEmpty(tePaMedicaid.Text))
                {
                    clients.AddRange(tePaMedicaid.Text.Trim().Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x != ""));
                }

                foreach (var client in clients.Distinct())
                {
                    var record = new List<string>
                    {
                        t.Records.Any() ? "" : credentials.Login,
                        t.Records.Any() ? "" : credentials.Password,
                        client,
                        dtpLoadPAFrom.Value.ToString("MM/dd/yyyy"),
                        dtpLoadPATo.Value.ToString("MM/dd/yyyy"),
                    };
                    t.Records.Add(record);
                }
            });

            TaskService.CreateTasks(tasks);
            tasks.ForEach(t => TaskService.StartTask(t));
        }

        private void getBasicPAInformationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GetPA();
        }

        private void pATestToolStripMenuItem_Click(object sender, EventArgs e)
        {
            StartPATest();
        }

        /// <summary>
        /// Starts one visible (Headless = false) PaRobot per provider that has credentials, a
        /// secret code and at least one Medicaid ID; skipped providers get a message or are passed
        /// over silently, and the final count covers only robots started.
        /// </summary>
        private void StartPATest()
        {
            var mmisPasswords = Engine.GetMMISPasswords(ConnectConfig.ConnectToCloud);
            var tasks = CreatePATestTasks();
            var started = 0;

            foreach (var task in tasks)
            {
                var credentials = mmisPasswords.FirstOrDefault(f => f.ProviderId == task.Provider);
                if (credentials == null)
                {
                    MessageBox.Show($"MMIS credentials not found for provider {task.Provider}");
                    continue;
                }

                if (string.IsNullOrWhiteSpace(credentials.SecretCode))
                {
                    MessageBox.Show($"MMIS secret code is empty for provider {task.Provider}");
                    continue;
                }

                // No IDs means no robot, and the provider is not counted.
                var medicaids = GetPATestMedicaids(task);
                if (!medicaids.Any())
                {
                    continue;
                }

                var request = new PaRobotRequest
                {
                    Login = credentials.Login,
                    Password = credentials.Password,
                    SecretCode = credentials.SecretCode,
                    Medicaids = medicaids,
                    StartDate = dtpLoadPAFrom.Value.Date,
                    EndDate = dtpLoadPATo.Value.Date,
                    Headless = false,
                    ProgressChanged = context =>
                    {
                        // Each progress report imports whatever claim files the robot lists for
                        // that context; if reports from several robots overlap, the lock in
                        // ImportPATestClaims processes their files one at a time.
                        ImportPATestClaims(PaRobot.GetClaimFiles(context));
                    },
                };

                new PaRobot().Start(request);
                started++;
            }

            MessageBox.Show($"PA Test started: {started}");
        }

        /// <summary>
        /// Chooses providers and lines the same three ways GetPA does, returning the tasks without
        /// credentials, records or type.
        /// </summary>
        private List<Task> CreatePATestTasks()
        {
            var tasks = new List<Task>();
            if (chkLoadPAAll.Checked)
            {
                var providers = ServiceProvider.All
                    .Select(p => p.Value.Id)
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Distinct()
                    .ToList();

                var lines = linePanel.CheckedLines.Values
                    .Where(x => x.Medicaid.Length == 12)
                    .ToList();

                tasks = providers
                    .Select(x => new Task
                    {
                        Provider = x,
                        Lines = lines
                    })
                    .ToList();
            }
            else if (cobLoadPAProvider.SelectedIndex > 0)
            {
                var lines = linePanel.CheckedLines.Values
                    .Where(x => x.Medicaid.Length == 12)
                    .ToList();

                tasks.Add(new Task
                {
                    Provider = cobLoadPAProvider.SelectedItem as string,
                    Lines = lines
                });
            }
            else
            {
                var providerGroups = linePanel.CheckedLines.Values.GroupBy(x => x.Provider);
                foreach (var providerGroup in providerGroups)
                {
                    tasks.Add(new Task
                    {
                        Provider = providerGroup.Key,
                        Lines = providerGroup.ToList()
                    });
                }
            }

            return tasks;
        }

        private List<string> GetPATestMedicaids(Task task)
        {
            // Line IDs are kept only when non-blank and exactly 12 characters; typed IDs from
            // tePaMedicaid are split on commas and semicolons and trimmed, without a length check.
            var medicaids = task.Lines
                .Select(l => l.Medicaid)
                .Where(x => !string.IsNullOrWhiteSpace(x) && x.Length == 12)
                .Distinct()
                .ToList();

            if (!string.IsNullOrEmpty(tePaMedicaid.Text))
            {
                medicaids.AddRange(tePaMedicaid.Text
                    .Trim()
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
            }

            // An ID both checked and typed appears once.
            return medicaids.Distinct().ToList();
        }

        /// <summary>
        /// A missing file is skipped, a blank one is deleted, and otherwise the file's whole text
        /// runs as a single command in its own transaction.
        /// </summary>
        private void ImportPATestClaims(List<string> claimFiles)
        {
            if (claimFiles == null || !claimFiles.Any())
            {
                return;
            }

            lock (paTestImportLock)
            {
                foreach (var file in claimFiles)
                {
                    if (!File.Exists(file))
                    {
                        continue;
                    }

                    var content = File.ReadAllText(file);
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        TryDeleteFile(file);
                        continue;
                    }

                    var cn = Adapt.Open;
                    var tran = cn.BeginTransaction();
                    try
                    {
                        DB.Command(content, cn, tran).ExecuteNonQuery();

                        // Deleting after the commit means a file is removed only once its content
                        // is stored.
                        tran.Commit();
                        TryDeleteFile(file);
                    }
                    catch (Exception ex)
                    {
                        // On failure the transaction is rolled back, the file is opened in Notepad
                        // and left in place, and the loop moves on to the next file.
                        tran.Rollback();
                        System.Diagnostics.Process.Start("notepad", $"\"{file}\"");
                        MessageBox.Show(ex.Message);
                    }
                }

            }
        }

        /// <summary>
        /// Swallows any delete error, so a locked file stays on disk without stopping the import
        /// loop.
        /// </summary>
        private void TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
