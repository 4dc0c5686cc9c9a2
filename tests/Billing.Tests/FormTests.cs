using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Common;
using TELBELIA.DomainModel.Billing;
using Xunit;
using static Ui;

public class FormTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test gets a
    /// fresh TestDb.Load and Enter and is closed with Leave.
    /// </summary>
    public FormTests()
    {
        TestDb.Load();
        Enter();
    }

    public void Dispose() => Leave();

    [Fact]
    public void RefreshShowsTheLinesOfThePeriod()
    {
        var day = new DateTime(2031, 1, 10);
        // Going by the later asserts, each Line row shown in these tests carries 4 units and $20
        // to bill.
        Line("RF0000000001", day);
        Line("RF0000000002", day.AddDays(1), "P2");
        // Forty days on, this line falls outside the five-day period and must not be listed.
        Line("RF0000000003", day.AddDays(40));
        Run(ui =>
        {
            ui.Refresh(day, day.AddDays(5));
            Assert.Equal(new[] { "RF0000000001", "RF0000000002" }, Medicaids(ui));
            // The form title counts the rows found.
            Assert.Equal("Found: 2", ui.Form.Text);
            Assert.Equal("Billable", ui.Cell(0, "cStatus"));
            // Two billable lines at $20 each make the $40.
            Assert.Equal("Claimable: $40", ui.Get<Label>("lblClaimable").Text);
            // Press takes the column first, then the row: this presses column 0 of row 1. Row 0
            // keeps a null check cell, and a second press clears the check again.
            Press(ui.Grid, 0, 1);
            Assert.Equal(new object[] { null, true }, new[] { ui.Grid["cCheck", 0].Value, ui.Grid["cCheck", 1].Value });
            Press(ui.Grid, 0, 1);
            Assert.Equal(false, ui.Grid["cCheck", 1].Value);
        });
    }

    // Mouse events on a cell as the grid gets them.
    static void Mouse(DataGridView g, int col, int row, params string[] events)
    {
        // Center of the cell's displayed rectangle; the cell has to be on screen for the rectangle
        // to be usable.
        var r = g.GetCellDisplayRectangle(col, row, false);
        var e = new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0);
        foreach (var m in events)
            typeof(Control).GetMethod(m, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(g, new object[] { e });
    }

    /// <summary>
    /// Down, up and click together form one full press, as a real click produces.
    /// </summary>
    static void Press(DataGridView g, int col, int row) => Mouse(g, col, row, "OnMouseDown", "OnMouseUp", "OnMouseClick");

    /// <summary>
    /// Unlike Press, this takes the row before the column name.
    /// </summary>
    static void DoubleClick(DataGridView g, int row, string column) => Mouse(g, g.Columns[column].Index, row, "OnMouseDoubleClick");

    [Fact]
    public void PeriodButtonsMoveTheDatesAndRefreshWaitsForTheCacheAge()
    {
        Run(ui =>
        {
            string Dates() => $"{ui.Get<DateTimePicker>("dtpFrom").Value:MM/dd}-{ui.Get<DateTimePicker>("dtpTo").Value:MM/dd}";
            // Starting from 03/10-03/20, the asserts below fix what each button does: button2
            // first snaps From to the start of the month, then moves a whole month back.
            ui.Period(new DateTime(2031, 3, 10), new DateTime(2031, 3, 20));
            ui.Click("button2");
            Assert.Equal("03/01-03/20", Dates());
            // Right after a date change the refresh button stays disabled until the cache age is
            // worked out; the Until below waits for it.
            Assert.False(ui.Get<Button>("btnRefresh").Enabled);
            ui.Click("button2");
            Assert.Equal("02/01-02/28", Dates());
            ui.Click("button4_1");
            Assert.Equal("03/01-03/31", Dates());
            ui.Click("button3_1");
            Assert.Equal("02/16-02/28", Dates());
            ui.Click("button5_1");
            Assert.Equal("03/01-03/15", Dates());
            foreach (var b in new[] { "button12", "button13_1", "button11", "button14" })      // one side only
                ui.Click(b);
            // Each of these buttons moves one side of the period, ending with From on 01/16 and To
            // on 04/15.
            Assert.Equal("01/16-04/15", Dates());
            ui.Until(() => ui.Get<Button>("btnRefresh").Enabled);
            Assert.StartsWith("Refresh (0h", ui.Get<Button>("btnRefresh").Text);
        });
    }

    static string[] Medicaids(Ui ui) => ui.Rows.Select(r => (string)r.Cells["cMedicaid"].Value).ToArray();

    [Fact]
    public void FiltersNarrowTheRefresh()
    {
        var day = new DateTime(2031, 5, 10);
        Line("FL0000000001", day);
        // This line comes from the PSS database, so the database filter below can tell the two
        // apart.
        Line("FL0000000002", day, "P2", db: "PSS");
        Run(ui =>
        {
            ui.Refresh(day, day);
            // Copying checked Medicaids fills the filter box, and the next refresh keeps only
            // those members.
            ui.Check(0);
            ui.Click("btnCopyMedicaids");
            Assert.Equal("FL0000000001", ui.Get<TextBox>("teMedicaidFilter").Text);
            ui.Click("btnRefresh");
            Assert.Equal(new[] { "FL0000000001" }, Medicaids(ui));
            // The Medicaid filter is cleared first so the database filter alone decides the rows.
            ui.Click("btnMedicaidFilter");
            var db = ui.Get<ComboBox>("cobDBFilter");
            // With "-HDM" chosen only the PSS line is left.
            db.SelectedItem = db.Items.Cast<KeyItem>().First(i => (string)i.Value == "-HDM");
            ui.Click("btnRefresh");
            Assert.Equal(new[] { "FL0000000002" }, Medicaids(ui));
            // Clearing the department goes back to all databases.
            ui.Click("btnDepartmentFilter");
            ui.Click("btnRefresh");
            Assert.Equal(2, ui.Rows.Count);
            var status = ui.Get<ComboBox>("cobStatusFilter");
            // Neither seeded line is paid, so a Paid status filter leaves the grid empty.
            status.SelectedItem = status.Items.Cast<KeyItem>().First(i => i.Id == (int)ServiceLineStatus.Types.Paid);
            ui.Click("btnRefresh");
            Assert.Empty(ui.Rows);
            ui.Click("btnStatusFilter");
            // The status filter is cleared before the PA box is unchecked, and the grid must still
            // come out empty.
            ui.Get<CheckBox>("chkPA").Checked = false;
            ui.Click("btnRefresh");
            Assert.Empty(ui.Rows);
        });
    }

    /// <summary>
    /// The column name goes into the SQL in backticks and the id as a parameter; the
    /// null-conditional yields null when no row matches.
    /// </summary>
    static string Field(int id, string column = "Label") => Scalar($"select `{column}` from kdcbilling.service_line where Id = @id", new { id })?.ToString();

    static string Label(int id) => Field(id);

    [Fact]
    public void SelectedLineShowsItsRaLinesErrorsAndSchedule()
    {
        var day = new DateTime(2031, 6, 11);
        Line("LD0000000001", day);
        // A denied RA line whose EOB code matches the ra_error row inserted next.
        Sql("insert into kdcbilling.ra_line (RemittanceId, Status, Medicaid, ICN, Provider, Charged, Paid, Units, ServiceDate, EOB) " +
            "values (1, 'DENIED', 'LD0000000001', 2031000000001, 'P1', 20, 0, 4, @day, 'LD1')", new { day });
        Sql("insert into kdcbilling.ra_error (Code, Description) values ('LD1', 'LINE DETAIL ERROR')");
        // Day 3 of the plan is expected to show as Wednesday, the weekday of 2031-06-11.
        Sql("insert into kdcbilling.service_plan (Medicaid, Day, Code, Units) values ('LD0000000001', 3, 'T1019', 4)");
        Run(ui =>
        {
            // The remittance error list is reset before the refresh.
            ui.Click("resetRemittanceErrorsToolStripMenuItem");
            ui.Get<RadioButton>("rbRAEachLine").Checked = true;
            ui.Refresh(day, day);
            // Making a cell of row 0 current selects the line, which fills the RA grid, the error
            // list and the info label.
            ui.Grid.CurrentCell = ui.Grid["cName", 0];
            var ra = ui.Get<DataGridView>("gvRA");
            Assert.Equal("2031000000001", ra["ICN", 0].Value.ToString());
            // Selecting the RA line shows its EOB description in the error list.
            ra.CurrentCell = ra["Status", 0];
            Assert.Equal("LINE DETAIL ERROR", ui.Get<DataGridView>("lstRAError")[1, 0].Value);
            Assert.Contains("Wednesday: T1019-4U", ui.Get<Label>("lblInfo").Text);
        });
    }

    [Fact]
    public void LineEditsByDoubleClicksAndButtons()
    {
        var day = new DateTime(2031, 7, 1);
        var id = Line("DC0000000001", day, icd: "F840,F901");
        Line("DC0000000002", day);
        Run(ui =>
        {
            ui.Refresh(day, day);
            // The dialog handler types the values into the edit dialog; a rate of 7.5 over 4 units
            // gives the 30 asserted in cToBill.
            ui.OnDialog = f => Fill(f, "7.5", "U2");
            DoubleClick(ui.Grid, 0, "cRate");
            Assert.Equal(new[] { "7.5", "U2" }, new[] { Field(id, "Rate"), Field(id, "Mod") });
            Assert.Equal(new[] { "7.5", "30" }, new[] { ui.Cell(0, "cRate"), ui.Cell(0, "cToBill") });
            ui.OnDialog = f => Fill(f, "REF77");
            DoubleClick(ui.Grid, 0, "cProgramType");
            Assert.Equal("REF77", Scalar("select REF from kdcbilling.member_lockin_provider where MemberId = 'DC0000000001'"));
            string pages = null;
            // The handler collects the tab titles of the PA dialog and returns false so the test
            // goes on without confirming.
            ui.OnDialog = f => { pages = string.Join("|", All<TabControl>(f).Single().TabPages.Cast<TabPage>().Select(p => p.Text)); return false; };
            DoubleClick(ui.Grid, 0, "cPA");
            Assert.Equal("PADC0000000001, 06/01/2031 - 07/31/2031", pages);
            // The ICD-10 page goes to the system's browser, which may not be here.
            Assert.True(Opens(() => DoubleClick(ui.Grid, 0, "cICD")));

            ui.Check(0);
            // The label is trimmed and upper-cased, and only the checked row receives it.
            ui.OnDialog = f => Fill(f, " claim x ");
            ui.Click("button30");
            Assert.Equal("CLAIM X", Label(id));
            Assert.Equal(new[] { "CLAIM X", "" }, new[] { ui.Cell(0, "cLabel"), ui.Cell(1, "cLabel") });
            // F840 is the line's first code, so F901 takes its place.
            ui.Click("button9");     // the first code is rejected, so the next one is used
            Assert.Equal("F901", ui.Cell(0, "cICD"));
            ui.Click("button41");
            // Approving writes a row to icd10_approve_status and colors the cell.
            Assert.Equal("True", Scalar("select Approved from kdcbilling.icd10_approve_status where Medicaid = 'DC0000000001' and ICD = 'F901'").ToString());
            Assert.Equal(System.Drawing.Color.LightGreen, ui.Grid["cICD", 0].Style.BackColor);
            ui.Click("button1");     // reset: both codes count again
            Assert.Equal("F840", ui.Cell(0, "cICD"));
            // After the reset no approval row is left for the member.
            Assert.Null(Scalar("select ICD from kdcbilling.icd10_approve_status where Medicaid = 'DC0000000001'"));
        });
    }

    [Fact]
    public void ClaimButtonsWrite837FilesAndLabelTheLines()
    {
        var day = new DateTime(2031, 8, 4);
        var billable = Line("CL0000000001", day);
        // Paid lines are left out when claims are prepared, so only the billable line is listed.
        var paid = Line("CL0000000002", day, paid: 10);
        Line("CL0000000005", day, "P5", paid: 20);     // P5 has no stored login
        Sql("insert into kdcbilling.ra_line (RemittanceId, Status, Medicaid, ICN, Provider, Charged, Paid, Units, ServiceDate) " +
            "values (1, 'PAID', 'CL0000000002', 2031000000077, 'P1', 20, 10, 4, @day), (1, 'PAID', 'CL0000000005', 2031000000079, 'P5', 20, 20, 4, @day)", new { day });
        // A recent RA line that pays nothing: the line stays billable.
        Sql("insert into kdcbilling.ra (Id, RADate, Paid, PaidCount, Charged, ChargedCount) values (9100, @today, 0, 1, 20, 1); " +
            "insert into kdcbilling.ra_line (RemittanceId, Status, Medicaid, ICN, Provider, Charged, Paid, Units, ServiceDate) " +
            "values (9100, 'PAID', 'CL0000000001', 2031000000078, 'P1', 20, 0, 4, @day)", new { today = DateTime.Today, day });
        // Adjusting this line must create no claim package, as no ICN can be found for it.
        Line("CL0000000004", day, paid: 20);     // paid, but no RA line gives its ICN
        // P1 gets a stored login, P5 none, so the adjustment task below names P5.
        Credential("TPID000000", "P0");
        Credential("NODE1", "P1");
        Run(ui =>
        {
            ui.Answer = "Yes";       // upload each file by robot
            ui.Period(day, day);
            ui.Click("btnPrepareClaim");
            // Preparing claims lists and checks the billable lines of the period.
            Assert.Equal(new[] { "CL0000000001" }, Medicaids(ui));
            Assert.Equal(true, ui.Grid["cCheck", 0].Value);
            ui.Click("btnCreateClaims");
            // Creating claims labels the line CLAIM and a number, both in the table and in the
            // grid.
            Assert.Matches("^CLAIM[0-9]+$", Label(billable));
            Assert.Equal(Label(billable), ui.Cell(0, "cLabel"));
            // The first message begins "Saved to " and the path, with more text after a carriage
            // return.
            var file = ui.Messages[0].Split('\r')[0].Substring("Saved to ".Length);
            Assert.Contains("CLM*", File.ReadAllText(file));
            ui.Until(() => ui.Messages.Count > 2);
            Assert.Contains("Claim upload robot started.", ui.Messages);
            Assert.Contains("The MMIS portal is not reachable from this machine.", ui.Messages);

            // The file read back as CSV beside it.
            ui.Files.Enqueue(Path.GetFullPath(file));
            // The 837 file picked above is read back into a CSV with the same name in the same
            // folder; row 1 is its first data row.
            ui.Click("parseX12837FileToolStripMenuItem");
            var csv = File.ReadAllLines(Path.GetDirectoryName(Path.GetFullPath(file)) + "\\" + Path.GetFileNameWithoutExtension(file) + ".csv");
            Assert.Contains("\"CL0000000001\"", csv[1]);

            ui.Click("btnStatusFilter");
            // Paid lines are included so they can be adjusted and voided.
            ui.Get<CheckBox>("chkWithoutPaid").Checked = true;     // paid lines too
            ui.Click("btnRefresh");
            // The package count before is kept to prove that adjusting CL0000000004 adds none.
            var packages = Scalar("select count(*) from kdcbilling.claim_package");
            ui.Check(ui.RowOf("CL0000000004"));
            ui.Click("btnAdjustClaim");
            Assert.Equal(packages, Scalar("select count(*) from kdcbilling.claim_package"));
            ui.Grid["cCheck", ui.RowOf("CL0000000004")].Value = false;
            ui.Check(ui.RowOf("CL0000000002"));
            ui.Click("btnAdjustClaim");
            Assert.Matches("^ADJUST[0-9]+$", Label(paid));
            // The adjustment's 837 file, named after the new label, carries the ICN of the line's
            // RA row in REF*F8.
            Assert.Contains("REF*F8*2031000000077~", File.ReadAllText(Directory.GetFiles("c:\\kdcdata\\x12", "837P-" + Label(paid) + ".txt").Single()));
            // CL0000000001 is not adjustable: its recent RA line is left out.
            ui.Check(ui.RowOf("CL0000000001"), ui.RowOf("CL0000000005"));
            ui.Click("adjustSelectedLineToolStripMenuItem");     // the same adjustment as a node robot task file
            // The line without a stored login is named in the last message.
            Assert.Equal("MMIS credentials not found for provider P5", ui.Messages.Last());
            ui.Grid["cCheck", ui.RowOf("CL0000000005")].Value = false;
            var task = Directory.GetDirectories(".").Single(d => Path.GetFileName(d).StartsWith(@"c:\kdcdata\nodetask\adjust-"));
            // The task file has a header and one row: the provider's login, then the ICN and
            // amount.
            Assert.Equal(new[] { "Username,Password,ICN,Amount", "NODE1,pw,2031000000077,20" }, File.ReadAllLines(Path.Combine(task, "task.csv")));
            ui.Click("btnVoidCheckedLines");
            // Voiding relabels the paid line VOID and a number.
            Assert.Matches("^VOID[0-9]+$", Label(paid));
            // CMS-1500 claims a checked line even when it is no longer billable.
            ui.Check(ui.RowOf("CL0000000001"));
            ui.Grid["cCheck", ui.RowOf("CL0000000002")].Value = false;
            var before = Label(billable);
            // CMS-1500 claiming must change the label of the checked billable line.
            ui.Click("button1_1");
            Assert.NotEqual(before, Label(billable));
        });
    }

    /// <summary>
    /// One string per queued task: its type, provider, state and data, the data's line breaks
    /// turned into '|', tasks ordered by Id. With no tasks group_concat gives null, so an empty
    /// array comes back.
    /// </summary>
    static string[] Tasks() => ((Scalar("select group_concat(concat_ws(' ', Type, Provider, State, replace(replace(Data, '\\r', ''), '\\n', '|')) " +
        "order by Id separator '~') from billing_cloud.billing__tasks") as string) ?? "").Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void RobotTasksAreQueuedForTheCheckedLines()
    {
        var day = new DateTime(2031, 9, 2);
        Line("RT0000000001", day, "P7");
        Line("RT0000000002", day, "P7", paid: 20);
        Line("RT0000000003", day, "P8");         // no stored login: named, and the others go on
        Sql("insert into kdcbilling.eligibility (member, date, eligible, LastName, FirstName, DOB, Sex) values ('RT0000000001', '2031-01-01', 1, 'DOE', 'JANE', '1980-01-02', 'F'), " +
            "('RT0000000003', '2031-01-01', 1, 'DOE', 'JOHN', '1980-01-02', 'M')");
        Credential("LOGIN7", "P7");
        Run(ui =>
        {
            // Tasks queued before this test are cleared so Tasks() sees only this test's rows.
            Sql("delete from billing_cloud.billing__tasks");
            ui.Refresh(day, day);
            ui.Check(0, 1, 2);
            ui.Click("sendNewClaimToolStripMenuItem");       // only lines with eligibility and a diagnosis
            ui.Click("adjustClaimToolStripMenuItem");
            ui.Click("voidCheckedServiceLinesToolStripMenuItem");
            ui.Click("lOADCheckedClientsToolStripMenuItem");
            ui.Click("lOADCheckedServicesToolStripMenuItem");
            // This Medicaid is added to the GetPaInfo task's rows.
            ui.Get<TextBox>("tePaMedicaid").Text = "XX0000000009";
            ui.Click("button39");
            ui.Click("pATestToolStripMenuItem");
            // Each action names the provider without a login and goes on; the PA test reports one
            // started run.
            Assert.Equal(Enumerable.Repeat("MMIS credentials not found for provider P8", 7).Concat(new[] { "PA Test started: 1" }), ui.Messages);
            var d = "09/02/2031";
            var pa = $"{ui.Get<DateTimePicker>("dtpLoadPAFrom").Value:MM/dd/yyyy},{ui.Get<DateTimePicker>("dtpLoadPATo").Value:MM/dd/yyyy}";
            // The header of the new claim and adjust task data.
            var h = "Username,Password,Medicaid,ServiceDate,PA,LastName,FirstName,ToBill,RefNumber,Provider,RenProvider,RefProvider,DOB,Modifier,CPT,Sex,ICD,Units,Place";
            // Only the first data row of a task carries the login and password; later rows leave
            // both empty.
            var view = $"View P7 STARTED Username,Password,Medicaid,StartDate,EndDate|LOGIN7,pw,RT0000000001,{d},{d}|,,RT0000000002,{d},{d}|";
            var claim = $"RT0000000001,{d},PART0000000001,DOE,JANE,20,,P7,P7,,01/02/1980,U1,T1019,F,F840,4,12";
            Assert.Equal(new[]
            {
                $"New P7 STARTED {h}|LOGIN7,pw,{claim}|",
                $"Adjust P7 STARTED {h}|LOGIN7,pw,{claim}|",
                $"Void P7 STARTED Username,Password,Medicaid,ServiceDate|LOGIN7,pw,RT0000000001,{d}|,,RT0000000002,{d}|",
                view, view,
                $"GetPaInfo P7 STARTED Username,Password,Medicaid,StartDate,EndDate|LOGIN7,pw,RT0000000001,{pa}|,,RT0000000002,{pa}|,,XX0000000009,{pa}|",
            }, Tasks());

            // Marks every task finished with a result, as a robot would, so the download finds six
            // results.
            Sql("update billing_cloud.billing__tasks set State = 'DONE', Finished = now(), Result = 'robot result'");
            ui.Click("downloadBillingResultsToolStripMenuItem");
            Assert.StartsWith("Downloaded results: 6", ui.Messages.Last());
            // Each downloaded result is written to a file under the results folder.
            Assert.Equal("robot result", File.ReadAllText(Directory.GetFiles("c:\\kdcdata\\nodetask\\results").First()));
            ui.Click("removeAllTasksToolStripMenuItem");
            Assert.Empty(Tasks());
        });
    }

    /// <summary>
    /// Interchange header put in front of the X12 test files below.
    /// </summary>
    const string Isa = "ISA*00*          *00*          *ZZ*SENDER         *ZZ*RECEIVER       *310315*1200*^*00501*000000001*0*P*:~";

    /// <summary>
    /// Writes in the working directory and returns the full path, which is what the file dialogs
    /// are given.
    /// </summary>
    static string Save(string name, string text)
    {
        File.WriteAllText(name, text);
        return Path.GetFullPath(name);
    }

    [Fact]
    public void RemittancesAreImportedFromX12PdfAndClipboard()
    {
        var era = Save("ra.835", Isa + "GS*HP*S*R*20310315*1200*1*X*005010X221A1~ST*835*0001~BPR*I*150*C*ACH~DTM*405*20310315~LX*1~" +
            "CLP*A123_F840*1*200*150**MC*2031075000001~NM1*QC*1*DOE*JANE****MI*RM0000000001~" +
            "NM1*82*1*SMITH*ANN****XX*P1~DTM*232*20310301~SVC*HC:T1019:U1*200*150**8~DTM*472*20310301~CAS*CO*45*50~SE*14*0001~GE*1*1~IEA*1*000000001~");
        Run(ui =>
        {
            // The same 835 file is picked first for the remittance import, then for button15.
            ui.Files.Enqueue(era);
            ui.Click("remittanceAdviceX12ToolStripMenuItem");
            Assert.Equal(150m, Scalar("select Paid from billing.remittance where UID = @era", new { era }));
            Assert.Equal("RM0000000001", Scalar("select Medicaid from billing.remittance_detail where ControlNumber = 'A123_F840'"));

            ui.Files.Enqueue(era);
            ui.Click("button15");
            Assert.Equal(150m, Scalar("select Amount from billing.icn_claims_ra where ICN = '2031075000001'"));

            // Each Row lays its values out in fixed columns, like the printed remittance report.
            var pdf = Pdf("MEDICAID REMITTANCE ADVICE                    ISSUE DATE 03/16/2031", "PROVIDER P1 HOME CARE",
                Row("ICN", "MEMBER", "PATIENT NUMBER", "FROM DATE", "PROC", "M1", "UNITS", "BILLED", "PAID", "STATUS", "PA NUMBER", "ADJUSTED", "RSN", "EOBS", "REMARKS"),
                Row("2031075000002", "RM0000000002", "A9_F840", "03/02/2031", "T1019", "U1", "8", "100.00", "80.00", "PAID", "PA1", null, null, "00242"),
                Row("2031075000002", "RM0000000002", "A9_F840", "03/03/2031", "T1019", "U1", "2", "25.00", "20.50"),
                Row("2031075000004", "RM0000000002", "A9_F840", "03/04/2031", "T1019", "U1", "8", "100.00", "0.00", "DENY", null, null, null, "00242"),
                "EOB CODE DESCRIPTIONS", "00242 SERVICE NOT COVERED");
            ui.Files.Enqueue(pdf);
            ui.Click("remittanceAdvicePDFToolStripMenuItem");
            Assert.Equal("Import Complete", ui.Messages.Last());
            // The claim's further line counts in the header; the denied line is saved as DENIED.
            Assert.Equal(new object[] { 100.5m, 2 }, new object[] { Scalar("select Paid from kdcbilling.ra order by Id desc limit 1"), Scalar("select PaidCount from kdcbilling.ra order by Id desc limit 1") });
            Assert.Equal("DENIED", Scalar("select Status from kdcbilling.ra_line where ICN = 2031075000004"));
            // The ICD is expected from the patient number A9_F840.
            Assert.Equal("F840", Scalar("select ICD from kdcbilling.ra_line where ICN = 2031075000002"));
            Assert.Equal("SERVICE NOT COVERED", Scalar("select Description from kdcbilling.ra_error where Code = '00242'"));

            var log = new StringWriter();
            // Trace output is caught so the PDF test command's dump of the parsed rows can be
            // checked.
            System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(log));
            ui.Files.Enqueue(pdf);
            ui.Click("testToolStripMenuItem");
            Assert.Contains("ICN 2031075000002 MEMBER RM0000000002 STATUS PAID", log.ToString());

            // One tab-separated remittance row placed on the clipboard.
            Clipboard.SetText("RC1\tRM0000000003\tP1\t03/03/2031\t120.00\t95.50\tPAID\r\n");
            ui.Click("button9_1");
            Assert.Equal(95.5m, Scalar("select Paid from billing.remittance_advice where ICN = 'RC1'"));
        });
    }

    /// <summary>
    /// Start column of each field of a report row.
    /// </summary>
    static readonly int[] cols_ = { 0, 15, 26, 41, 52, 58, 61, 67, 77, 87, 93, 105, 120, 125, 145 };

    static string Row(params string[] values)
    {
        var s = new System.Text.StringBuilder();
        for (var i = 0; i < values.Length; i++)
            if (values[i] != null)
                s.Append(' ', Math.Max(cols_[i] - s.Length, i == 0 ? 0 : 1)).Append(values[i]);
        return s.ToString();
    }

    static string Pdf(params string[] lines)
    {
        var b = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
        // Courier is monospaced, so the padded columns keep their positions on the page.
        var font = b.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Courier);
        var page = b.AddPage(UglyToad.PdfPig.Content.PageSize.Letter, false);
        for (var i = 0; i < lines.Length; i++)
            page.AddText(lines[i], 7, new UglyToad.PdfPig.Core.PdfPoint(30, 560 - 12 * i), font);
        // The file is always written as ra.pdf in the working directory, so each call replaces the
        // last.
        File.WriteAllBytes("ra.pdf", b.Build());
        return Path.GetFullPath("ra.pdf");
    }

    [Fact]
    public void EligibilityRequestsAndResponses()
    {
        var day = new DateTime(2031, 10, 6);
        Line("EL0000000001", day);
        Credential("YOUR_TPID", "P0");
        Credential("TPID000000", "P0");
        var x271 = Save("el.271", Isa + "GS*HB*S*R*20310310*1200*1*X*005010X279A1~ST*271*0001*005010X279A1~" +
            "HL*3*2*22*0~NM1*IL*1*DOE*JANE*  MARIE***MI*EL0000000001~DMG*D8*19800102*F~DTP*291*D8*20310301~EB*1**30*MC*MEDICAID FULL~DTP*307*RD8*20310101-20311231~SE*12*0001~GE*1*1~IEA*1*000000001~");
        Run(ui =>
        {
            ui.Click("create270RequestToolStripMenuItem");
            // The request file's path is the only message.
            var file = ui.Messages.Single().Substring("Saved to ".Length);
            Assert.Equal(87, File.ReadAllText(file).Split('~').Count(s => s.Trim().StartsWith("NM1*IL")));

            ui.Refresh(day, day);
            ui.Check(0);
            ui.Get<RadioButton>("rbEligOnServiceDates").Checked = true;
            ui.Click("btnEligibilityRobotTest");
            Assert.Equal("Eligibility robot test started.", ui.Messages.Last());
            // With the service-date option the 270 asks for the line's own day, 2031-10-06 as
            // 20311006.
            Assert.Contains("DTP*291*D8*20311006~", Directory.GetFiles("c:\\kdcdata\\x12", "270-*").Select(File.ReadAllText).Single(t => t.Contains("EL0000000001")));

            ui.Files.Enqueue(x271);
            // The middle name "  MARIE" is stored trimmed.
            ui.Click("eligibilityX12271ToolStripMenuItem");
            Assert.Equal("MARIE", Scalar("select MiddleName from kdcbilling.eligibility where member = 'EL0000000001'"));
            ui.Click("btnRefresh");
            // The active MC benefit of the 271 makes the line show YES after a refresh.
            Assert.Equal("YES", ui.Cell(0, "cEligibility"));

            var count = ui.Messages.Count;
            ui.Click("checkEligibilityToolStripMenuItem");
            ui.Until(() => ui.Messages.Count > count);
            Assert.Equal("Imported 0 eligibility records from 0 files.", ui.Messages.Last());
        });
    }

    // Handing a file, folder or page to the desktop fails where no desktop handles it; nothing else may fail.
    static bool Opens(Action click)
    {
        var e = Record.Exception(click);
        // A Win32Exception counts whether it is thrown directly or is the inner exception of
        // another.
        return e == null || (e.InnerException ?? e) is System.ComponentModel.Win32Exception;
    }

    [Fact]
    public void CsvExportsWriteTheLoadedLines()
    {
        var day = new DateTime(2031, 11, 3);
        Line("CS0000000001", day);
        Line("CS0000000001", day.AddDays(1));
        Run(ui =>
        {
            ui.Refresh(day, day.AddDays(1));
            // Each export then hands the file or folder to the desktop.
            Assert.True(Opens(() => ui.Click("servicesSummaryToolStripMenuItem")));
            var summary = File.ReadAllLines(Directory.GetFiles(@"c:\kdcdata\tmp", "Summary *.csv").Single());
            // Both days of the member are summed into one summary row: 2 lines, 8 units, $40.
            Assert.StartsWith("1,DOE CS0000000001,CS0000000001,P1,T1019,U1,2,8,$40,$0,FFS,,PACS0000000001(", summary[1]);
            Assert.EndsWith(",T1019,HOME CARE,,F840,,", summary[1]);

            // The queued path is the file the next export saves to.
            ui.Files.Enqueue(Path.GetFullPath("claims.csv"));
            Assert.True(Opens(() => ui.Click("printCurrentClaimsToolStripMenuItem")));
            // Row 2 is the second line, dated the day after.
            Assert.Equal("2,DOE CS0000000001,CS0000000001,11/04/2031,P1,4,20,0,,,To bill $20", File.ReadAllLines("claims.csv")[2]);

            ui.Files.Enqueue(Path.GetFullPath("services.csv"));
            Assert.True(Opens(() => ui.Click("printServicesSummaryToolStripMenuItem")));
            Assert.EndsWith(",T1019,HOME CARE,,F840", File.ReadAllLines("services.csv")[1]);
        });
    }

    [Fact]
    public void PeriodUpdatesAndCacheResets()
    {
        var day = new DateTime(2031, 12, 1);
        Sql("insert into kdcbilling.service_item (DB, Medicaid, Provider, FullName, ServiceDate, ServiceType, CPT, Units, Place, ProgramType, ICD, IsActive) " +
            "values ('HDM', 'UP0000000001', 'P1', 'DOE UP', @day, 'HHA', 'T1019', 4, '12', 1, 'F840', 1)", new { day });
        Sql("insert into kdcbilling.ra_line (RemittanceId, Status, Medicaid, ICN, Provider, Charged, Paid, Units, ServiceDate) values (1, 'PAID', 'UP0000000001', 2031120000001, 'P1', 20, 12, 4, @day)", new { day });
        // An RA dated today makes its denied line recent, so its EOB codes are read by the recent
        // RA errors command.
        Sql("insert into kdcbilling.ra (Id, RADate, Paid, PaidCount, Charged, ChargedCount) values (9001, @today, 1, 1, 1, 1)", new { today = DateTime.Today });
        Sql("insert into kdcbilling.ra_line (RemittanceId, Status, Medicaid, ICN, Provider, Charged, Paid, Units, ServiceDate, EOB) " +
            "values (9001, 'DENIED', 'UP0000000009', 2031120000002, 'P9', 20, 0, 4, '2031-01-01', 'RE1,RE2')");
        Run(ui =>
        {
            ui.Period(day, day);
            ui.Click("updateServicesSummaryForPeriodToolStripMenuItem");
            ui.Click("btnRefresh");
            Assert.Equal(new[] { "UP0000000001" }, Medicaids(ui));
            ui.Click("updateRASummaryForPeriodToolStripMenuItem");
            ui.Click("btnRefresh");
            // The RA summary brings in the 12 paid on the member's RA line.
            Assert.Equal("12", ui.Cell(0, "cPaid"));

            // The PA list is cached until it is reset.
            Sql("insert into kdcbilling.pa_provider (PANumber, Medicaid, StartDate, EndDate) values ('PAUP1', 'UP0000000001', @day, @day)", new { day });
            Sql("insert into kdcbilling.pa_line (PA, CPT, Modifier, StartDate, EndDate, Units) values ('PAUP1', 'T1019', 'U1', @day, @day, 4)", new { day });
            ui.Click("btnRefresh");
            // The PA inserted above stays hidden until the PA list is reset.
            Assert.Equal("", ui.Cell(0, "cPA"));
            ui.Click("resetPAListToolStripMenuItem");
            ui.Click("btnRefresh");
            Assert.EndsWith("PAUP1", ui.Cell(0, "cPA"));

            ui.Click("recentRAErrorsToolStripMenuItem");
            // The EOB field "RE1,RE2" gives two error codes.
            Assert.Equal(2L, Convert.ToInt64(Scalar("select count(*) from kdcbilling.ra_error where Code in ('RE1', 'RE2')")));
        });
    }

    [Fact]
    public void TabsShowPaymentsPaGroupsUnitsAndBillStatistics()
    {
        var day = DateTime.Today;
        Line("TB0000000001", day);
        Line("TB0000000002", day, "P2");
        // A payment dated yesterday, expected among the payment rows with its amount as currency.
        Sql("insert into kdcbilling.ra (RADate, Paid, PaidCount, Charged, ChargedCount) values (@day, 123.45, 1, 1, 1)", new { day = day.AddDays(-1) });
        Run(ui =>
        {
            ui.Refresh(day, day);
            var tab = ui.Get<TabControl>("tab");
            tab.SelectedTab = ui.Get<TabPage>("tabPayments");
            var payments = ui.Get<DataGridView>("gvPayments");
            Assert.Equal("Last week", payments[0, 0].Value);
            Assert.Contains(day.AddDays(-1).ToString("MM/dd/yyyy") + " " + Math.Round(123.45f, 2).ToString("c"),
                payments.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + " " + r.Cells[1].Value));

            tab.SelectedTab = ui.Get<TabPage>("tabPA");
            Assert.Contains("PATB0000000001", ui.Get<DataGridView>("gvPA").Rows.Cast<DataGridViewRow>().Select(r => r.Cells["PANumber"].Value));

            tab.SelectedTab = ui.Get<TabPage>("tabUnits");
            // Both lines fall in the HDM database this month, 4 units each.
            Assert.Equal($"HDM {day.Year} {day.Month} 8", string.Join(" ", ui.Get<DataGridView>("gvUnits").Rows[0].Cells.Cast<DataGridViewCell>().Select(c => c.Value)));

            tab.SelectedTab = ui.Get<TabPage>("tbBillStat");
            var stat = ui.Get<DataGridView>("gvBillStat");
            Assert.Equal("Estimated Amount:", stat[1, 0].Value);
            // Two lines at $20 give the 40 estimated for HDM.
            Assert.Equal(40f, stat["HDM", 1].Value);

            // Groups by member; a double-click shows the group's lines on the services page.
            tab.SelectedTab = ui.Get<TabPage>("tabServiceGroup");
            var flow = ui.Get<FlowLayoutPanel>("gbCheckboxes");
            // Grouping by Medicaid gives one group per member, two here.
            All<CheckBox>(flow).First(c => c.Text == "Medicaid").Checked = true;
            All<Button>(flow).First(b => b.Text == "Refresh").PerformClick();
            var groups = ui.Get<DataGridView>("gvGroups");
            Assert.Equal(2, groups.Rows.Count);
            DoubleClick(groups, 1, "Medicaid");
            Assert.Same(ui.Get<TabPage>("tabPage1"), tab.SelectedTab);
            Assert.Equal(new[] { groups["Medicaid", 1].Value }, Medicaids(ui));
            // The services page then shows only the group's lines, and its group filter reads
            // SELECTED.
            Assert.Equal("SELECTED", ui.Get<TextBox>("teGroupFilter").Text);
        });
    }

    [Fact]
    public void ReportPasswordsSignStationAndDateFilter()
    {
        Credential("PWLOGIN", "PW1");
        Run(ui =>
        {
            // The report is built, then previewed on the default printer's page; with no printer set up, asking for the page throws.
            ui.Get<ToolStripMenuItem>("showVisitsCountToolStripMenuItem").Checked = true;
            Form preview = null;
            // The preview form is kept and false returned, so the test goes on without confirming
            // it.
            ui.OnDialog = f => { preview = f; return false; };
            var e = Record.Exception(() => ui.Click("monthlyStatisticsReportToolStripMenuItem"));
            // Either the preview dialog opened or the missing printer threw; the exception text is
            // shown on failure.
            Assert.True(e == null ? preview is PrintPreviewDialog : e is System.Drawing.Printing.InvalidPrinterException, e?.ToString());

            ui.Click("button38");
            // The passwords form is found by its title among the open forms.
            var passwords = Application.OpenForms.Cast<Form>().Single(f => f.Text == "MMIS passwords");
            Assert.Contains("PWLOGIN", All<DataGridView>(passwords).Single().Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Login"].Value));
            ui.Click("testSignStationToolStripMenuItem");
            Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.GetType().Name == "SignStationForm");

            // The dialog's one date picker is set, then filled and confirmed; the button shows the
            // chosen date.
            ui.OnDialog = f => { All<DateTimePicker>(f).Single().Value = new DateTime(2031, 2, 3); return Fill(f); };
            ui.Click("btnPDFilter");
            Assert.Equal("02/03/2031", ui.Get<Button>("btnPDFilter").Text);
        });
    }
}
