/*
 * Imports remittance advice and eligibility data into the billing database and handles several
 * button and menu commands on the billing manager form. PDF remittance files are read page by page
 * with iTextSharp and parsed by RemittancePdfParser, and the parsed claims go to SaveRemittance,
 * which writes one header and its claim lines in a single transaction. X12 835 files are parsed by
 * X12Parser835. X12 271 files become Eligibility rows, which are upserted and then copied onto
 * client records by one SQL update in the same transaction. A robot-driven eligibility check sends
 * its output folder to a web API once the robot reports it is done. Other handlers approve ICD-10
 * codes for checked service lines, tick grid rows above or below the selection, and preview a
 * report.
 */
using CMN;
using DBMapper;
using iTextSharp.text.pdf.parser;
using TELBELIA;
using TELBELIA.API;
using TELBELIA.DomainModel.Billing;
using TELBELIA.EligibilityHelper;
using TELBELIA.DomainModel.Billing.Report;
using TELBELIA.Persistence;
using TELBELIA.Persistence.Billing;
using TELBELIA.Robots;
using TELBELIA.Robots.Eligibility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.XPath;
using Utils;
using Utils.UI;
using X12N;

namespace Billing
{
    public partial class BillingManagerForm : Form
    {
        /// <summary>
        /// Builds the remittance header from the claim totals. Paid and PaidCount cover only PAID
        /// or VOID claims, and Charged and ChargedCount cover only claims billed above zero. For
        /// example, claims PAID 12.50, VOID 0 and DENIED with 30 billed give PaidCount 2 and Paid
        /// 12.50. The PAID and VOID claims are read with TotalPaid.Value, so they must carry a paid
        /// amount. This happens before the try block.
        /// </summary>
        private void SaveRemittance(List<X12N.ClaimLine> claims, DateTime issueDate, string path)
        {
            Debug.Print("-------------\n" + path + "\n----------------\n");
            RemittanceAdvice r = new RemittanceAdvice
            {
                Paid = (float)Math.Round(claims.Where(c => c.Status == "PAID" || c.Status == "VOID").Sum(c => c.TotalPaid.Value), 2),
                PaidCount = claims.Count(c => c.Status == "PAID" || c.Status == "VOID"),

                ChargedCount = claims.Count(c => c.Billed > 0),
                Charged = (float)Math.Round(claims.Where(c => c.Billed > 0).Sum(c => c.Billed.Value), 2),
                RADate = issueDate.Date,
            };
            // The connection and transaction are opened before the try, so the catch block can
            // roll back the header and the lines together.
            IDbConnection db = Adapt.Open;
            IDbTransaction tr = DB.BeginTransaction(db);
            try
            {
                // The header is saved first because each line copies r.Id after this call.
                RemittanceAdviceFacade.Instance.Save(db, tr, r);
                List<RALine> lines = new List<RALine>();
                foreach (X12N.ClaimLine x in claims)
                {
                    // ICN must parse as an unsigned number, or the conversion throws and the catch
                    // rolls everything back. An empty Adjusted becomes null. ICD takes the text
                    // after the first underscore of PatientNumber, so "12345_F32.9" gives "F32.9",
                    // and a value with no underscore gives an empty string.
                    RALine l = new RALine
                    {
                        RemittanceId = r.Id,
                        Status = x.Status,
                        Medicaid = x.MemberId,
                        ICN = Convert.ToUInt64(x.ICN),
                        Adjusted = string.IsNullOrEmpty(x.Adjusted) ? null : (ulong?)Convert.ToInt64(x.Adjusted),
                        Provider = x.Provider,
                        Charged = x.Billed.Value,
                        Paid = x.TotalPaid.Value,
                        ProcedureCode = x.Proc,
                        Modifier = x.M1,
                        Units = x.UnitsBilled ?? 0,
                        ServiceDate = x.FromDTE.Value.Date,
                        EOB = string.Join(",", x.EOBS),
                        Remarks = string.Join(",", x.Remarks),
                        AdjustmentReason = x.AdjustmentReason,
                        ICD = x.PatientNumber.Contains("_") ? x.PatientNumber.Substring(x.PatientNumber.IndexOf('_') + 1) : "",
                        PA = x.PAuthNo,
                    };
                    // A line with a blank status takes the status of the line before it, so PAID,
                    // "", "" stores PAID three times. A blank on the first line stays null because
                    // LastOrDefault returns null on an empty list.
                    if (string.IsNullOrEmpty(l.Status))
                        l.Status = lines.LastOrDefault()?.Status;

                    lines.Add(l);
                }

                // The lines are written in bulk inside the same transaction. The commit comes only
                // after both writes, so a failure here also undoes the header.
                SaverWC.FastSaveWithoutId(lines, db, tr);
                tr.Commit();
                MessageBox.Show("Import Complete");
            }
            catch (Exception err)
            {
                // The exception is not rethrown, so a caller looping over several files moves on
                // to the next one.
                tr.Rollback();
                MessageBox.Show(err.Message);
            }
        }

        private void button38_Click(object sender, EventArgs e)
        {
            Engine.ShowAllMMISPasswords();
        }
        private void button9_Click(object sender, EventArgs e)
        {
            // Collects distinct pairs of first ICD code and Medicaid number from the checked lines
            // dated on or after the ICD-10 cutoff and submits them with the flag false. Unlike the
            // handler at button41, it does not drop lines with an empty FirstICD.
            var icd10 = linePanel.CheckedLines.Values.Where(s => s.ServiceDate >= ServiceItemFacade.ICD10Date)
                .Select(s => new KeyValuePair<string, string>(s.FirstICD, s.Medicaid)).Distinct().ToList();
            if (icd10.Any())
            {
                try
                {
                    ICD10ApproveStatusFacade.Instance.Add(Adapt.Open, icd10, false);
                    // reload fix ICDText
                    foreach (var s in linePanel.AllLines.Where(c => c.Value.FirstICD != null && icd10.Any(i => i.Key == c.Value.FirstICD && i.Value == c.Value.Medicaid)))
                    {
                        // The loop selects lines by their current FirstICD over all lines, not
                        // only checked ones, so an unchecked line with the same code and member is
                        // refreshed too. ICDText is recalculated before FirstICD replaces the
                        // value that matched.
                        s.Value.ICDText = ServiceLineFacade.Instance.CalculateICDText(s.Value, Adapt.Open);
                        s.Value.FirstICD = ServiceLineFacade.Instance.CalculateFirstICD(s.Value, Adapt.Open);
                        linePanel.FillLine(s.Key);
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is shown. Lines refreshed before the failure keep their new
                    // values.
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private void button39_Click(object sender, EventArgs e)
        {
            GetPA();
        }

        private void button40_Click(object sender, EventArgs e)
        {
        }

        private void button41_Click(object sender, EventArgs e)
        {
            // Does the same as button9, but it skips lines with an empty FirstICD and submits the
            // pairs with the flag true.
            var icd10 = linePanel.CheckedLines.Values.Where(s => s.ServiceDate >= ServiceItemFacade.ICD10Date && !string.IsNullOrEmpty(s.FirstICD))
                .Select(s => new KeyValuePair<string, string>(s.FirstICD, s.Medicaid)).Distinct().ToList();
            if (icd10.Any())
            {
                try
                {
                    ICD10ApproveStatusFacade.Instance.Add(Adapt.Open, icd10, true);
                    // reload fix ICDText
                    foreach (var s in linePanel.AllLines.Where(c => c.Value.FirstICD != null && icd10.Any(i => i.Key == c.Value.FirstICD && i.Value == c.Value.Medicaid)))
                    {
                        s.Value.ICDText = ServiceLineFacade.Instance.CalculateICDText(s.Value, Adapt.Open);
                        s.Value.FirstICD = ServiceLineFacade.Instance.CalculateFirstICD(s.Value, Adapt.Open);
                        linePanel.FillLine(s.Key);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private void button42_Click(object sender, EventArgs e)
        {
           
        }

        private void btnCopyMedicaids_Click(object sender, EventArgs e)
        {
        }

        private void chkSelectDown_CheckedChanged(object sender, EventArgs e)
        {
            // The first selected cell sets the anchor row. Rows from the anchor down to the last
            // row get the check state of this box, so an anchor at row 3 of 10 sets rows 3 to 9.
            // With no selection, nothing changes.
            DataGridViewCell firstSelected = gvServices.SelectedCells.Count > 0 ? gvServices.SelectedCells[0] : null;
            if (firstSelected != null)
            {
                foreach (DataGridViewRow r in gvServices.Rows)
                {
                    if (r.Index >= firstSelected.RowIndex)
                    {
                        r.Cells[cCheck.Index].Value = chkSelectDown.Checked;
                    }
                }
            }
        }

        private void chkSelectUp_CheckedChanged(object sender, EventArgs e)
        {
            // This mirrors the downward version, setting rows 0 through the anchor row inclusive.
            DataGridViewCell firstSelected = gvServices.SelectedCells.Count > 0 ? gvServices.SelectedCells[0] : null;
            if (firstSelected != null)
            {
                foreach (DataGridViewRow r in gvServices.Rows)
                {
                    if (r.Index <= firstSelected.RowIndex)
                    {
                        r.Cells[cCheck.Index].Value = chkSelectUp.Checked;
                    }
                }
            }
        }

        private void remittanceAdvicePDFToolStripMenuItem_Click(object sender, EventArgs e)
        {
            openFile.InitialDirectory = @"c:\kdcdata\rapdf";
            openFile.RestoreDirectory = true;
            openFile.Multiselect = true;
            if (openFile.ShowDialog() == DialogResult.OK)
            {
                if (openFile.FileNames.Length > 0)
                {
                    // i counts only the PDF files processed, while the total shown counts every
                    // selected name, including files that are not PDFs.
                    int i = 1;
                    // Only names ending in ".pdf", in any letter case, are imported. Each file is parsed
                    // and saved on its own, so an earlier file stays saved even if a later one fails.
                    foreach (var file in openFile.FileNames)
                        if (file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        {
                            List<string> texts = new List<string>();
                            // A new progress form is shown for each file and stopped once that
                            // file's pages are read.
                            ProgressForm f = new ProgressForm();
                            f.SetTitle("Processing pdf Files");
                            f.Show();
                            f.SetText(String.Format("Processing: {0} file from {1}", i, openFile.FileNames.Length));
                            i++;
                            var reader = new iTextSharp.text.pdf.PdfReader(file);
                            for (int page = 1; page <= reader.NumberOfPages; page++)
                            {
                                // The callback gives the extraction strategy a number taken from
                                // the page layout. It uses the first line that has both an "ICN"
                                // word and a "MEMBER" word and divides the horizontal gap between
                                // their starts by 15, so starts of 40 and 112 give 4.8. When no
                                // such line exists, it returns 4.8.
                                var res = new MySimpleTextExtractionStrategy(lines =>
                                {
                                    foreach (var line in lines)
                                    {
                                        var icn = line.Words.FirstOrDefault(x => x.Text == "ICN");
                                        if (icn != null)
                                        {
                                            var member = line.Words.FirstOrDefault(x => x.Text == "MEMBER");
                                            if (member != null)
                                                return (member.Start - icn.Start) / 15f;
                                        }
                                    }
                                    return 4.8f;
                                });
                                // One string is added per page, in page order, and the parser
                                // receives them together.
                                string currentText = PdfTextExtractor.GetTextFromPage(reader, page, res);
                                texts.Add(currentText);
                            }
                            // The reader is closed before parsing. An exception from reading or
                            // extraction is not caught here, and it skips the progress form's Stop
                            // call.
                            reader.Close();
                            f.Stop();

                            var ra = new RemittancePdfParser(texts);
                            ra.Parse();

                            // IssueDate.Value requires the parser to have found an issue date. The
                            // path is only printed to the debug output.
                            SaveRemittance(ra.Claims, ra.IssueDate.Value, file);

                            // SaveRemittance handles its own failures, so parser errors are saved
                            // whether or not the remittance import succeeded.
                            SaveErrors(ra.Errors);
                        }
                }
            }
        }

        private void remittanceAdviceX12ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Each entry pairs a key with file content. The key and the parsed 835 go to the
            // SaveRemittance overload that takes a parser.
            Dictionary<string, string> v = PreParseFiles("835");
            if (v.Any())
                foreach (var item in v)
                {
                    X12Parser835 parser = new X12Parser835(item.Value);
                    parser.Parse();

                    SaveRemittance(parser, item.Key);
                }
        }

        /// <summary>
        /// Collapses every run of spaces into one and trims the ends. The loop is needed because
        /// one Replace pass turns four spaces into two. A null or empty name is returned as it is.
        /// </summary>
        private static string fix_name(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;
            while (name.Contains("  "))
                name = name.Replace("  ", " ");
            name = name.Trim();
            return name;
        }
        private void eligibilityX12271ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            List<TELBELIA.DomainModel.Billing.Eligibility> eligibile = new List<TELBELIA.DomainModel.Billing.Eligibility>();
            Dictionary<string, string> v = PreParseFiles("271");
            if (v.Any())
                foreach (var item in v)
                {
                    X12Parser271 parser = new X12Parser271(item.Value);
                    parser.Parse();
                    foreach (X12Parser271.Client c in parser.Clients)
                    {
                        TELBELIA.DomainModel.Billing.Eligibility e1 = new TELBELIA.DomainModel.Billing.Eligibility
                        {
                            Member = c.Medicaid,
                            Address1 = c.Address,
                            Address2 = c.CountyCode,
                            LastName = fix_name(c.LastName),
                            FirstName = fix_name(c.FirstName),
                            MiddleName = fix_name(c.MiddleName),
                            City = c.City,
                            State = c.State,
                            Zip = c.Zip,
                            DOB = c.Birthday,
                            Codes = c.Codes,
                            Date = c.Date.Value,
                            Sex = c.Sex,

                        };
                        // Eligibility is true only when the client has an active MC record. The
                        // date starts as the client's own date and is replaced by the active
                        // record's start date, then by the inactive record's start date. When both
                        // records have start dates, the inactive one's date is kept while
                        // IsEligibile stays true.
                        var mcA = c.EBRecords.FirstOrDefault(s => s.IsActive && s.InsuranceTypeCode == "MC");
                        var mcI = c.EBRecords.FirstOrDefault(s => s.IsInactive && s.InsuranceTypeCode == "MC");
                        e1.IsEligibile = mcA != null;
                        if (mcA != null)
                        {
                            if (mcA.StartDate != null)
                            {
                                if (mcA.StartDate.Value != e1.Date)
                                {
                                    e1.Date = mcA.StartDate.Value;
                                }
                            }
                        }
                        if (mcI != null)
                        {
                            if (mcI.StartDate != null)
                            {
                                if (mcI.StartDate.Value != e1.Date)
                                {
                                    e1.Date = mcI.StartDate.Value;
                                }
                            }
                        }
                        eligibile.Add(e1);
                    }
                    Debug.Print("\n-------------\n-------------\n");
                }
            // The database is touched only when at least one client was parsed from the selected
            // files.
            if (eligibile.Any())
            {
                IDbConnection db = Adapt.Open;
                IDbTransaction t = db.BeginTransaction();
                try
                {
                    // New eligibility rows are inserted, and rows that clash on a unique key are
                    // updated in place.
                    SaverWC.FastInsertOnDuplicateUpdate(eligibile, db, t);
                    IDbCommand cmd1 = db.CreateCommand();
                    cmd1.Transaction = t;
                    // Runs inside the same transaction, so it sees the rows just upserted. Each
                    // client is joined to kdcbilling.vlasteligibility by Medicaid number and then
                    // to the eligibility row whose member and date match that row's lastdate.
                    // Because of the outer joins, a client with no match gets null eligible and
                    // eligibilitydate.
                    cmd1.CommandText = "update telbelia_global.client c left outer join kdcbilling.vlasteligibility le ON le.medicaid = c.medicaid left outer join kdcbilling.eligibility e on e.member = le.medicaid and e.date = le.lastdate set c.eligible = e.eligible, c.eligibilitydate = e.date";
                    cmd1.ExecuteNonQuery();
                    t.Commit();
                }
                catch (Exception err)
                {
                    t.Rollback();
                    MessageBox.Show(err.Message);
                }
            }
        }

        private void checkEligibilityToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The robot runs only when stored credentials exist for this exact login. Otherwise
            // the user is told and the handler returns.
            MMISCredential credentials = Engine.GetMMISPasswords(ConnectConfig.ConnectToCloud)
                .FirstOrDefault(x => x.Login == "TPID000000");

            if (credentials == null)
            {
                MessageBox.Show("MMIS credentials not found for TPID000000.");
                return;
            }

            CheckEligibilityRobot robot = new CheckEligibilityRobot();
            // Interlocked.Exchange lets only the first Done report start the import. The first
            // call swaps 0 for 1 and goes on, and any later or concurrent call sees 1 and returns.
            int importStarted = 0;
            robot.Start(new CheckEligibilityRobotRequest
            {
                Login = credentials.Login,
                Password = credentials.Password,
                SecretCode = credentials.SecretCode,
                Headless = false,
                ProgressChanged = context =>
                {
                    if (context?.Progress == null || !context.Progress.Done)
                        return;

                    if (Interlocked.Exchange(ref importStarted, 1) == 1)
                        return;

                    // The import runs on whatever thread raises the progress callback.
                    ImportCheckEligibilityFiles(CheckEligibilityRobot.GetFilesFolder(context.TaskFolder));
                }
            });
        }

        private void ImportCheckEligibilityFiles(string filesFolder)
        {
            try
            {
                // Posts the robot's files folder to the x12/import271 endpoint. A null result or
                // an empty message falls back to a generic completion text.
                Import271Response result = KDCAPIClient.Post<Import271Response>(new
                {
                    folder = filesFolder
                }, "x12/import271");
                // The message boxes are shown through BeginInvoke so they appear on the form's UI
                // thread, whichever thread called this method.
                BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(result == null || string.IsNullOrEmpty(result.message) ? "Check Eligibility import completed." : result.message);
                }));
            }
            catch (Exception ex)
            {
                BeginInvoke(new Action(() =>
                {
                    MessageBox.Show("Check Eligibility import failed.\r\n" + ex.Message);
                }));
            }
        }

        private void removeAllTasksToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string error = "";
            // The delete has no WHERE clause, so every row of billing__tasks is removed without
            // confirmation.
            httpconn_.Execute("delete from billing__tasks", null, ref error, false);
        }

        private void showPasswordsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Engine.ShowAllMMISPasswords();
        }

        private void cobRobotsCount_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void cASCodesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens the published list of claim adjustment reason codes in the default browser.
            Process.Start("http://www.wpc-edi.com/reference/codelists/healthcare/claim-adjustment-reason-codes/");
        }

        private void remarkCodesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens the published list of remittance advice remark codes in the default browser.
            Process.Start("http://www.wpc-edi.com/reference/codelists/healthcare/remittance-advice-remark-codes/");
        }

        private void monthlyStatisticsToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }

        private void monthlyStatisticsReportToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The report covers the screen service's From to To range. The two menu check states
            // are passed as display flags.
            BillingReport doc = new BillingReport(_screenService.From, _screenService.To, Adapt.Open, null,
                showBillableVisitsToolStripMenuItem.Checked, showVisitsCountToolStripMenuItem.Checked);
            doc.Preview();
        }
    }
}
