using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Billing
{
    partial class BillingManagerForm
    {
        private System.ComponentModel.IContainer components = null;

        private ToolStripMenuItem showBillableVisitsToolStripMenuItem;
        private ToolStripMenuItem showVisitsCountToolStripMenuItem;
        private DateTimePicker dtpFrom, dtpTo, dtpElig, dtpLoadPAFrom, dtpLoadPATo, dtpPaymentsFrom, dtpPaymentsTo, dtpUnitsFrom, dtpUnitsTo;
        private Button btnRefresh, btnPaymentsRefresh, btnPARefresh, btnUnitsRefresh, btnBillStatRefresh;
        private CheckBox chkRefreshCache, chkSkipDuplicates, chkDelay, chkSelect, chkSelectDown, chkSelectUp, chkLoadPAAll;
        private RadioButton rbRANone, rbRAEachLine, rbRAAll, rbEligOnDate, rbEligOnServiceDates;
        private TextBox txtEligibilityMedicaid, tePaMedicaid, tePaSearch, teMedicaidSearch, teLog;
        private ComboBox cobLoadPAProvider;
        private ProgressBar progress;
        private FlowLayoutPanel filtersPanel, gbCheckboxes;
        private TabControl tab;
        private TabPage tabPage1, tabServiceGroup, tabPayments, tabPA, tabUnits, tbBillStat;
        private DataGridView gvServices, gvRA, lstRAError, gvGroups, gvPayments, gvPA, gvUnits, gvBillStat;
        private DataGridViewCheckBoxColumn cCheck;
        private Label lblInfo, lblClaimable;
        private NumericUpDown updBillStatPercentage;
        private OpenFileDialog openFile;

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            openFile = new OpenFileDialog();
            SuspendLayout();

            // Control names come from the handler's name unless the code reads the control by name.
            Button B(string text, EventHandler click, string name = null)
            {
                var b = new Button { Name = name ?? click.Method.Name.Replace("_Click", ""), Text = text, AutoSize = true };
                b.Click += click;
                return b;
            }
            CheckBox C(string name, string text, bool check = false) => new CheckBox { Name = name, Text = text, AutoSize = true, Checked = check };
            RadioButton R(string name, bool check = false) => new RadioButton { Name = name, AutoSize = true, Checked = check };
            TextBox T(string name, int width = 100) => new TextBox { Name = name, Width = width };
            ComboBox Cob(string name) => new ComboBox { Name = name, Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            DateTimePicker D(string name) => new DateTimePicker { Name = name, Format = DateTimePickerFormat.Short, Width = 100 };
            Label L(string text) => new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };
            FlowLayoutPanel Flow(params Control[] cc)
            {
                var p = new FlowLayoutPanel { AutoSize = true };
                p.Controls.AddRange(cc);
                return p;
            }
            FlowLayoutPanel Bar(params Control[] cc)
            {
                var p = Flow(cc);
                p.Dock = DockStyle.Top;
                return p;
            }
            FlowLayoutPanel Group(string caption, params Control[] cc)
            {
                var p = Flow(new[] { L(caption) }.Concat(cc).ToArray());
                p.BorderStyle = BorderStyle.FixedSingle;
                p.WrapContents = false;
                return p;
            }
            // Column spec: "name:header[:property]"; bound grids use the name as property by default.
            DataGridView Grid(string name, bool bound, string spec, bool readOnly = true)
            {
                var g = new DataGridView { Name = name, Dock = DockStyle.Fill, AllowUserToAddRows = false, ReadOnly = readOnly };
                foreach (var c in spec.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim().Split(':')))
                {
                    g.Columns.Add(new DataGridViewTextBoxColumn
                    {
                        Name = c[0],
                        HeaderText = c.Length > 1 ? c[1] : c[0],
                        DataPropertyName = bound ? (c.Length > 2 ? c[2] : c[0]) : null,
                        ReadOnly = true
                    });
                }
                return g;
            }
            // The first control fills the container, the others are docked on top in the given order.
            void Fill(Control parent, Control fill, params Control[] tops)
            {
                parent.Controls.Add(fill);
                parent.Controls.AddRange(Enumerable.Reverse(tops).ToArray());
            }
            ToolStripMenuItem M(string text, EventHandler click)
            {
                var m = new ToolStripMenuItem(text, null, click);
                m.Name = click.Method.Name.Replace("_Click", "");
                return m;
            }
            ToolStripMenuItem Top(string text, params ToolStripItem[] items)
            {
                var m = new ToolStripMenuItem(text);
                m.DropDownItems.AddRange(items);
                return m;
            }

            // Menu.
            showBillableVisitsToolStripMenuItem = new ToolStripMenuItem("Show billable visits") { CheckOnClick = true };
            showVisitsCountToolStripMenuItem = new ToolStripMenuItem("Show visits count") { CheckOnClick = true };
            var menu = new MenuStrip();
            menu.Items.AddRange(new ToolStripItem[]
            {
                Top("Import",
                    M("Remittance advice X12 (835)...", remittanceAdviceX12ToolStripMenuItem_Click),
                    M("Remittance advice PDF...", remittanceAdvicePDFToolStripMenuItem_Click),
                    M("Test remittance PDF parser...", testToolStripMenuItem_Click),
                    M("Eligibility X12 (271)...", eligibilityX12271ToolStripMenuItem_Click),
                    M("Parse X12 837 file to CSV...", parseX12837FileToolStripMenuItem_Click),
                    M("Recent RA errors", recentRAErrorsToolStripMenuItem_Click)),
                Top("Update",
                    M("Services summary for period", updateServicesSummaryForPeriodToolStripMenuItem_Click),
                    M("RA summary for period", updateRASummaryForPeriodToolStripMenuItem_Click)),
                Top("Reset",
                    M("All", resetAllToolStripMenuItem_Click),
                    M("Remittance errors", resetRemittanceErrorsToolStripMenuItem_Click),
                    M("PA list", resetPAListToolStripMenuItem_Click)),
                Top("Reports",
                    M("Monthly statistics report", monthlyStatisticsReportToolStripMenuItem_Click),
                    showBillableVisitsToolStripMenuItem,
                    showVisitsCountToolStripMenuItem,
                    new ToolStripSeparator(),
                    M("Services summary (CSV)", servicesSummaryToolStripMenuItem_Click),
                    M("Current claims (CSV)...", printCurrentClaimsToolStripMenuItem_Click),
                    M("Services summary (CSV)...", printServicesSummaryToolStripMenuItem_Click)),
                Top("MMIS",
                    M("Send new claim", sendNewClaimToolStripMenuItem_Click),
                    M("Adjust claim", adjustClaimToolStripMenuItem_Click),
                    M("Adjust selected line (node robot)", adjustSelectedLineToolStripMenuItem_Click),
                    M("Void checked service lines", voidCheckedServiceLinesToolStripMenuItem_Click),
                    M("Load checked clients", lOADCheckedClientsToolStripMenuItem_Click),
                    M("Load checked services", lOADCheckedServicesToolStripMenuItem_Click),
                    M("Get basic PA information", getBasicPAInformationToolStripMenuItem_Click),
                    M("PA test", pATestToolStripMenuItem_Click),
                    M("Check eligibility", checkEligibilityToolStripMenuItem_Click),
                    M("Create 270 request", create270RequestToolStripMenuItem_Click),
                    M("Download billing results", downloadBillingResultsToolStripMenuItem_Click),
                    M("Remove all tasks", removeAllTasksToolStripMenuItem_Click),
                    M("Show passwords", showPasswordsToolStripMenuItem_Click),
                    M("Test sign station", testSignStationToolStripMenuItem_Click)),
                Top("Codes",
                    M("CAS codes", cASCodesToolStripMenuItem_Click),
                    M("Remark codes", remarkCodesToolStripMenuItem_Click))
            });

            // Period bar: the outer buttons move both dates, the inner ones only the date beside them.
            dtpFrom = D("dtpFrom");
            dtpTo = D("dtpTo");
            btnRefresh = B("Refresh", btnRefresh_Click, "btnRefresh");
            chkRefreshCache = C("chkRefreshCache", "Update cache");
            chkSkipDuplicates = C("chkSkipDuplicates", "Skip duplicates");
            var chkCancelled = C("chkCancelled", "Cancelled");
            chkCancelled.CheckStateChanged += chkCancelled_CheckStateChanged;
            progress = new ProgressBar { Name = "progress", Width = 150, Visible = false };
            var periodBar = Bar(B("<< Month", button2_Click), B("< Half", button3_Click_1), B("<< From", button12_Click), B("< From", button11_Click),
                dtpFrom, dtpTo, B("To >", button14_Click), B("To >>", button13_Click_1), B("Half >", button5_Click_1), B("Month >>", button4_Click_1),
                btnRefresh, chkRefreshCache, chkSkipDuplicates, chkCancelled, B("Date filter", btnPDFilter_Click), progress);

            // Filters, bound by name in ServiceLineGridPanel.AssignControls; each clear button is the caption.
            var teGroupFilter = T("teGroupFilter", 70);
            teGroupFilter.DoubleClick += teGroupFilter_DoubleClick;
            filtersPanel = Bar(
                new Button { Name = "btnNameFilter", Text = "Name x", AutoSize = true }, T("teNameFilter"),
                new Button { Name = "btnMedicaidFilter", Text = "Medicaid x", AutoSize = true }, T("teMedicaidFilter"),
                new Button { Name = "btnCopyMedicaids", Text = "Copy checked", AutoSize = true },
                new Button { Name = "btnProviderFilter", Text = "Provider x", AutoSize = true }, Cob("cobProviderFilter"),
                new Button { Name = "btnDepartmentFilter", Text = "DB x", AutoSize = true }, Cob("cobDBFilter"),
                new Button { Name = "btnStatusFilter", Text = "Status x", AutoSize = true }, Cob("cobStatusFilter"),
                new Button { Name = "btnLabelFilter", Text = "Label x", AutoSize = true }, T("teLabelFilter", 80),
                new Button { Name = "btnErrorFilter", Text = "Error x", AutoSize = true }, T("teErrorFilter", 80),
                new Button { Name = "btnGroupFilter", Text = "Group x", AutoSize = true }, teGroupFilter,
                new Button { Name = "btnSetLabel", Text = "Set label", AutoSize = true },
                C("chkPA", "With PA", true), C("chkNoPA", "Without PA", true), C("chkApprovedICD10", "Approved ICD10", true),
                C("chkNotApprovedICD10", "Not approved ICD10", true), C("chkNoICD", "No ICD", true), C("chkWithoutPaid", "Paid", true));

            // Claims, selection and RA loading.
            chkDelay = C("chkDelay", "Delay billing");
            chkSelect = C("chkSelect", "All");
            chkSelect.CheckedChanged += chkSelect_CheckedChanged;
            chkSelectDown = C("chkSelectDown", "Down");
            chkSelectDown.CheckedChanged += chkSelectDown_CheckedChanged;
            chkSelectUp = C("chkSelectUp", "Up");
            chkSelectUp.CheckedChanged += chkSelectUp_CheckedChanged;
            rbRANone = R("rbRANone", true);
            rbRAEachLine = R("rbRAEachLine");
            rbRAAll = R("rbRAAll");
            var actionBar = Bar(Group("Check", chkSelect, chkSelectDown, chkSelectUp),
                Group("Claims", B("Prepare", btnPrepareClaim_Click), B("Create", btnCreateClaims_Click), B("Adjust", btnAdjustClaim_Click),
                    B("Void", btnVoidCheckedLines_Click), B("CMS-1500", button1_Click_1), chkDelay),
                Group("Checked", B("Label...", button30_Click), B("ICD10 approved", button41_Click), B("ICD10 rejected", button9_Click),
                    B("ICD10 reset", button1_Click), B("Load services", button25_Click), B("Load clients", button26_Click)),
                Group("RA", rbRANone, rbRAEachLine, rbRAAll, B("Import RA...", button15_Click), B("From clipboard", button9_Click_1)));

            // Eligibility and PA loading.
            rbEligOnDate = R("rbEligOnDate", true);
            rbEligOnDate.Text = "On date";
            dtpElig = D("dtpElig");
            txtEligibilityMedicaid = T("txtEligibilityMedicaid", 120);
            rbEligOnServiceDates = R("rbEligOnServiceDates");
            rbEligOnServiceDates.Text = "On service dates";
            chkLoadPAAll = C("chkLoadPAAll", "All providers");
            cobLoadPAProvider = Cob("cobLoadPAProvider");
            dtpLoadPAFrom = D("dtpLoadPAFrom");
            dtpLoadPATo = D("dtpLoadPATo");
            tePaMedicaid = T("tePaMedicaid", 120);
            var robotBar = Bar(Group("Eligibility", rbEligOnDate, dtpElig, txtEligibilityMedicaid, rbEligOnServiceDates, B("Robot test", btnEligibilityRobotTest_Click)),
                Group("PA load", chkLoadPAAll, cobLoadPAProvider, dtpLoadPAFrom, dtpLoadPATo, tePaMedicaid, B("Get PA", button39_Click)),
                B("MMIS passwords", button38_Click));

            // Services page: the line grid above, the RA lines, their errors and the line details below.
            cCheck = new DataGridViewCheckBoxColumn { Name = "cCheck", HeaderText = "", Width = 30, CellTemplate = new CheckCell() };
            gvServices = Grid("gvServices", false, "cEligibility:Elig, cName:Name, cMedicaid:Medicaid, cDate:Date, cDB:DB, cProvider:Provider, " +
                "cProgramType:Program, cCPT:CPT, cPA:PA, cICD:ICD, cPlan:Plan, cInfo:Info, cRate:Rate, cToBill:To Bill, cPaid:Paid, cOwn:Own, " +
                "cStatus:Status, cClaims:Claims, cLabel:Label, cError:Error", false);
            gvServices.Columns.Insert(0, cCheck);
            gvServices.CellClick += gvServices_CellClick;
            gvServices.CellContentClick += gvServices_CellContentClick;
            gvRA = Grid("gvRA", true, "ICN, Status, ServiceDate:Date, Provider, ProcedureCode:CPT, Modifier, Units, Charged, Paid, EOB, Remarks, Adjusted");
            lstRAError = Grid("lstRAError", false, "cCode:Code, cDescription:Description");
            lstRAError.Dock = DockStyle.Right;
            lstRAError.Width = 350;
            lblClaimable = L("Claimable:");
            lblInfo = L("");
            var linkCAS = new LinkLabel { Text = "CAS codes", AutoSize = true };
            linkCAS.LinkClicked += linkCAS_LinkClicked;
            var linkLabel1 = new LinkLabel { Text = "Remark codes", AutoSize = true };
            linkLabel1.LinkClicked += linkLabel1_LinkClicked;
            var lstMedicaid = new ListBox { Name = "lstMedicaid", Height = 40 };
            lstMedicaid.MouseDoubleClick += lstMedicaid_MouseDoubleClick;
            teLog = new TextBox { Name = "teLog", Multiline = true, ScrollBars = ScrollBars.Vertical, Size = new Size(240, 50) };
            var details = Flow(lblClaimable, linkCAS, linkLabel1, lstMedicaid, teLog, lblInfo);
            details.FlowDirection = FlowDirection.TopDown;
            details.WrapContents = false;
            details.AutoSize = false;
            details.AutoScroll = true;
            details.Dock = DockStyle.Right;
            details.Width = 260;
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(gvServices);
            split.Panel2.Controls.AddRange(new Control[] { gvRA, lstRAError, details });
            tabPage1 = new TabPage("Services");
            tabPage1.Controls.Add(split);

            // The other pages; their panels fill the grids.
            tabServiceGroup = new TabPage("Groups");
            gbCheckboxes = Bar();
            gvGroups = Grid("gvGroups", false, "");
            Fill(tabServiceGroup, gvGroups, gbCheckboxes);
            tabPayments = new TabPage("Payments");
            dtpPaymentsFrom = D("dtpPaymentsFrom");
            dtpPaymentsTo = D("dtpPaymentsTo");
            btnPaymentsRefresh = new Button { Name = "btnPaymentsRefresh", Text = "Refresh", AutoSize = true };
            gvPayments = Grid("gvPayments", false, "cPaymentDate:Week, cPaymentAmount:Paid");
            Fill(tabPayments, gvPayments, Bar(dtpPaymentsFrom, dtpPaymentsTo, btnPaymentsRefresh));
            tabPA = new TabPage("PA");
            tePaSearch = T("tePaSearch");
            teMedicaidSearch = T("teMedicaidSearch");
            btnPARefresh = new Button { Name = "btnPARefresh", Text = "Search", AutoSize = true };
            gvPA = Grid("gvPA", true, "Id, PANumber:PA, Medicaid, LastName:Last name, FirstName:First name, StartDate:Start, EndDate:End, Ref, ProviderName:Provider");
            Fill(tabPA, gvPA, Bar(L("PA"), tePaSearch, L("Medicaid"), teMedicaidSearch, btnPARefresh));
            tabUnits = new TabPage("Units");
            dtpUnitsFrom = D("dtpUnitsFrom");
            dtpUnitsTo = D("dtpUnitsTo");
            btnUnitsRefresh = new Button { Name = "btnUnitsRefresh", Text = "Refresh", AutoSize = true };
            gvUnits = Grid("gvUnits", true, "Department, cUnitsYear:Year:Year, cUnitsMonth:Month:Month, Units");
            Fill(tabUnits, gvUnits, Bar(dtpUnitsFrom, dtpUnitsTo, btnUnitsRefresh));
            tbBillStat = new TabPage("Bill statistics");
            updBillStatPercentage = new NumericUpDown { Name = "updBillStatPercentage", Minimum = 5, Maximum = 50, Value = 5, Width = 50 };
            btnBillStatRefresh = new Button { Name = "btnBillStatRefresh", Text = "Refresh", AutoSize = true };
            gvBillStat = Grid("gvBillStat", false, "cBillStatStart:Start, cBillStatEnd:End");
            Fill(tbBillStat, gvBillStat, Bar(L("Percentage"), updBillStatPercentage, btnBillStatRefresh));

            tab = new TabControl { Name = "tab", Dock = DockStyle.Fill };
            tab.TabPages.AddRange(new[] { tabPage1, tabServiceGroup, tabPayments, tabPA, tabUnits, tbBillStat });
            tab.Selected += tab_Selected;

            Fill(this, tab, menu, periodBar, filtersPanel, actionBar, robotBar);
            MainMenuStrip = menu;
            Name = "BillingManagerForm";
            Text = "Billing";
            ClientSize = new Size(1400, 900);
            ResumeLayout(false);
            PerformLayout();
        }

        // Mono's check box cell has no editing control, so the RefreshEdit of the click handlers would
        // throw; here it takes the cell's value back into the edit, as RefreshEdit does elsewhere.
        private class CheckCell : DataGridViewCheckBoxCell
        {
            public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle style)
            {
                EditingCellFormattedValue = initialFormattedValue;
            }
        }
    }
}
