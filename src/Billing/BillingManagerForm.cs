/*
 * Drives a billing screen on a WinForms form: it loads service lines for the period held by
 * _screenService into linePanel and the gvServices grid, lets the user check rows, and writes
 * remittance, report and task data to the database. RefreshList is the main path: an optional
 * cache import, a filter from linePanel, an update of recent RA lines, the line fetch, a
 * rendering-provider lookup per line, optional duplicate removal, and display. Every database
 * import follows one pattern: open CMN.Adapt.Open, begin a transaction, write records, commit only
 * if every write succeeded, otherwise roll back and show the error text. Date navigation buttons
 * delegate to _dateRangeService, and claim, void and label actions delegate to linePanel.
 */
using CMN;
using DBMapper;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence;
using TELBELIA.Persistence.Billing;
using TELBELIA.Persistence.Common;
using TELBELIA.Persistence.Facade.Cloud.Common;
using TELBELIA.Robots.Eligibility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Utils.Dialog;
using X12N;
using static TELBELIA.EligibilityHelper.Engine;

namespace Billing
{
    public partial class BillingManagerForm : Form
    {
        /// <summary>
        /// Reloads the grid for the current From/To range, showing a progress form and a wait
        /// cursor while it runs. Several handlers (refresh button, cancelled check box, list
        /// double-click, prepare-claim button) reach the same code, so any change here affects all
        /// of them.
        /// </summary>
        private void RefreshList()
        {
            // While blocking is set, every refresh request is ignored, including those raised by
            // check-state changes made in code.
            if (blocking) return;

            var oldCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            ClientBillingInfoFacade.Reset();
            teLog.Clear();

            // Start time for the "Total Time" line appended to teLog at the end.
            DateTime nowTime = DateTime.Now;

            var form = new Utils.UI.ProgressForm();
            form.SetTitle("Refreshing...");
            form.Show();

            if (chkRefreshCache.Checked)
            {
                var dr = MessageBox.Show("Some information in database is expired for choosen period:\n" +
                                           "\nWould you like to update information now?",
                    "Expired Information",
                    MessageBoxButtons.YesNoCancel);

                // Cancel abandons the whole refresh; the progress form is stopped and the cursor
                // restored here because the normal cleanup at the end is never reached.
                if (dr == DialogResult.Cancel) { form.Stop(); Cursor.Current = oldCursor; return; }
                // Yes imports fresh billing data through the progress form, re-applies the date
                // range and unticks the box, so the next refresh does not ask again; No only warns
                // and goes on with the stored data.
                if (dr == DialogResult.Yes)
                {
                    _screenService.ImportBillingData(form);
                    ChangeDate();
                    chkRefreshCache.Checked = false;
                    MessageBox.Show("Update completed");
                }
                else
                {
                    MessageBox.Show("WARNING!\n" +
                                    "Information for choosen period may be wrong.");
                }
            }

            // The filter is taken from linePanel's current controls before any lines are fetched.
            var filter = linePanel.CreateFilter();

            // Recent RA lines are updated for the same From/To range the fetch below uses, and
            // before that fetch runs.
            RARecentLineFacade.Instance.UpdateServiceLines(
                CMN.Adapt.Open,
                _screenService.From,
                _screenService.To);

            // The last-but-one argument is true only when linePanel's RA loading type is All; the
            // progress form is passed so the fetch can report on it.
            var lines = ServiceLineFacade.Instance.GetList(CMN.Adapt.Open, _screenService.From, _screenService.To, filter, linePanel.GetRALoadingType == RALoadingType.All, form);

            // Temporary Logic of Rendering Provider
            foreach (var l in lines)
            {
                // Picks the first PA provider record for the line's Medicaid whose StartDate and
                // EndDate both include the service date, ends inclusive; e.g. a record for the 1st
                // to the 31st matches a service on the 31st. With no match the id becomes null.
                l.RenderingProviderId = PAProviderFacade.Find(l.Medicaid).FirstOrDefault(x => x.StartDate <= l.ServiceDate && x.EndDate >= l.ServiceDate)?.RenderingProviderId;
            }

            // Groups lines by Medicaid and Provider in list order, keeps the first line of each
            // group and collects the rest; e.g. lines (A,P1), (A,P1), (A,P2) put only the second
            // into the set.
            if (chkSkipDuplicates.Checked)
            {
                HashSet<ServiceLine> duplicates = new HashSet<ServiceLine>(
                    lines.GroupBy(e => new { e.Medicaid, e.Provider }).SelectMany(c => c.Skip(1)));

                if (duplicates.Any())
                    lines.RemoveAll(duplicates.Contains);
            }
            // The panel gets the list first, then renders it using the progress field rather than
            // the local progress form.
            linePanel.SetLines(lines);
            linePanel.ShowLines(lines, progress);


            // The caption counts rows actually in the grid after ShowLines, which can differ from
            // the size of the lines list.
            Text = "Found: " + gvServices.Rows.Count;
            // Lets pending paint messages run so the grid is drawn before the timing line is
            // written.
            Application.DoEvents();

            // The int cast truncates, so 12.9 seconds is logged as "12 sec".
            teLog.Text += $"\r\nTotal Time: {((int)(DateTime.Now - nowTime).TotalSeconds)} sec";

            form.Stop();
            Cursor.Current = oldCursor;

        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            RefreshList();
        }

        /// <summary>
        /// Sets claim filters on the panel, refreshes synchronously through the refresh button's
        /// click handler, then checks every row of the new result.
        /// </summary>
        private void btnPrepareClaim_Click(object sender, EventArgs e)
        {
            linePanel.PrepareClaimFilters();

            btnRefresh.PerformClick();
            SelectAllServiceRows();
        }

        private void ViewSelectedClientClaims(List<Claiming.BTask> tt)
        {
        }

        private void ViewSelectedClaims(List<Claiming.BTask> tt)
        {


        }

        private void btnViewClaimStatus_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Maps grid row index to the ServiceLine in the row's Tag for every row whose check cell
        /// holds true. Rows with a null or false check cell, or without a ServiceLine tag, are left
        /// out.
        /// </summary>
        private Dictionary<int, ServiceLine> AllCheckedLines
        {
            get
            {
                var res = new Dictionary<int, ServiceLine>();

                foreach (DataGridViewRow ro in gvServices.Rows)
                {
                    var o = ro.Cells[cCheck.Name].Value;
                    if (o != null && (bool)o)
                    {
                        var sl = ro.Tag as ServiceLine;
                        if (sl != null)
                            res.Add(ro.Index, sl);
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// Returns the checked grid rows themselves in grid order, including rows whose Tag holds
        /// no ServiceLine.
        /// </summary>
        private List<DataGridViewRow> SelectedRows
        {
            get
            {
                var r = new List<DataGridViewRow>();
                for (int i = 0; i < gvServices.Rows.Count; i++)
                {
                    var o = gvServices.Rows[i].Cells[cCheck.Name].Value;

                    if (o != null && (bool)o)
                        r.Add(gvServices.Rows[i]);
                }
                return r;
            }
        }

        /// <summary>
        /// Inserts the tasks into kdcbilling.task using bulk insert query strings, all run on one
        /// transaction. Progress is set to the query's index before it runs; the first exception
        /// stops the loop, rolls every earlier query back and shows its message. The progress form
        /// is stopped on both outcomes.
        /// </summary>
        private void SaveTasks(List<Claiming.CTask> tasks, string title, string text)
        {
            var queries = SqlFormat.InsertBulkQueries("kdcbilling.task", tasks);
            var q = CMN.Adapt.Open;
            var tr = DB.BeginTransaction(q);

            var ok = true;
            var emes = string.Empty;

            var i = 0;

            var form = new Utils.UI.ProgressForm();
            form.SetTitle(title);
            form.SetText(text);
            form.SetRange(0, queries.Length);
            form.Show();


            try
            {
                foreach (var s in queries)
                {
                    form.SetProgress(i++);
                    DB.Command(s, q, tr).ExecuteNonQuery();
                }
                ok = true;
            }
            catch (Exception ex)
            {
                emes = ex.Message;
                ok = false;
            }
            if (ok)
                tr.Commit();
            else
            {
                tr.Rollback();
                MessageBox.Show(emes);
            }
            form.Stop();
        }

        private void btnCreateClaims_Click(object sender, EventArgs e)
        {
            linePanel.SendClaim(ClaimType.Institutional, chkDelay.Checked);
        }

        /// <summary>
        /// The clicked button's Tag stores its chosen date as a DTime, or null when cleared. The
        /// dialog opens on the stored date or today, and UseEmpty lets the user pick no date.
        /// </summary>
        private void btnPDFilter_Click(object sender, EventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                var d = button.Tag as DTime;

                var f = new AskDate();
                f.Date = d ?? new DTime(DateTime.Now.Date);
                f.UseEmpty = true;

                if (f.ShowDialog() == DialogResult.OK)
                {
                    // Keeps only the date part of the chosen value, or clears the Tag when the
                    // dialog returns no date; the button text shows the date as MM/dd/yyyy with
                    // "/" separators.
                    button.Tag = f.Date == null ? null : new DTime(f.Date.Date.Date);
                    button.Text = DTime.ToMMddyyyy(f.Date, "/");
                }
            }
        }

        /// <summary>
        /// Any check-state change reloads the list, subject to the blocking guard in RefreshList.
        /// </summary>
        private void chkCancelled_CheckStateChanged(object sender, EventArgs e)
        {
            RefreshList();
        }

        /// <summary>
        /// The four handlers below pass true to the date-range service; the button11 to button14
        /// handlers make the same moves passing false.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            _dateRangeService.MoveMonthLeft(true);
        }

        private void button4_Click_1(object sender, EventArgs e)
        {
            _dateRangeService.MoveMonthRight(true);
        }

        private void button3_Click_1(object sender, EventArgs e)
        {
            _dateRangeService.MoveHalfMonthLeft(true);
        }

        private void button5_Click_1(object sender, EventArgs e)
        {
            _dateRangeService.MoveHalfMonthRight(true);
        }

        private void lstMedicaid_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            RefreshList();
        }

        /// <summary>
        /// Copies the select-all box's state into the check cell of every grid row, so unticking it
        /// clears every check.
        /// </summary>
        private void chkSelect_CheckedChanged(object sender, EventArgs e)
        {

            foreach (DataGridViewRow ro in gvServices.Rows)
                ro.Cells[cCheck.Index].Value = chkSelect.Checked;
        }

        /// <summary>
        /// Setting Checked to a value it already has raises no CheckedChanged event, so when the
        /// box is already ticked the rows are checked directly; otherwise ticking it runs
        /// chkSelect_CheckedChanged, which checks all rows.
        /// </summary>
        private void SelectAllServiceRows()
        {
            if (chkSelect.Checked)
            {
                foreach (DataGridViewRow ro in gvServices.Rows)
                    ro.Cells[cCheck.Index].Value = true;
            }
            else
                chkSelect.Checked = true;
        }

        private void button6_Click_1(object sender, EventArgs e)
        {

        }



        /// <summary>
        /// Imports report claim blocks parsed from clipboard text into billing.remittance_advice;
        /// the static DBTable is set before parsing and writing. Nothing happens when the clipboard
        /// holds no text.
        /// </summary>
        private void button9_Click_1(object sender, EventArgs e)
        {

            ReportClaim.DBTable = "billing.remittance_advice";

            if (Clipboard.ContainsText())
            {
                var l = Claiming.ReportClaimBlock.Parse(Clipboard.GetText());

                var conn = CMN.Adapt.Open;
                var tr = DB.BeginTransaction(conn);

                bool ok = true;

                string emsg = "";

                try
                {
                    foreach (var l1 in l)
                    {
                        // Each block inserts or updates itself on the shared transaction; the
                        // first false result stops the loop with the error text in emsg, so no
                        // later block is written and everything is rolled back.
                        ok = l1.DBInsertUpdate(conn, tr, ref emsg);
                        if (!ok) break;
                    }
                }
                catch (Exception ex)
                {

                    emsg = ex.Message;
                    ok = false;
                }
                if (ok)
                {
                    tr.Commit();
                }
                else
                {
                    tr.Rollback();
                    MessageBox.Show(emsg);
                }
            }
        }

        private void button8_Click_1(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Collects Medicaid/date pairs, finds the stored MMIS credential whose login matches,
        /// writes a 270 request file and starts the eligibility robot on it. Either an empty pair
        /// list or a missing credential stops the test with a message before any file is written.
        /// </summary>
        private void btnEligibilityRobotTest_Click(object sender, EventArgs e)
        {
            var idList = CreateEligibilityRequestDates();

            if (!idList.Any())
            {
                MessageBox.Show("No Medicaid IDs for eligibility request.");
                return;
            }

            var tpid = TELBELIA.EligibilityHelper.Engine.GetMMISPasswords(TELBELIA.ConnectConfig.ConnectToCloud).FirstOrDefault(x => x.Login == "YOUR_TPID");
            if (tpid == null)
            {
                MessageBox.Show("MMIS credentials not found for YOUR_TPID.");
                return;
            }

            var path = Create270File(idList);
            // The robot's result file is named result.txt and placed in the same folder as the
            // request file.
            var resultPath = Path.Combine(Path.GetDirectoryName(path), "result.txt");

            new EligibilityRobot().Start(new EligibilityRobotRequest
            {
                Login = tpid.Login,
                Password = tpid.Password,
                SecretCode = tpid.SecretCode,
                FilePath = path,
                ResultPath = resultPath,
                Headless = false
            });

            MessageBox.Show("Eligibility robot test started.");
        }

        /// <summary>
        /// Builds the Medicaid and date pairs for an eligibility request from whichever mode radio
        /// button is checked. With neither checked it returns an empty list, which the caller
        /// reports as having no ids.
        /// </summary>
        private List<KeyValuePair<string, DateTime>> CreateEligibilityRequestDates()
        {
            // On-date mode: with the text box empty it takes the Medicaid ids of the panel's
            // checked lines; otherwise it splits the text on space, semicolon and comma. Only
            // tokens exactly 12 characters long are kept, duplicates dropped, and each is paired
            // with the date part of dtpElig; e.g. a 12-character id followed by ", X" yields one
            // pair, since the empty token and "X" fail the length test.
            if (rbEligOnDate.Checked)
                return (string.IsNullOrEmpty(txtEligibilityMedicaid.Text) ? linePanel.CheckedLines.Values.Where(l => l.Medicaid.Length == 12).Select(l => l.Medicaid).Distinct().ToList() :
                                                          txtEligibilityMedicaid.Text.Split(' ', ';', ',').Where(x => x.Length == 12).Distinct().ToList()).Select(s => new KeyValuePair<string, DateTime>(s, dtpElig.Value.Date)).ToList();
            // Service-dates mode hands all checked lines to the eligibility facade, which builds
            // the pairs itself.
            if (rbEligOnServiceDates.Checked)
                return EligibilityFacade.Instance.GetDataForEligibilityRequest(linePanel.CheckedLines.Values.ToList());

            return new List<KeyValuePair<string, DateTime>>();
        }

        private void button12_Click(object sender, EventArgs e)
        {
            _dateRangeService.MoveMonthLeft(false);
        }

        private void button13_Click_1(object sender, EventArgs e)
        {
            _dateRangeService.MoveMonthRight(false);
        }

        private void button11_Click(object sender, EventArgs e)
        {
            _dateRangeService.MoveHalfMonthLeft(false);
        }

        private void button14_Click(object sender, EventArgs e)
        {
            _dateRangeService.MoveHalfMonthRight(false);
        }



        /// <summary>
        /// Imports one or more remittance files chosen by the user into billing.icn_claims_ra, each
        /// file on its own progress form and its own transaction. A file whose text does not begin
        /// with "ISA", in any case, is skipped without a message.
        /// </summary>
        private void button15_Click(object sender, EventArgs e)
        {
            RAClaim.DBTable = "billing.icn_claims_ra";

            openFile.InitialDirectory = @"c:\kdcdata\billingcenter\ra";
            openFile.RestoreDirectory = true;
            openFile.Multiselect = true;

            if (openFile.ShowDialog() == DialogResult.OK && openFile.FileNames.Length > 0)
            {
                int i = 1;

                foreach (var s in openFile.FileNames)
                {
                    var form = new Utils.UI.ProgressForm();
                    form.SetTitle("Processing Remittances");

                    form.Show();
                    form.SetText($"Processing: {i} file from {openFile.FileNames.Length}");

                    i++;

                    var txt = File.ReadAllText(s);
                    if (txt.ToUpper().StartsWith("ISA"))
                    {
                        var p = new Parser(txt);

                        if (p.Parse())
                        {
                            var conn = CMN.Adapt.Open;
                            // One transaction per file, so files processed earlier stay committed
                            // when a later one fails.
                            var tr = DB.BeginTransaction(conn);

                            bool ok = true;

                            string emsg = "";

                            foreach (var tran in p.RAList.Transactions)
                            {
                                if (form.NeedToStop)
                                    break;

                                // The progress range is reset for each transaction to cover its
                                // claim count, so the bar restarts for every transaction in the
                                // file.
                                form.SetRange(1, tran.Claims.Count);
                                int j = 1;

                                foreach (var it in tran.Claims)
                                {
                                    System.Windows.Forms.Application.DoEvents();
                                    // A stop request ends the loops with ok still true, so the
                                    // claims already written are committed below.
                                    if (form.NeedToStop)
                                    {
                                        form.Stop();
                                        break;
                                    }
                                    form.SetProgress(j++);

                                    // One RA row per parsed claim: remark codes are joined with
                                    // "," while adjustment values and LQ entries are joined with
                                    // "; ". The RA date comes from the file header, not the claim.
                                    var rec = new RAClaim
                                    {
                                        MemberID = it.Medicaid,
                                        Provider = it.ProviderId,
                                        RaDate = p.RAList.Date,
                                        StartDate = new DTime(it.StartDate),
                                        ThroughDate = new DTime(it.EndDate),
                                        Amount = it.PaidAmount,
                                        ICN = it.ICN,
                                        Billed = it.BilledAmount,
                                        Status = it.ClaimStatus.ToString(),
                                        Remarks = string.Join(",", it.RemarkCodes.ToArray()),
                                        ClaimAdjustmentRemarks = string.Join("; ", it.ClaimAdjustmentValues.ToArray()),
                                        LQRemarks = string.Join("; ", it.LQList.ToArray()),
                                        ProcedureCode = it.ProcedureCode
                                    };
                                    // Inserts or updates the row on the file's transaction; a
                                    // false result carries the reason in emsg and ends both loops.
                                    ok = rec.DBInsertUpdate(conn, tr, ref emsg);

                                    if (!ok) break;
                                }
                                if (!ok)
                                    break;
                            }

                            if (ok)
                            {
                                tr.Commit();
                            }
                            else
                            {
                                tr.Rollback();
                                MessageBox.Show(emsg);
                            }

                            form.Stop();
                        }
                        else
                        {
                            MessageBox.Show("Unknown Error");
                        }
                    }

                    form.Stop();
                }
            }
        }

        private void button16_Click(object sender, EventArgs e)
        {
        }

        private void btnVoidCheckedLines_Click(object sender, EventArgs e)
        {
            linePanel.SendVoid();
        }

        private void button30_Click(object sender, EventArgs e)
        {
            linePanel.SetLabel();
        }

        private void linkCAS_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("http://www.wpc-edi.com/reference/codelists/healthcare/claim-adjustment-reason-codes/");
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("http://www.wpc-edi.com/reference/codelists/healthcare/remittance-advice-remark-codes/");
        }

        private void gvServices_RowHeaderMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {

        }

        private void button31_Click(object sender, EventArgs e)
        {
        }

        private void button32_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Lets the user pick X12 files and returns file path mapped to file text for those whose
        /// every transaction has the given type code. A file with no transactions passes, since
        /// TrueForAll is true on an empty list, and files not starting with "ISA" are left out of
        /// both counts.
        /// </summary>
        private Dictionary<string, string> PreParseFiles(string code)
        {
            Dictionary<string, string> err = new Dictionary<string, string>();
            Dictionary<string, string> ret = new Dictionary<string, string>();

            openFile.InitialDirectory = @"c:\kdcdata\x12";
            openFile.RestoreDirectory = true;
            openFile.Multiselect = true;

            if (openFile.ShowDialog() == DialogResult.OK && openFile.FileNames.Length > 0)
            {
                int i = 1;

                foreach (var s in openFile.FileNames)
                {
                    var form = new Utils.UI.ProgressForm();
                    form.SetTitle("Processing X12 Files");

                    form.Show();
                    form.SetText($"Processing: {i} file from {openFile.FileNames.Length}");
                    i++;

                    var txt = File.ReadAllText(s);
                    if (txt.ToUpper().StartsWith("ISA"))
                    {
                        var p = new X12Parser(txt);

                        if (p.Transactions.TrueForAll(t => t.Type == code))
                        {
                            ret.Add(s, txt);
                        }
                        else
                        {
                            err.Add(s, txt);
                        }
                    }

                    form.Stop();
                }
            }

            // One mismatching file rejects the whole selection: e.g. 2 matching and 1 wrong file
            // show "Wrong Files found: 1 from 3" and return an empty dictionary.
            if (err.Any())
            {
                MessageBox.Show($"Wrong Files found: {err.Count} from {ret.Count + err.Count}" + "\n" + string.Join("\n", err.Keys));
                return new Dictionary<string, string>();
            }
            return ret;
        }

        private void button33_Click(object sender, EventArgs e)
        {
        }

        private void button34_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Saves an 835 remittance: a header row, then detail rows in bulk, all on one transaction,
        /// and after commit a copy of the source file named by the new remittance id.
        /// </summary>
        private void SaveRemittance(X12Parser835 parser, string path)
        {
            int max = 100;
            var mes = string.Empty;

            Debug.Print("-------------\n" + path + "\n----------------\n");

            var rem = new Claiming.Remittance();
            rem.X12 = true;
            // UID is the file name after the last backslash of the path.
            rem.UID = path.Substring(path.LastIndexOf('\\') + 1);
            rem.Paid = parser.TotalAmount == null ? 0 : parser.TotalAmount.Value;
            // Both counts include only Processed claims, with a paid or billed amount above zero,
            // while Charged sums billed amounts over every claim whatever its status.
            rem.PaidCount = parser.Claims.Count(c => c.Status.Value == X12Parser835.Claim.Statuses.Processed && c.Paid.Value > 0);
            rem.ChargedCount = parser.Claims.Count(c => c.Status.Value == X12Parser835.Claim.Statuses.Processed && c.Billed.Value > 0);
            rem.Charged = parser.Claims.Sum(c => c.Billed.Value);

            rem.Date = parser.ProductionDate.Value.Date;

            var q = CMN.Adapt.Open;
            var tr = DB.BeginTransaction(q);
            // DBSave must succeed before details are built, because each detail takes its
            // RemittanceId from rem.Id.
            var ok = rem.DBSave(q, tr, ref mes);

            if (ok)
            {
                var recs = new System.Collections.Generic.List<CMN.Record>();

                foreach (var c in parser.Claims)
                {
                    // A claim without payment lines gets one claim-level detail whose line fields
                    // are null or zero; otherwise each payment becomes a detail with its own
                    // charged and paid amounts, codes, units and service date.
                    if (c.Payments == null)
                    {
                        var re = new Claiming.RemittanceDetail
                        {
                            RemittanceId = (int)rem.Id,
                            Status = (int)c.Status.Value,
                            ControlNumber = c.ControlNumber,
                            Medicaid = c.Medicaid,
                            TrackNumber = c.TrackNumber,
                            Provider = c.Provider,
                            Charged = c.Billed.Value,
                            Paid = c.Paid.Value,
                            MOA = c.MOA,
                            ProcedureCode = null,
                            Modifier = null,
                            Units = 0,
                            OriginalProcedureCode = null,
                            OriginalModifier = null,
                            Originalunits = 0,
                            ServiceDate = null,
                            LineControl = null,
                            CAS = null,
                            Remarks = null,
                            Adjusted = null
                        };

                        recs.Add(re);
                    }
                    else
                        foreach (var p in c.Payments)
                        {
                            var re = new Claiming.RemittanceDetail
                            {
                                RemittanceId = (int)rem.Id,
                                Status = (int)c.Status.Value,
                                ControlNumber = c.ControlNumber,
                                Medicaid = c.Medicaid,
                                TrackNumber = c.TrackNumber,
                                Provider = c.Provider,
                                Charged = p.Charged.Value,
                                Paid = p.Paid.Value,
                                MOA = c.MOA,
                                ProcedureCode = p.ProcedureCode,
                                Modifier = p.ProcedureModifier,
                                Units = p.Units,
                                OriginalProcedureCode = p.OriginalProcedureCode,
                                OriginalModifier = p.OriginalProcedureModifier,
                                Originalunits = p.OriginalUnits,
                                ServiceDate = p.Date.Value.Date,
                                LineControl = p.LineControl,
                                CAS = string.Join(",", p.CAS.Select(s => s.Reason)),
                                Remarks = string.Join(",", p.RemarkCodes),
                                Adjusted = c.Adjusted
                            };

                            recs.Add(re);
                        }
                }

                var queries = new System.Collections.Generic.List<string>();

                // Splits the details into insert queries of at most max rows each; e.g. 250
                // details give three queries of 100, 100 and 50 rows.
                while (recs.Any())
                {
                    var list = recs.Take(max).ToList();
                    queries.Add(SqlFormat.InsertBulkQuery(Claiming.RemittanceDetail.DBTable, list));
                    recs.RemoveAll(list.Contains);
                }

                var i = 0;

                var form = new Utils.UI.ProgressForm();
                form.SetTitle("Save transactions");
                form.SetRange(0, queries.Count);
                form.Show();

                // All detail queries run on the header's transaction; the first exception stops
                // the loop and sets ok false, so the header is rolled back too.
                try
                {
                    foreach (var s in queries)
                    {
                        form.SetProgress(i++);
                        DB.Command(s, q, tr).ExecuteNonQuery();
                    }
                    ok = true;
                }
                catch (Exception ex)
                {
                    mes = ex.Message;
                    ok = false;
                }

                form.Stop();

            }

            if (ok)
            {
                // The file copy happens only after commit, so a failure while copying does not
                // undo the saved remittance.
                tr.Commit();

                var dir = "c:\\kdcdata\\ra";

                // Creating an existing folder does nothing, so this is needed only the first time.
                Directory.CreateDirectory(dir);
                dir += string.Format("\\{0}.txt", rem.Id);

                File.Copy(path, dir);
            }
            else
            {
                tr.Rollback();
                MessageBox.Show(path + "\n" + mes);
            }
        }

        /// <summary>
        /// Stores remittance error codes from a code-to-description map, skipping any code already
        /// stored. Existing codes are read first, then the rest are saved without ids on one
        /// transaction, rolled back with a message if saving throws.
        /// </summary>
        private void SaveErrors(Dictionary<string, string> errList)
        {
            var errs = errList.Select(s => new RAError { Code = s.Key, Description = s.Value }).ToList();

            var exs = RAErrorFacade.Instance.List(CMN.Adapt.Open, null);

            // Codes match by exact string comparison; since the input is dictionary keys, each new
            // code appears at most once.
            errs.RemoveAll(c => exs.Any(t => t.Code == c.Code));

            if (errs.Any())
            {
                var q = CMN.Adapt.Open;
                var tr = DB.BeginTransaction(q);
                try
                {
                    SaverWC.FastSaveWithoutId(errs, q, tr, 100);
                    tr.Commit();
                }
                catch (Exception e)
                {
                    tr.Rollback();
                    MessageBox.Show(e.Message);
                }

            }

        }
    }
}
