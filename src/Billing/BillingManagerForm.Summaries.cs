/*
 * Builds reports and runs maintenance actions from a billing form's menus, tabs and buttons. The
 * summary exports group the service lines in linePanel by Medicaid, CPT and Provider, or write one
 * row per line, and produce CSV text through CsvExport. That text is saved either to a fixed
 * folder or to a path the user picks. Other handlers clear facade caches, refresh the panel of the
 * tab being shown, and recalculate ICD text for lines. Some import service or remittance data for
 * the period in _screenService and then call ChangeDate to reload. Database work in every handler
 * here goes through the connection from Adapt.Open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DBMapper;
using Utils.UI;
using System.IO;
using TELBELIA.DomainModel.Billing;
using TELBELIA.EligibilityHelper;
using TELBELIA.Persistence.Common;
using TELBELIA.Persistence.Billing;
using System.Data;
using TELBELIA.Robots;
using Common;
using CMN;

namespace Billing
{
    public partial class BillingManagerForm : Form
    {
        /// <summary>
        /// Writes a 19-column summary with one row per Medicaid, CPT and Provider group, under a
        /// timestamped name in a fixed folder. For example, three lines sharing those keys with 2,
        /// 3 and 1 units give one row with Count 3 and Units 6.
        /// </summary>
        private void servicesSummaryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The anonymous-type key compares its three fields by value, so lines with equal
            // values fall into the same group.
            var q = linePanel.Lines.GroupBy(c => new { c.Medicaid, c.CPT, c.Provider });
            List<List<string>> list = new List<List<string>>();
            foreach (var i in q)
            {
                // Every group GroupBy yields has at least one line, so First always succeeds; the
                // name shown is the first line's.
                var name = i.First().FullName;
                var itemCount = i.Count();
                // Distinct collapses lines that share a PAItem, by that type's equality, so each
                // authorization appears once in the PA columns.
                var paLines = i.Where(s => s.PAItem != null).Select(s => s.PAItem).Distinct().ToList();
                // Lines without a PA feed only the "No PA" date-range column.
                var withoutPa = i.Where(s => s.PAItem == null).ToList();
                var UnitsSum = i.Sum(s => s.Units);
                var ToBillSum = i.Sum(s => s.ToBill);
                var PaidSum = i.Sum(s => s.Paid);
                var programs = i.Select(s => s.ProgramType).Distinct().ToList();
                // Lines whose rate modifier is null or empty add nothing; the remaining distinct
                // modifiers are joined with commas.
                var modifiers = i.Where(s => !String.IsNullOrEmpty(s.CalculatedRate.Modifier)).Select(s => s.CalculatedRate.Modifier).Distinct().ToList();
                List<string> row = new List<string>();
                // The row number is 1-based and follows insertion order: the first group gets "1",
                // the second "2".
                row.Add(Convert.ToString(list.Count + 1));
                row.Add(name);
                row.Add(i.Key.Medicaid);
                row.Add(i.Key.Provider);
                row.Add(i.Key.CPT.ToString());
                row.Add(String.Join(",", modifiers));
                row.Add(itemCount.ToString());
                row.Add(UnitsSum.ToString());
                // Sums are rounded to two places and prefixed with a dollar sign, so 10.456
                // becomes "$10.46".
                row.Add("$" + Math.Round(ToBillSum, 2));
                row.Add("$" + Math.Round(PaidSum, 2));
                row.Add(String.Join(" | ", programs.Select(s => s.ToString())));
                // Empty value that fills the "Last Lock-In Provider" column, keeping later values
                // aligned with their headers.
                row.Add("");
                row.Add(String.Join(" | ", paLines.Select(s => s.PA + "(" + s.StartDate.IntervalTextEx(s.EndDate) + ")")));
                row.Add(String.Join(" | ", paLines.Select(s => s.CPT)));
                row.Add(String.Join(" | ", paLines.Select(s => s.ProviderName)));
                // Earliest to latest service date among lines without a PA; empty when every line
                // in the group has one.
                row.Add(withoutPa.Any() ? withoutPa.Min(s => s.ServiceDate).IntervalTextEx(withoutPa.Max(s => s.ServiceDate)) : String.Empty);
                // The ICD and error columns come only from the group's first line, not from all of
                // its lines.
                ServiceLine firstLine = i.Any() ? i.First() : null;
                row.Add(firstLine == null ? "" : (firstLine.ICDText ?? "").Replace("\n", ""));
                row.Add(firstLine == null ? "" : String.Join(" | ", firstLine.LastEOB ?? new List<string>()));
                // Each error code from LastEOB is looked up through RAErrorFacade, so descriptions
                // come out in the same order as the codes in the previous column.
                row.Add(firstLine == null ? "" : String.Join(" | ", (firstLine.LastEOB ?? new List<string>()).Select(s => RAErrorFacade.Instance.GetDescription(Adapt.Open, s))));
                list.Add(row);
            }
            // There are 19 headers, matching the 19 values added to each row above in the same
            // order; a change to one list needs the same change to the other.
            string[] headers = { "", "Name", "Medicaid", "ProviderId", "ProcedureCode", "Modifier", "Count", "Units", "To Bill", "Paid", "Programs", "Last Lock-In Provider", "PA Number/Date", "PA Codes", "PA Provider Name", "No PA", "ICD10", "Error Codes", "Error Description" };
            string content = CsvExport.Generate(list, ",", headers);
            // The name gets the current time as month, day, year, hour, minute and second, so
            // repeated exports in the same second share a name.
            CsvExport.Save("Summary " + DateTime.Now.ToString("MMddyyyyHHmmss"), content, true, @"c:\kdcdata\tmp");
        }

        private void resetRemittanceCacheToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }

        private void resetLastWeekClaimsToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }

        private void resetServicesToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Clears both the PA provider and the remittance error caches, doing what the two handlers
        /// below do separately.
        /// </summary>
        private void resetAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PAProviderFacade.Reset();
            RAErrorFacade.Instance.Reset();
        }

        private void resetRemittanceErrorsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RAErrorFacade.Instance.Reset();
        }

        private void resetPAListToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PAProviderFacade.Reset();
        }

        private void resetRatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }

        private void resetEligibilityToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }

        private void resetEligibilityToolStripMenuItem1_Click(object sender, EventArgs e)
        {
        }

        private void tabPage1_Click(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// Refreshes only the panel of the newly selected tab, so a panel's data is reloaded when
        /// it is shown rather than kept current in the background.
        /// </summary>
        private void tab_Selected(object sender, TabControlEventArgs e)
        {
            if (tab.SelectedTab == tabPayments)
            {
                paymentsPanel.Refresh();
            }
            else if (tab.SelectedTab == tabPA)
            {
                paPanel.Refresh();
            }
            else if (tab.SelectedTab == tabServiceGroup)
            {
                // The group filter on linePanel is cleared before the group panel refreshes, so
                // the refresh does not run under a stale filter.
                linePanel.ResetGroupFilter();
                lineGroupPanel.Refresh();
            }
            else if (tab.SelectedTab == tabUnits)
            {
                unitsPanel.Refresh();
            }
            else if (tab.SelectedTab == tbBillStat)
            {
                billStatPanel.Refresh();
            }
        }

        private void downloadBillingResultsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Downloads billing results over the form's httpconn_ connection, passing null for the
            // two remaining arguments.
            Engine.DownloadResults(httpconn_, null, null);
        }

        /// <summary>
        /// Recalculates ICD text and first ICD for every loaded line whose Medicaid id appears
        /// among the checked lines, including unchecked lines with the same id. Nothing happens
        /// when no line is checked.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            List<string> medicaids = linePanel.CheckedLines.Values.Select(s => s.Medicaid).Distinct().ToList();
            if (medicaids.Any())
            {
                try
                {
                    // Approval status for these Medicaid ids is reset before recalculation, so the
                    // calculations below do not read the old status.
                    ICD10ApproveStatusFacade.Instance.Reset(Adapt.Open, medicaids);
                    foreach (var l in linePanel.AllLines.Where(c => medicaids.Contains(c.Value.Medicaid)))
                    {
                        // If any step throws, the loop stops; lines already handled keep their new
                        // values and the rest keep the old ones.
                        l.Value.ICDText = ServiceLineFacade.Instance.CalculateICDText(l.Value, Adapt.Open);
                        l.Value.FirstICD = ServiceLineFacade.Instance.CalculateFirstICD(l.Value, Adapt.Open);
                        // Redraws the line in the grid by its key so the new ICD values appear on
                        // screen.
                        linePanel.FillLine(l.Key);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

        }

        private void recentRAErrorsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RAErrorFacade.Instance.ImportRecentErrors(Adapt.Open);
        }

        /// <summary>
        /// Loads original services for the screen period, imports them, then reloads the screen. If
        /// the load fails, the progress form is stopped and the handler returns without importing
        /// or reloading. If the import fails, the error is shown and the handler still stops
        /// progress and calls ChangeDate.
        /// </summary>
        private void updateServicesSummaryForPeriodToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DateTime from = _screenService.From;
            DateTime to = _screenService.To;

            IDbConnection conn = Adapt.Open;

            var origData = new List<ServiceItem>();
            var progress = new ProgressForm();
            try
            {
                // Only the date part is passed in, though String.Format still prints it with the
                // culture's default date-and-time format.
                progress.SetText(String.Format("Load original services between {0} and {1}", from.Date, to.Date));
                progress.Show();
                origData = ServiceItemFacade.Instance.GetOriginalServices(from, to, conn, progress);
            }
            catch (Exception ex)
            {
                progress.Stop();
                MessageBox.Show("Can't load original services\n" + ex.Message);
                return;
            }
            // The import gets the progress form opened for the load, and the form is stopped only
            // after the import finishes or fails; ChangeDate then reloads the screen for the period.
            try
            {
                ServiceLineFacade.Instance.ImportServicesData(origData, from, to, conn, progress);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            progress.Stop();

            ChangeDate();
        }

        /// <summary>
        /// Imports remittance data for the screen period with the fixed argument 1, then reloads.
        /// No exception is caught here, so a failed import skips ChangeDate.
        /// </summary>
        private void updateRASummaryForPeriodToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DateTime from = _screenService.From;
            DateTime to = _screenService.To;
            IDbConnection conn = Adapt.Open;

            ServiceLineFacade.Instance.ImportRemittanceData(from, to, conn, 1);

            ChangeDate();
        }

        private void chkSkipFirstdiagnosis_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Writes one 11-column row per line in linePanel to a file the user names. On OK the file
        /// is written and its folder is opened through the shell.
        /// </summary>
        private void printCurrentClaimsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            List<List<string>> list = new List<List<string>>();
            foreach (var line in linePanel.Lines)
            {
                List<string> row = new List<string>();
                row.Add(Convert.ToString(list.Count + 1));
                row.Add(line.FullName);
                row.Add(line.Medicaid);
                row.Add(line.ServiceDate.ToMMddyyyy("/"));
                row.Add(line.Provider);
                row.Add(line.Units.ToString());
                row.Add(line.ToBill.ToString());
                row.Add(line.Paid.ToString());
                row.Add(line.ClaimsInfo);
                // Builds a schedule string from each daily plan entry's units. Entries of 2 and 4
                // units give "2U | 4U"; a null DailyPlan leaves it empty.
                var schedule = "";
                if (line.DailyPlan != null)
                {
                    foreach (var l in line.DailyPlan)
                    {
                        if (schedule.Length > 0)
                        {
                            schedule += " | ";
                        }
                        schedule += (l.Units + "U");
                    }
                }
                row.Add(schedule);
                row.Add(line.Status.Message);
                list.Add(row);
            }
            List<List<string>> list2 = new List<List<string>>();
            var fileDate = DateTime.Now.Date;
            string[] headers2 = { "", "Name", "Medicaid", "Date", "Provider", "Units", "To Bill", "Paid", "Statuses", "Schedule", "Info" };
            // Copies positions 0 to 10 of each row, exactly the 11 values added above, which line
            // up with the 11 headers in headers2.
            for (int i = 0; i < list.Count(); i++)
                list2.Add(new List<string> { 
                    list[i][0], 
                    list[i][1], 
                    list[i][2], 
                    list[i][3], 
                    list[i][4], 
                    list[i][5], 
                    list[i][6], 
                    list[i][7], 
                    list[i][8], 
                    list[i][9], 
                    list[i][10] 
                });
            string content = CsvExport.Generate(list2, ",", headers2);
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "CSV files | *.csv";
            saveFileDialog1.RestoreDirectory = false;
            // The suggested name adds today's date as month, day and year, for example "Current
            // claims" followed by eight digits.
            saveFileDialog1.FileName = String.Format("Current claims{0:MMddyyyy}.csv", fileDate);
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                File.WriteAllText(saveFileDialog1.FileName, content);
                System.Diagnostics.Process.Start(Path.GetDirectoryName(saveFileDialog1.FileName));

            }
        }

        /// <summary>
        /// Uses the same grouping and column order as the services summary above, but stops after
        /// the ICD10 column (17 columns, no error columns) and lets the user choose where to save.
        /// </summary>
        private void printServicesSummaryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var q = linePanel.Lines.GroupBy(c => new { c.Medicaid, c.CPT, c.Provider });
            List<List<string>> list = new List<List<string>>();
            foreach (var i in q)
            {
                var name = i.First().FullName;
                var itemCount = i.Count();
                var paLines = i.Where(s => s.PAItem != null).Select(s => s.PAItem).Distinct().ToList();
                var withoutPa = i.Where(s => s.PAItem == null).ToList();
                var UnitsSum = i.Sum(s => s.Units);
                var ToBillSum = i.Sum(s => s.ToBill);
                var PaidSum = i.Sum(s => s.Paid);
                var programs = i.Select(s => s.ProgramType).Distinct().ToList();
                var modifiers = i.Where(s => !String.IsNullOrEmpty(s.CalculatedRate.Modifier)).Select(s => s.CalculatedRate.Modifier).Distinct().ToList();
                List<string> row = new List<string>();
                row.Add(Convert.ToString(list.Count + 1));
                row.Add(name);
                row.Add(i.Key.Medicaid);
                row.Add(i.Key.Provider);
                // CPT is added here as it stands, while the fixed-folder summary converts it with
                // ToString.
                row.Add(i.Key.CPT);
                row.Add(String.Join(",", modifiers));
                row.Add(itemCount.ToString());
                row.Add(UnitsSum.ToString());
                row.Add("$" + Math.Round(ToBillSum, 2));
                row.Add("$" + Math.Round(PaidSum, 2));
                row.Add(String.Join(" | ", programs.Select(s => s.ToString())));
                row.Add("");
                row.Add(String.Join(" | ", paLines.Select(s => s.PA + "(" + s.StartDate.IntervalTextEx(s.EndDate) + ")")));
                row.Add(String.Join(" | ", paLines.Select(s => s.CPT)));
                row.Add(String.Join(" | ", paLines.Select(s => s.ProviderName)));
                row.Add(withoutPa.Any() ? withoutPa.Min(s => s.ServiceDate).IntervalTextEx(withoutPa.Max(s => s.ServiceDate)) : String.Empty);
                // ICD text comes from the group's first line, with newline characters removed so
                // it stays on one CSV line.
                row.Add((i.First().ICDText ?? "").Replace("\n", ""));
                list.Add(row);
            }
            List<List<string>> list2 = new List<List<string>>();
            var fileDate = DateTime.Now.Date;
            string[] headers2 = { "", "Name", "Medicaid", "ProviderId", "ProcedureCode", "Modifier", "Count", "Units", "To Bill", "Paid", "Programs", "Last Lock-In Provider", "PA Number/Date", "PA Codes", "PA Provider Name", "No PA", "ICD10" };
            // Copies positions 0 to 16, the 17 values each row holds, in the same order as the 17
            // headers.
            for (int i = 0; i < list.Count(); i++)
                list2.Add(new List<string> { 
                    list[i][0], 
                    list[i][1], 
                    list[i][2], 
                    list[i][3], 
                    list[i][4], 
                    list[i][5], 
                    list[i][6], 
                    list[i][7], 
                    list[i][8], 
                    list[i][9], 
                    list[i][10],
                    list[i][11],
                    list[i][12],
                    list[i][13],
                    list[i][14],
                    list[i][15],
                    list[i][16] 
                });
            string content = CsvExport.Generate(list2, ",", headers2);
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "CSV files | *.csv";
            saveFileDialog1.RestoreDirectory = false;
            saveFileDialog1.FileName = String.Format("Services summary{0:MMddyyyy}.csv", fileDate);
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                File.WriteAllText(saveFileDialog1.FileName, content);
                System.Diagnostics.Process.Start(Path.GetDirectoryName(saveFileDialog1.FileName));
            }
        }

        private void teGroupFilter_DoubleClick(object sender, EventArgs e)
        {
            // Switches the tab control to the service group tab.
            tab.SelectedTab = tabServiceGroup;
        }

        private void teGroupFilter_TextChanged(object sender, EventArgs e)
        {

        }

        private void chkX12_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void testToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens in a fixed folder, allows selecting several files, and restores the working
            // directory after the dialog closes.
            openFile.InitialDirectory = @"c:\kdcdata\rapdf";
            openFile.RestoreDirectory = true;
            openFile.Multiselect = true;
            if (openFile.ShowDialog() == DialogResult.OK)
            {
                if (openFile.FileNames.Length > 0)
                {
                    int counter = 1;
                    foreach (var fileName in openFile.FileNames)
                    {

                        // Only names ending in ".pdf", in any letter case, are parsed; the counter
                        // counts only the files that are parsed.
                        if (fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        {

                            List<string> pdfText = new List<string>();
                            var prog = new ProgressForm();
                            prog.SetTitle("Processing pdf Files");
                            prog.Show();
                            // The total shown is the count of all selected names, including any
                            // not ending in ".pdf", so the last file parsed can show a number
                            // below that total.
                            prog.SetText(String.Format("Processing: {0} file from {1}", counter, openFile.FileNames.Length));
                            counter++;
                            // Each PDF gets its own progress form, which is stopped once text
                            // extraction ends and before parsing starts.
                            iTextSharp.text.pdf.PdfReader reader = new iTextSharp.text.pdf.PdfReader(fileName);
                            // Pages are read in order from 1 through NumberOfPages, so each page's
                            // text sits at index page minus one in pdfText.
                            for (int page = 1; page <= reader.NumberOfPages; page++)
                            {
                                string text = iTextSharp.text.pdf.parser.PdfTextExtractor.GetTextFromPage(reader, page);
                                pdfText.Add(text);

                            }
                            reader.Close();
                            prog.Stop();
                            // The parser gets the text of every page in page order, after the
                            // reader is closed and the progress form is stopped.
                            new X12N.TestRAPdfParser(pdfText).Parse();
                        }
                    }
                }
            }
        }

        private void exportCommonClientsToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }
    }

}
