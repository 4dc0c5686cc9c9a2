/*
 * Runs a service-line billing screen on controls the host form passes in: a main DataGridView of
 * service lines, a grid of remittance (RA) lines with an error list, an info label, and a panel of
 * filter controls. ShowLines adds one row per ServiceLine and keeps the line in the row Tag.
 * FillLine, FillMoney and FillLabel write the cells, and the selection, double-click and painting
 * handlers read the line back from the Tag. CreateFilter turns the filter controls into a
 * ServiceLineFilter, and double-clicking a cell copies its value into those controls. Checked rows
 * drive labelling, claim file generation with an optional upload robot, and CSV adjustment tasks.
 * Each of these saves label changes in a database transaction before refreshing the affected
 * cells.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using TELBELIA.DomainModel.Billing;
using TELBELIA.EligibilityHelper;
using DBMapper;
using Common;
using System.Linq.Expressions;
using System.IO;
using TELBELIA.Persistence.Billing;
using TELBELIA.Persistence.Common;
using System.Reflection;
using Billing.MMIS.NodeRobot;

namespace Billing
{
    /// <summary>
    /// Wraps controls owned by the host form and is not a control itself. Every other member relies
    /// on the constructor having wired the column fields, the event handlers and the reflected
    /// filter fields.
    /// </summary>
    public class ServiceLineGridPanel
    {
        /// <summary>
        /// Raised by SetGroupFilter only when the chosen group differs from the set last passed to
        /// ShowLines, so the host can redraw the grid for that group.
        /// </summary>
        public event DisplayGroupEvent DisplayGroup;

        /// <summary>
        /// Column fields are looked up by name in the grid given to the constructor. A name absent
        /// from the grid leaves the field null, and a column of another type makes the cast throw.
        /// </summary>
        System.Windows.Forms.DataGridViewCheckBoxColumn cCheck;
        System.Windows.Forms.DataGridViewTextBoxColumn cEligibility;
        System.Windows.Forms.DataGridViewTextBoxColumn cName;
        System.Windows.Forms.DataGridViewTextBoxColumn cProvider;
        System.Windows.Forms.DataGridViewTextBoxColumn cMedicaid;
        System.Windows.Forms.DataGridViewTextBoxColumn cDate;
        System.Windows.Forms.DataGridViewTextBoxColumn cDB;
        System.Windows.Forms.DataGridViewTextBoxColumn cProgramType;
        System.Windows.Forms.DataGridViewTextBoxColumn cPA;
        System.Windows.Forms.DataGridViewTextBoxColumn cICD;
        System.Windows.Forms.DataGridViewTextBoxColumn cInfo;
        System.Windows.Forms.DataGridViewTextBoxColumn cPlan;
        System.Windows.Forms.DataGridViewTextBoxColumn cRate;
        System.Windows.Forms.DataGridViewTextBoxColumn cToBill;
        System.Windows.Forms.DataGridViewTextBoxColumn cPaid;
        System.Windows.Forms.DataGridViewTextBoxColumn cOwn;
        System.Windows.Forms.DataGridViewTextBoxColumn cClaims;
        System.Windows.Forms.DataGridViewTextBoxColumn cStatus;
        System.Windows.Forms.DataGridViewTextBoxColumn cLabel;
        System.Windows.Forms.DataGridViewTextBoxColumn cError;
        System.Windows.Forms.DataGridViewTextBoxColumn cCPT;

        /// <summary>
        /// Supplied by the host form, never created here. grid_ holds the service lines, gvRA_ the
        /// remittance lines of the current row, and lstRAError_ the described error codes.
        /// </summary>
        System.Windows.Forms.DataGridView grid_ = null;
        System.Windows.Forms.DataGridView gvRA_ = null;
        System.Windows.Forms.DataGridView lstRAError_ = null;
        System.Windows.Forms.Label lblInfo_ = null;

        System.Windows.Forms.Label lblClaimable_ = null;

        System.Windows.Forms.CheckBox chkDelay_ = null;
        /// <summary>
        /// Expected to hold at least three buttons. The constructor gives them their captions and
        /// RALoadingType tags.
        /// </summary>
        System.Windows.Forms.RadioButton[] rbRALoadingType_ = null;

        public bool LoadRAOnSelect { get; set; }
        /// <summary>
        /// Reads the Tag of the first checked button. First throws if none of them is checked. The
        /// main grid's selection handler calls this on every row change.
        /// </summary>
        public RALoadingType GetRALoadingType => (RALoadingType)rbRALoadingType_.First(x => x.Checked).Tag;

        public bool SendTasksAsLocal { get; set; }

        /// <summary>
        /// These filter fields are never assigned directly. AssignControls fills each field whose
        /// name equals a control's Name inside the filters panel, so renaming either side silently
        /// leaves the field null.
        /// </summary>
        System.Windows.Forms.Button btnSetLabel;
        System.Windows.Forms.Button btnProviderFilter;
        System.Windows.Forms.Button btnNameFilter;
        System.Windows.Forms.Button btnDepartmentFilter;
        System.Windows.Forms.Button btnLabelFilter;
        System.Windows.Forms.Button btnMedicaidFilter;
        System.Windows.Forms.Button btnErrorFilter;
        System.Windows.Forms.Button btnCopyMedicaids;
        System.Windows.Forms.Button btnGroupFilter;
        System.Windows.Forms.Button btnStatusFilter;

        System.Windows.Forms.TextBox teGroupFilter;
        System.Windows.Forms.TextBox teNameFilter;
        System.Windows.Forms.TextBox teLabelFilter;
        System.Windows.Forms.TextBox teErrorFilter;
        System.Windows.Forms.TextBox teMedicaidFilter;
        System.Windows.Forms.ComboBox cobProviderFilter;
        System.Windows.Forms.ComboBox cobDBFilter;
        System.Windows.Forms.ComboBox cobStatusFilter;

        /// <summary>
        /// CreateFilter turns each of these checkboxes into a Skip flag holding the opposite of its
        /// checked state. PrepareClaimFilters presets them for claiming.
        /// </summary>
        System.Windows.Forms.CheckBox chkPA;
        System.Windows.Forms.CheckBox chkNoPA;
        System.Windows.Forms.CheckBox chkApprovedICD10;
        System.Windows.Forms.CheckBox chkNotApprovedICD10;
        System.Windows.Forms.CheckBox chkNoICD;
        System.Windows.Forms.CheckBox chkWithoutPaid;

        /// <summary>
        /// Order matters here. Columns and grid events are wired first. AssignControls must run
        /// before any Click handler or combo box below is touched, because until then those fields
        /// are null.
        /// </summary>
        public ServiceLineGridPanel(
            System.Windows.Forms.DataGridView grid,
            System.Windows.Forms.DataGridView gvRA,
            System.Windows.Forms.DataGridView lstRAError,
            System.Windows.Forms.Label lblInfo,
            System.Windows.Forms.RadioButton[] raLoading,
            System.Windows.Forms.Panel filtersPanel,
            System.Windows.Forms.Label lblClaimable,
            System.Windows.Forms.CheckBox chkDelay)
        {
            // Main grid and lines columns.

            grid_ = grid;

            // Each cast assumes the designer created a column with exactly this name and this
            // column type.
            cCheck = (System.Windows.Forms.DataGridViewCheckBoxColumn)grid.Columns["cCheck"];
            cEligibility = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cEligibility"];
            cName = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cName"];
            cProvider = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cProvider"];
            cMedicaid = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cMedicaid"];
            cDate = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cDate"];
            cDB = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cDB"];
            cProgramType = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cProgramType"];
            cPA = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cPA"];
            cICD = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cICD"];
            cInfo = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cInfo"];
            cPlan = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cPlan"];
            cRate = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cRate"];
            cToBill = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cToBill"];
            cPaid = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cPaid"];
            cOwn = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cOwn"];
            cClaims = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cClaims"];
            cStatus = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cStatus"];
            cLabel = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cLabel"];
            cError = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cError"];
            cCPT = (System.Windows.Forms.DataGridViewTextBoxColumn)grid.Columns["cCPT"];

            // SelectionChanged feeds the RA grid and info label, CellPainting draws the Plan and
            // Info columns, and double-click dispatches by column.
            grid_.SelectionChanged += Grid__SelectionChanged;
            grid_.CellPainting += Grid__CellPainting;
            grid_.CellMouseDoubleClick += Grid__CellMouseDoubleClick;

            // RA grid and errors list.

            gvRA_ = gvRA;
            gvRA_.AutoGenerateColumns = false;
            lstRAError_ = lstRAError;
            lblInfo_ = lblInfo;
            lblClaimable_ = lblClaimable;
            chkDelay_ = chkDelay;

            rbRALoadingType_ = raLoading;
            // Indexes 0 to 2 get fixed captions and the matching RALoadingType in their Tag.
            // GetRALoadingType reads the type back from the Tag, not from the caption.
            rbRALoadingType_[0].Text = "Don't load";
            rbRALoadingType_[0].Tag = RALoadingType.None;
            rbRALoadingType_[1].Text = "Load on each line";
            rbRALoadingType_[1].Tag = RALoadingType.EachLine;
            rbRALoadingType_[2].Text = "Load all";
            rbRALoadingType_[2].Tag = RALoadingType.All;

            gvRA_.SelectionChanged += GvRA__SelectionChanged;

            // Recursively fills the filter fields from the panel. The Click handlers below
            // reference those fields.
            AssignControls(filtersPanel);
            btnProviderFilter.Click += (s, e) => { cobProviderFilter.SelectedIndex = -1; };
            // The department reset selects index 0, the "NONE" entry, while the provider and
            // status resets further down select -1, which means no selection.
            btnDepartmentFilter.Click += (s, e) => { cobDBFilter.SelectedIndex = 0; };
            btnNameFilter.Click += (s, e) => { teNameFilter.Clear(); };
            btnLabelFilter.Click += (s, e) => { teLabelFilter.Clear(); };
            btnErrorFilter.Click += (s, e) => { teErrorFilter.Clear(); };
            btnMedicaidFilter.Click += (s, e) => { teMedicaidFilter.Clear(); };
            // Joins the distinct Medicaid values of the checked rows with commas. For example,
            // rows with A, B and A give "A,B". CreateFilter later splits this text on commas,
            // semicolons or spaces.
            btnCopyMedicaids.Click += (s, e) => { teMedicaidFilter.Text = string.Join(",", CheckedLines.Values.Select(l => l.Medicaid).Distinct()); };
            btnSetLabel.Click += (s, e) => { SetLabel(); };
            btnGroupFilter.Click += (s, e) => { ResetGroupFilter(); };
            btnStatusFilter.Click += (s, e) => { cobStatusFilter.SelectedIndex = -1; };

            // The department list starts with a "NONE" entry, then one entry per database name,
            // then one "ALL EXCEPT" entry per name whose value carries a leading minus.
            // CreateFilter strips that minus and sets ExceptDB.
            cobDBFilter.Items.Add(new KeyItem(0, "", "NONE"));
            foreach (var dbName in ServiceProvider.DBNames)
            {
                cobDBFilter.Items.Add(new KeyItem(0, ServiceProvider.DBName(dbName), dbName));
            }

            foreach (var dbName in ServiceProvider.DBNames)
            {
                cobDBFilter.Items.Add(new KeyItem(0, "ALL EXCEPT " + ServiceProvider.DBName(dbName), $"-{dbName}"));
            }

            cobDBFilter.SelectedIndex = 0;

            // The first provider entry is an empty string, which SelectedProvider maps to null,
            // meaning no provider filter. After it come the distinct provider Ids.
            cobProviderFilter.Items.Add("");
            cobProviderFilter.Items.AddRange((from p in ServiceProvider.All
                                              select p.Value.Id).Distinct().ToArray());
            cobProviderFilter.SelectedIndex = 0;

            // Adds one item per status enum member, with the enum's int value as Id. CreateFilter
            // casts that Id back to the enum.
            foreach (ServiceLineStatus.Types type in Enum.GetValues(typeof(ServiceLineStatus.Types)))
            {
                cobStatusFilter.Items.Add(new KeyItem((int)type, ServiceLineStatus.GetTitle(type)));
            }

            // The items are KeyItem objects, so the list shows their Name property instead of
            // their ToString text.
            cobStatusFilter.DisplayMember = "Name";
        }

        /// <summary>
        /// Walks every control at any depth under parent. When this class declares a field with the
        /// same name as a control, the control is stored in that field. A matching field of an
        /// incompatible type makes SetValue throw.
        /// </summary>
        private void AssignControls(Control parent)
        {
            var self = typeof(ServiceLineGridPanel).GetTypeInfo();

            foreach (Control ctrl in parent.Controls)
            {
                // TypeInfo.GetDeclaredField returns only fields declared on this class, including
                // private ones. That is why the private control fields above can be matched.
                var field = self.GetDeclaredField(ctrl.Name);

                if (field != null)
                {
                    field.SetValue(this, ctrl);
                }

                // Recursion reaches controls nested in group boxes or sub-panels inside the
                // filters panel.
                if (ctrl.HasChildren)
                {
                    AssignControls(ctrl);
                }
            }
        }

        /// <summary>
        /// Clears both the id set kept in the text box Tag, which CreateFilter passes as
        /// ServiceLineIds, and the visible "SELECTED" text. Clearing only the text would leave the
        /// hidden id filter active.
        /// </summary>
        public void ResetGroupFilter()
        {
            teGroupFilter.Tag = null;
            teGroupFilter.Clear();
        }

        /// <summary>
        /// Lists the error codes of the selected RA line together with their descriptions. The row
        /// is taken from the first selected cell. Codes whose description lookup returns null or
        /// empty are left out of the list.
        /// </summary>
        private void GvRA__SelectionChanged(object sender, EventArgs e)
        {
            lstRAError_.Rows.Clear();

            var row = gvRA_.SelectedCells.Count == 0 ? null : gvRA_.Rows[gvRA_.SelectedCells[0].RowIndex];

            var record = row == null ? null : row.DataBoundItem as RALine;

            if (record != null)
            {
                foreach (var error in record.Errors)
                {
                    var title = RAErrorFacade.Instance.GetDescription(CMN.Adapt.Open, error);

                    if (!string.IsNullOrEmpty(title))
                    {
                        lstRAError_.Rows.Add(new object[] { error, title });
                    }
                }
            }
        }

        /// <summary>
        /// Presets the filters for claiming. Both ICD10 approval states and lines with a PA are
        /// included. Lines without ICD, lines without PA and paid lines are excluded: with
        /// chkWithoutPaid unchecked, SkipPaid becomes true. Delay is turned off.
        /// </summary>
        public void PrepareClaimFilters()
        {
            chkApprovedICD10.Checked = true;
            chkNotApprovedICD10.Checked = true;
            chkNoICD.Checked = false;
            chkNoPA.Checked = false;
            chkPA.Checked = true;
            chkWithoutPaid.Checked = false;
            chkDelay_.Checked = false;

            // Department becomes the entry whose value is "-PSS" and status becomes Billable. If
            // no entry matches, that combo keeps its current selection.
            SelectComboBoxItem(cobDBFilter, (item) => string.Equals(item.Value as string, "-PSS", StringComparison.OrdinalIgnoreCase));
            SelectComboBoxItem(cobStatusFilter, (item) => item.Id == (int)ServiceLineStatus.Types.Billable);
        }

        /// <summary>
        /// Selects the first KeyItem matching the predicate and stops. Entries that are not
        /// KeyItem, such as plain strings, are skipped.
        /// </summary>
        private void SelectComboBoxItem(System.Windows.Forms.ComboBox comboBox, Func<KeyItem, bool> predicate)
        {
            foreach (var item in comboBox.Items)
            {
                var keyItem = item as KeyItem;

                if (keyItem != null && predicate(keyItem))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Builds a ServiceLineFilter from the current state of the controls. Medicaid and error
        /// text are split on commas, semicolons and spaces with empty parts dropped. For example,
        /// "A, B;;C" gives A, B and C, and blank text gives an empty list, not null. No status
        /// selected gives LineStatus 0. ServiceLineIds is the set from SetGroupFilter, or null
        /// after ResetGroupFilter.
        /// </summary>
        public ServiceLineFilter CreateFilter()
        {
            var filter = new ServiceLineFilter()
            {
                Medicaids = teMedicaidFilter.Text.Trim().Split(new string[] { ",", ";", " " }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                Providers = string.IsNullOrEmpty(SelectedProvider) ? null : new List<string> { SelectedProvider },
                Label = teLabelFilter.Text.Trim(),
                Errors = teErrorFilter.Text.Trim().Split(new string[] { ",", ";", " " }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                SkipWithPA = !chkPA.Checked,
                SkipWithoutPA = !chkNoPA.Checked,
                SkipApprovedICD = !chkApprovedICD10.Checked,
                SkipNotApprovedICD = !chkNotApprovedICD10.Checked,
                SkipWithoutICD = !chkNoICD.Checked,
                SkipPaid = !chkWithoutPaid.Checked,
                LineStatus = cobStatusFilter.SelectedItem == null ? 0 : (ServiceLineStatus.Types)(cobStatusFilter.SelectedItem as KeyItem).Id,
                Name = teNameFilter.Text.Trim(),
                DB = (cobDBFilter.SelectedItem as KeyItem).Value as string,
                ServiceLineIds = teGroupFilter.Tag as HashSet<int>
            };

            // Handles an "ALL EXCEPT" entry: a value of "-X" sets ExceptDB and leaves DB as "X".
            // The "NONE" entry passes through unchanged as DB "NONE".
            if (filter.DB.StartsWith("-"))
            {
                filter.ExceptDB = true;
                filter.DB = filter.DB.Substring(1);
            }

            return filter;
        }

        /// <summary>
        /// Maps the combo's empty-string entry to null in both directions. The getter also returns
        /// null when nothing is selected, because a null SelectedItem cast as string is null.
        /// </summary>
        public string SelectedProvider
        {
            get
            {
                var provider = (cobProviderFilter.SelectedItem as string);
                return (provider == "") ? null : provider;
            }
            set
            {
                cobProviderFilter.SelectedItem = ((value == null) ? "" : value);
            }
        }

        /// <summary>
        /// Dispatches a double-click by column. Each column test is separate, so only the branch
        /// for the clicked column runs. Header rows (RowIndex below zero) are ignored. Several
        /// branches copy the cell value into a filter control instead of changing data.
        /// </summary>
        private void Grid__CellMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }

            // The PA column opens the PA history window for the row's line.
            if (e.ColumnIndex == cPA.Index)
            {
                var line = grid_.Rows[e.RowIndex].Tag as ServiceLine;

                if (line != null)
                {
                    ShowPAInformation(line);
                }
            }

            // Opens the page of the first listed ICD10 code, only for service dates on or after
            // ServiceEvent.ICD10Date and only when at least one code is present. Nothing opens
            // when ICD10Facade.Get finds no entry.
            if (e.ColumnIndex == cICD.Index)
            {
                var ev = grid_.Rows[e.RowIndex].Tag as ServiceEvent;

                if (ev != null && ev.ServiceDate >= ServiceEvent.ICD10Date && ev.ICD10 != null && ev.ICD10.Any())
                {
                    var icd10 = ICD10Facade.Get(ev.ICD10.First());

                    if (icd10 != null)
                    {
                        ICD10Http.Identifier.OpenWebPage(icd10.Url);
                    }
                }
            }

            // The Rate column opens the rate editor. A result of Abort clears the override,
            // setting Rate and Mod to null before saving. OK saves the Rate and Mod the line holds
            // after the dialog. Any other result changes nothing.
            if (e.ColumnIndex == cRate.Index)
            {
                var sl = grid_.Rows[e.RowIndex].Tag as ServiceLine;

                if (sl != null)
                {
                    var dlg = new RateEdit(sl);

                    var result = dlg.ShowDialog();

                    if (result == DialogResult.Abort)
                    {
                        sl.Rate = null;
                        sl.Mod = null;

                        var conn = CMN.Adapt.Open;
                        var trn = conn.BeginTransaction();

                        try
                        {
                            // The generated UPDATE touches only the Rate and Mod columns of this
                            // line, inside the transaction opened above.
                            SQLCommandFactory.Current.Update<ServiceLine>(sl, x => x.Rate, x => x.Mod).CreateCommand(conn, trn).ExecuteNonQuery();
                            trn.Commit();

                            // Rate and status are recomputed only after the commit, so the money
                            // cells show values that match the stored row. A failure skips this
                            // step and shows the exception message.
                            sl.CalculatedRate = ServiceLineFacade.Instance.CalculateRate(sl);
                            sl.Status = ServiceLineFacade.Instance.CalculateLineStatus(sl);

                            FillMoney(e.RowIndex, sl);
                        }
                        catch (Exception ex)
                        {
                            trn.Rollback();
                            MessageBox.Show(ex.Message);
                        }
                    }
                    else if (result == DialogResult.OK)
                    {
                        // Same save-and-recompute path as the Abort branch, except that Rate and
                        // Mod keep whatever the dialog left in the line.
                        var conn = CMN.Adapt.Open;
                        var trn = conn.BeginTransaction();

                        try
                        {
                            SQLCommandFactory.Current.Update<ServiceLine>(sl, x => x.Rate, x => x.Mod).CreateCommand(conn, trn).ExecuteNonQuery();
                            trn.Commit();

                            sl.CalculatedRate = ServiceLineFacade.Instance.CalculateRate(sl);
                            sl.Status = ServiceLineFacade.Instance.CalculateLineStatus(sl);


                            FillMoney(e.RowIndex, sl);
                        }
                        catch (Exception ex)
                        {
                            trn.Rollback();
                            MessageBox.Show(ex.Message);
                        }
                    }
                }
            }

            if (e.ColumnIndex == cMedicaid.Index)
            {
                // Replaces the Medicaid filter text with this row's Medicaid value.
                teMedicaidFilter.Text = grid_[e.ColumnIndex, e.RowIndex].Value as string;
            }

            if (e.ColumnIndex == cError.Index)
            {
                // Appends this row's error text to the error filter. Commas, dashes and spaces are
                // trimmed from both parts and from the result. For example, existing "E1" plus
                // cell "-X-E2" gives "E1,X-E2". With an empty filter, ",X-E2" trims to "X-E2".
                teErrorFilter.Text = (teErrorFilter.Text.Trim(new char[] { ',', '-', ' ' }) + "," + (grid_[e.ColumnIndex, e.RowIndex].Value as string).Trim(new char[] { ',', '-', ' ' })).Trim(new char[] { ',', '-', ' ' });
            }

            if (e.ColumnIndex == cName.Index)
            {
                teNameFilter.Text = grid_[e.ColumnIndex, e.RowIndex].Value as string;
            }

            // Selects the department entry whose value exactly matches the line's DB field. The
            // line's DB is used, not the cell text. "NONE" is skipped, so the filter is never
            // switched to the no-department entry this way.
            if (e.ColumnIndex == cDB.Index)
            {
                var database = GetLine(e.RowIndex);

                if (database != null && database.DB != "NONE")
                {
                    foreach (KeyItem item in cobDBFilter.Items)
                    {
                        if ((string)item.Value == database.DB)
                        {
                            cobDBFilter.SelectedItem = item;
                            break;
                        }
                    }
                }
            }

            // Goes through SelectedProvider, so an empty cell selects the "" entry and clears the
            // provider filter.
            if (e.ColumnIndex == cProvider.Index)
            {
                SelectedProvider = grid_[e.ColumnIndex, e.RowIndex].Value as string;
            }

            if (e.ColumnIndex == cLabel.Index)
            {
                teLabelFilter.Text = grid_[e.ColumnIndex, e.RowIndex].Value as string;
            }

            // The program type column edits the member's lock-in REF. The dialog is prefilled with
            // the current REF or an empty string.
            if (e.ColumnIndex == cProgramType.Index)
            {
                var line = grid_.Rows[e.RowIndex].Tag as ServiceLine;

                if (line != null)
                {
                    var dlg = new Utils.Dialog.AskText();
                    dlg.Value = line.LockInREF ?? "";

                    // Saves only when the dialog returns OK and the text starts with "REF",
                    // compared case-sensitively. Any other text is dropped without a message.
                    if (dlg.ShowDialog() == DialogResult.OK && dlg.Value.StartsWith("REF"))
                    {
                        var conn = CMN.Adapt.Open;
                        var trn = conn.BeginTransaction();

                        try
                        {
                            // The lock-in record is keyed by the line's Medicaid value, with the
                            // service date as its start date.
                            MemberLockInProviderFacade.Save(new MemberLockInProvider()
                            {
                                MemberId = line.Medicaid,
                                StartDate = line.ServiceDate,
                                REF = dlg.Value
                            }, conn, trn);

                            trn.Commit();

                            line.LockInREF = dlg.Value;
                            // The provider is looked up by the new REF on the same connection
                            // after the commit. The whole row is then redrawn, because the program
                            // type text can include both the REF and the NPI.
                            line.LockInItem = BillingProviderFacade.GetByREF(dlg.Value, conn);

                            FillLine(e.RowIndex);
                        }
                        catch (Exception ex)
                        {
                            trn.Rollback();
                            MessageBox.Show(ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens a modal window with one tab per PA record found for the line's Medicaid value,
        /// newest start date first. Each tab is a browser showing HTML tables of procedures,
        /// providers, full details and diagnoses. Nothing opens when no records are found or the
        /// line is null.
        /// </summary>
        public void ShowPAInformation(ServiceLine ev)
        {
            if (ev == null)
            {
                return;
            }

            var items = PAProviderFacade.Find(ev.Medicaid);

            if (items.Any())
            {
                var form = new Form();
                form.Size = new System.Drawing.Size(1500, 800);

                var tab = new TabControl();
                form.Controls.Add(tab);
                tab.Dock = DockStyle.Fill;

                // The PA number is both the tab key and part of the caption, and the browser is
                // added to the page looked up by that key.
                foreach (var item in items.OrderByDescending(x => x.StartDate))
                {
                    tab.TabPages.Add(item.PANumber, $"{item.PANumber}, {DTime.IntervalText(item.StartDate, item.EndDate)}");
                    var browser = new WebBrowser();
                    tab.TabPages[item.PANumber].Controls.Add(browser);
                    browser.Dock = DockStyle.Fill;
                    // Loads a blank page and writes an empty document so the browser has a
                    // document before the HTML below is assigned through DocumentText.
                    browser.Navigate("about:blank");

                    if (browser.Document != null)
                    {
                        browser.Document.Write("");
                    }

                    browser.DocumentText =
                    $"<h2>{item.PANumber}, {DTime.IntervalText(item.StartDate, item.EndDate)}<br/>{item.Ref} - {item.ProviderName} | {item.LastName}, {item.FirstName}</h2>" +
                    "<h2>Procedure Codes:</h2>" + PAProviderFacade.CreateHtmlTable(item.ProceduresInfo) +
                    "<h2>Providers:</h2>" + PAProviderFacade.CreateHtmlTable(item.ProvidersInfo) +
                    "<h2>Full Details:</h2>" + PAProviderFacade.CreateHtmlTable(item.CPTInfo) +
                    "<h2>ICD:</h2>" + PAProviderFacade.CreateHtmlTable(item.DiagnosisInfo);

                }

                // A form shown with ShowDialog is not disposed when it closes, so it is disposed
                // explicitly here. That also releases the browsers it holds.
                form.ShowDialog();
                form.Dispose();
            }
        }


        /// <summary>
        /// Custom painting for the Plan and Info columns. The cell is split into equal-width
        /// segments, one per DrawUnit, each filled with its back colour and with its text centred.
        /// Plan units read "&lt;units&gt;U" per daily plan entry, and Info units come from
        /// ServiceLineFacade. When no units are produced, Handled stays false and the cell gets the
        /// default painting.
        /// </summary>
        private void Grid__CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            List<DrawUnit> units = null;

            if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                if (e.ColumnIndex == cPlan.Index)
                {
                    var line = grid_.Rows[e.RowIndex].Tag as ServiceLine;

                    if (line != null)
                    {
                        // One segment per daily plan entry. For example, entries of 4 and 2 units
                        // draw "4U" and "2U" side by side.
                        units = line.DailyPlan.Select(p => new DrawUnit { Text = p.Units.ToString() + "U" }).ToList();
                    }
                }
                else if (e.ColumnIndex == cInfo.Index)
                {
                    var line = grid_.Rows[e.RowIndex].Tag as ServiceLine;

                    if (line != null)
                    {
                        units = ServiceLineFacade.Instance.GetServiceDrawUnits(line);
                    }
                }
            }

            // An empty unit list falls through as well, so a line without plan entries paints as
            // an ordinary, empty cell.
            if (units != null && units.Any())
            {
                var pp = DataGridViewPaintParts.Background | DataGridViewPaintParts.ErrorIcon |
                       DataGridViewPaintParts.Focus | DataGridViewPaintParts.SelectionBackground;

                // Paints background, selection, focus and error icon without the content first, so
                // the segments are drawn over them. The border is painted last, after the
                // segments.
                e.Paint(e.CellBounds, pp);

                var r = e.CellBounds;
                var g = e.Graphics;

                // Integer division. For example, a 100-pixel cell with 3 units gives 33-pixel
                // segments at offsets 0, 33 and 66, and the last pixel column keeps the background
                // already painted.
                var unitWidth = r.Width / units.Count;

                var rects = new System.Drawing.RectangleF[units.Count];

                for (int i = 0; i < units.Count; i++)
                {
                    rects[i] = new System.Drawing.RectangleF(r.X + unitWidth * i, r.Y, unitWidth, r.Height);
                    var text = units[i].Text;

                    // Selection is checked per cell. In a selected cell every segment uses the
                    // highlight colours and ignores the unit's own colours.
                    var sel = grid_.Rows[e.RowIndex].Cells[e.ColumnIndex].Selected;

                    var backPen = new System.Drawing.Pen(sel ? System.Drawing.SystemColors.Highlight : units[i].BackColor);
                    var textPen = new System.Drawing.Pen(sel ? System.Drawing.SystemColors.HighlightText : units[i].ForeColor);

                    g.FillRectangle(backPen.Brush, rects[i]);

                    var unitFont = units[i].Font;

                    if (unitFont == null)
                    {
                        unitFont = grid_.Font;
                    }

                    // Centres the text in its segment: the offset is half of the space left over.
                    // For example, a 20-pixel-high segment with 14-pixel text starts the text 3
                    // pixels down.
                    var measure = g.MeasureString(text, unitFont);
                    var y = rects[i].Y + (rects[i].Height - measure.Height) / 2.0f;
                    var x = rects[i].X + (rects[i].Width - measure.Width) / 2;

                    g.DrawString(text, unitFont, textPen.Brush, new System.Drawing.RectangleF(x, y, measure.Width, measure.Height));
                    backPen.Dispose();
                    textPen.Dispose();

                    if (i > 0)
                    {
                        using (var separator = new System.Drawing.Pen(System.Drawing.Brushes.Gray, 0.01f))
                        {
                            g.DrawLine(separator, rects[i].X, rects[i].Y, rects[i].X, rects[i].Bottom);
                        }
                    }

                }

                // The border is drawn after the segments so they cannot cover it. Handled then
                // stops the grid from painting the cell again.
                e.Paint(e.CellBounds, DataGridViewPaintParts.Border);

                e.Handled = true;
            }
        }

        /// <summary>
        /// Reacts to a change of the current row. It first clears the RA grid, the error list and
        /// the info label, then shows the current line's RA lines, EOB errors, plan summary and ICD
        /// text. Rows without a ServiceLine Tag leave everything cleared.
        /// </summary>
        private void Grid__SelectionChanged(object sender, EventArgs e)
        {
            gvRA_.DataSource = null;
            lstRAError_.Rows.Clear();
            lblInfo_.Text = "";

            var record = grid_.CurrentRow == null ? null : grid_.CurrentRow.Tag as ServiceLine;

            if (record != null)
            {
                // RA lines are fetched only in EachLine mode and only once per line. A null
                // RALines means not loaded yet, and an empty list counts as loaded.
                if (GetRALoadingType == RALoadingType.EachLine && record.RALines == null)
                {
                    var currentCursor = Cursor.Current;
                    Cursor.Current = Cursors.WaitCursor;
                    // DoEvents lets the cleared controls and the wait cursor repaint before the
                    // blocking database call.
                    Application.DoEvents();

                    record.RALines = RALineFacade.Instance.GetList(CMN.Adapt.Open, record.ServiceDate, record.Medicaid, record.Provider);
                    Application.DoEvents();

                    Cursor.Current = currentCursor;
                }

                // Merges the stored RA lines with RecentRALines, dropping duplicates by RALine
                // equality, and orders them by ICN, highest first.
                var raLines = (record.RALines ?? new List<RALine>()).Union(record.RecentRALines).OrderByDescending(r => r.ICN).ToArray();

                gvRA_.DataSource = raLines;

                Application.DoEvents();

                // The last EOB codes are listed only when the line has no RA lines at all. When RA
                // lines exist, the error list fills from the RA grid's own selection handler.
                if (!raLines.Any() && record.LastEOB != null && record.LastEOB.Any())
                {
                    foreach (var error in record.LastEOB)
                    {
                        var title = RAErrorFacade.Instance.GetDescription(CMN.Adapt.Open, error);

                        if (!string.IsNullOrEmpty(title))
                        {
                            lstRAError_.Rows.Add(new object[] { error, title });
                        }
                    }
                }

                // The first info line is "Schedule on <date>". Each plan line adds "<key>:
                // <code>-<units>U".
                var info = new List<string>();

                info.Add($"Schedule on {record.ServiceDate.ToLongDateString()}");

                var plan = record.ServicePlan;

                if (plan != null)
                {
                    foreach (var key in plan.Items.Keys)
                    {
                        var lines = plan.Items[key];

                        if (lines.Count > 0)
                        {
                            foreach (var line in lines)
                            {
                                info.Add($"{key.ToString()}: {line.Code.ToString()}-{line.Units.ToString()}U");
                            }
                        }
                    }

                    // Identical info lines are collapsed. A line that appears once is indented
                    // with three spaces, and one that appears twice is prefixed "2 x ". Without a
                    // plan the label stays empty apart from the ICD text.
                    lblInfo_.Text = string.Join("\n", info.GroupBy(x => x).Select(x => (x.Count() == 1 ? "   " : (x.Count().ToString() + " x ")) + x.First()));
                }

                // The ICD text drops its commas and turns newlines into ", ". For example,
                // "A,B\nC" becomes "AB, C".
                if (record.ICDText != null)
                {
                    lblInfo_.Text += "\n---------\n" + record.ICDText.Replace(",", "").Replace("\n", ", ");
                }

                Application.DoEvents();
            }
        }

        /// <summary>
        /// Only stores the list that Lines returns. The grid is drawn separately by ShowLines.
        /// </summary>
        public void SetLines(List<ServiceLine> lines)
        {
            lines_ = lines;
        }

        /// <summary>
        /// Stores the group's ids in the text box Tag for CreateFilter and shows "SELECTED".
        /// SetEquals compares against the last displayed set by ServiceLine equality and ignores
        /// order and duplicates, so the event fires only for a different group that has a
        /// subscriber.
        /// </summary>
        public void SetGroupFilter(List<ServiceLine> lines)
        {
            teGroupFilter.Tag = new HashSet<int>(lines.Select(l => l.Id));
            teGroupFilter.Text = "SELECTED";
            if (DisplayGroup != null && !displayedLines_.SetEquals(lines))
            {
                DisplayGroup(lines);
            }
        }


        /// <summary>
        /// The set of lines last passed to ShowLines. It starts empty, so the first SetGroupFilter
        /// with any lines raises DisplayGroup.
        /// </summary>
        HashSet<ServiceLine> displayedLines_ = new HashSet<ServiceLine>();

        /// <summary>
        /// Rebuilds the grid from the given lines, ordered by Medicaid, service date and service
        /// type. Each row's Tag is set before FillLine runs, because FillLine reads the line from
        /// the Tag.
        /// </summary>
        public void ShowLines(List<ServiceLine> lines, System.Windows.Forms.ProgressBar progress)
        {
            // Remember the group that was to be displayed.
            displayedLines_ = new HashSet<ServiceLine>(lines);

            grid_.Rows.Clear();

            // Column autosizing is switched off while rows are added and restored to
            // DisplayedCells afterwards, so columns are not resized after every row.
            grid_.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid_.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;

            var data = lines.OrderBy(e => e.Medicaid).ThenBy(e => e.ServiceDate).ThenBy(e => e.ServiceType).ToList();

            progress.Maximum = data.Count;
            progress.Minimum = 0;
            progress.Value = 0;

            progress.Visible = true;

            foreach (var ev in data)
            {
                var n = grid_.Rows.Add();

                grid_.Rows[n].Tag = ev;

                FillLine(n);

                // The progress bar moves only every 1000 rows. For example, 2500 rows set it to 0,
                // 1000 and 2000 before it is hidden.
                if (n % 1000 == 0)
                {
                    progress.Value = n;
                }
            }

            progress.Visible = false;

            grid_.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;

            // Header totals and the claimable amount are computed over the whole list passed in,
            // not over the rows currently visible.
            cToBill.HeaderText = $"To Bill: ${lines.Sum(e => e.ToBill)}";
            cPaid.HeaderText = $"Paid: ${lines.Sum(e => e.Paid)}";
            cOwn.HeaderText = $"Own: ${lines.Sum(e => e.Own)}";

            // Uses the delay checkbox as it is when ShowLines runs. Toggling the checkbox later
            // does not update this label here.
            lblClaimable_.Text = $"Claimable: ${GetBillableAmount(chkDelay_.Checked, lines)}";
        }

        private ServiceLine GetLine(int rowIndex)
        {
            return grid_.Rows[rowIndex].Tag as ServiceLine;
        }

        /// <summary>
        /// Builds a new dictionary keyed by row index on every access, walking all rows each time.
        /// The indexes are valid only until the grid is refilled.
        /// </summary>
        public Dictionary<int, ServiceLine> CheckedLines
        {
            get
            {
                var result = new Dictionary<int, ServiceLine>();
                foreach (DataGridViewRow row in grid_.Rows)
                {
                    var val = row.Cells[cCheck.Name].Value;

                    // A cell that is null or an empty string counts as unchecked. Any other value
                    // goes through Convert.ToBoolean, so true or "True" counts as checked. Rows
                    // whose Tag is not a ServiceLine are skipped.
                    if (val != null && (val as string) != "" && Convert.ToBoolean(val))
                    {
                        var line = row.Tag as ServiceLine;

                        if (line != null)
                        {
                            result.Add(row.Index, line);
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Includes every row. A row whose Tag is not a ServiceLine maps to null.
        /// </summary>
        public Dictionary<int, ServiceLine> AllLines
        {
            get
            {
                var result = new Dictionary<int, ServiceLine>();
                foreach (DataGridViewRow row in grid_.Rows)
                {
                    result.Add(row.Index, row.Tag as ServiceLine);
                }

                return result;
            }
        }

        /// <summary>
        /// Set only by SetLines. While it is unset, Lines returns a new empty list each time, so
        /// items added to that list are not kept.
        /// </summary>
        List<ServiceLine> lines_ = null;

        public List<ServiceLine> Lines
        {
            get
            {
                return lines_ ?? new List<ServiceLine>();
            }
        }


        /// <summary>
        /// Asks for a label, trims it and upper-cases it. Blank input clears the label to null. The
        /// new value is applied to the checked lines in memory, then only the Label column is saved
        /// in one transaction.
        /// </summary>
        public void SetLabel()
        {
            var dlg = new Utils.Dialog.AskText();

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // For example, input " claim7 " becomes "CLAIM7", and only spaces becomes null.
                var newval = dlg.Value.Trim() == "" ? null : dlg.Value.Trim().ToUpper();

                var lines = CheckedLines;

                // Keeps each line's previous label, keyed by the ServiceLine object, so a failed
                // save can restore it.
                var oldValues = lines.ToDictionary(x => x.Value, x => x.Value.Label);

                lines.Values.ToList().ForEach(x => x.Label = newval);

                var conn = CMN.Adapt.Open;
                var trn = conn.BeginTransaction();

                try
                {
                    var command = SQLCommandFactory.Current.Update<ServiceLine>(lines.Values.ToList(), x => x.Label).CreateCommand(conn, trn);
                    command.ExecuteNonQuery();
                    trn.Commit();

                    foreach (var line in lines)
                    {
                        FillLabel(line.Key, line.Value);
                    }
                }
                catch (Exception ex)
                {
                    trn.Rollback();
                    // On failure the in-memory labels go back to their previous values. The label
                    // cells were not touched yet, so they still match.
                    lines.Values.ToList().ForEach(x => x.Label = oldValues[x]);
                    MessageBox.Show(ex.Message);
                }
            }

        }

        /// <summary>
        /// A null label is shown as an empty cell.
        /// </summary>
        private void FillLabel(int rowIndex, ServiceLine line)
        {
            grid_[cLabel.Index, rowIndex].Value = line.Label == null ? "" : line.Label;
        }

        /// <summary>
        /// Writes the per-unit amount of CalculatedRate and the own, paid, to-bill and status
        /// cells. The rate cell turns yellow when the line has an explicit Rate override and stays
        /// white otherwise.
        /// </summary>
        private void FillMoney(int rowIndex, ServiceLine line)
        {
            grid_[cRate.Index, rowIndex].Value = line.CalculatedRate.AmountPerUnit.ToString();
            grid_[cRate.Index, rowIndex].Style.BackColor = line.Rate == null ? System.Drawing.Color.White : System.Drawing.Color.Yellow;
            grid_[cOwn.Index, rowIndex].Value = line.Own;
            grid_[cPaid.Index, rowIndex].Value = line.Paid;
            grid_[cToBill.Index, rowIndex].Value = line.ToBill;
            grid_[cStatus.Index, rowIndex].Value = ServiceLineStatus.GetTitle(line.Status.Type);
        }

        /// <summary>
        /// Writes every column of row n from its ServiceLine Tag and leaves rows without one
        /// untouched. It also stores the computed PA text in line.PAError, so the line keeps that
        /// value after drawing.
        /// </summary>
        public void FillLine(int n)
        {
            var line = GetLine(n);

            if (line != null)
            {
                // Eligibility shows blank on white when unknown, "YES" on light green when
                // eligible, and "NO" on light grey otherwise.
                grid_[cEligibility.Index, n].Value = (line.Eligibility == null ? "" : (line.Eligibility.IsEligibile ? "YES" : "NO"));
                grid_[cEligibility.Index, n].Style.BackColor = line.Eligibility == null ? System.Drawing.Color.White : (line.Eligibility.IsEligibile ? System.Drawing.Color.LightGreen : System.Drawing.Color.LightGray);

                grid_[cName.Index, n].Value = line.FullName;
                grid_[cMedicaid.Index, n].Value = line.Medicaid;
                grid_[cDB.Index, n].Value = line.DB;
                grid_[cProvider.Index, n].Value = line.Provider;

                // Shows the date with "/" separators, then " - " and the first three letters of
                // the English day name, such as "Mon". The cell is grey for inactive lines.
                grid_[cDate.Index, n].Value = DTime.ToyyyyMMdd(new DTime(line.ServiceDate), "/") + " - " + line.ServiceDate.DayOfWeek.ToString().Substring(0, 3);
                grid_[cDate.Index, n].Style.BackColor = (line.IsActive) ? System.Drawing.Color.White : System.Drawing.Color.LightGray;

                // Starts from the program type's text. FFS lines before the ICD10 date add
                // ":<REF>" and ",NPI<npi>", and a rendering provider adds ":<id>". Outer
                // separators are trimmed. For example, FFS with no REF, NPI 123 and rendering R1
                // gives "FFS,NPI123:R1".
                var programType = line.ProgramType.ToString();

                if (line.ProgramType == MedicaidProviderType.FFS && line.ServiceDate < ServiceItemFacade.ICD10Date)
                {
                    if (!string.IsNullOrEmpty(line.LockInREF))
                    {
                        programType += $":{line.LockInREF}";
                    }

                    if (line.LockInItem != null)
                    {
                        programType += $",NPI{line.LockInItem.NPI}";
                    }
                }

                if (!string.IsNullOrEmpty(line.RenderingProviderId))
                {
                    programType += $":{line.RenderingProviderId}";
                }

                grid_[cProgramType.Index, n].Value = programType.Trim(' ', ',', ':');

                grid_[cCPT.Index, n].Value = line.CPT;

                // The PA checks run in a fixed priority order, and only the first failing one sets
                // the reason and colour. The provider, detail procedure code and detail date
                // checks apply only to FFS lines. Lines without a PA keep white and only the PA
                // number, if there is one.
                var error = line.PAItem == null ? "" : line.PAItem.PA;
                var paerror = "";
                var paColor = System.Drawing.Color.White;

                if (line.HasPA)
                {
                    if (!line.HasPAOnDate)
                    {
                        paerror = "OUT OF DATE";
                        paColor = System.Drawing.Color.Yellow;
                    }
                    else if (!line.HasPALineCPT)
                    {
                        paerror = "NO PROC CODE";
                        paColor = System.Drawing.Color.Pink;
                    }
                    else if (!line.HasPALineModifier)
                    {
                        paerror = "NO MODIFIER";
                        paColor = System.Drawing.Color.LightPink;
                    }
                    else if (!line.HasPADetailsProvider && line.ProgramType == MedicaidProviderType.FFS)
                    {
                        paerror = "NO PROVIDER";
                        paColor = System.Drawing.Color.Orange;
                    }
                    else if (!line.HasPADetailsCPT && line.ProgramType == MedicaidProviderType.FFS)
                    {
                        paerror = "NO DETAILS PROC CODE";
                        paColor = System.Drawing.Color.Pink;
                    }
                    else if (!line.HasPADetailsOnDate && line.ProgramType == MedicaidProviderType.FFS)
                    {
                        paerror = "NO DETAILS ON DATE";
                        paColor = System.Drawing.Color.Yellow;
                    }
                    else if (line.HasPAMultiplyLines)
                    {
                        paerror = "MULTIPLY LINES";
                        paColor = System.Drawing.Color.LightBlue;
                    }
                    else if (line.HasPAMultiplyDetails)
                    {
                        paerror = "DETAILS vs LINES";
                        paColor = System.Drawing.Color.LightBlue;
                    }
                }

                // An internal PA error replaces everything else. Otherwise the text is "<reason> -
                // <PA number>", with the dash only when both parts exist. For example, "NO
                // MODIFIER - 123" with a reason, or just "123" without one.
                line.PAError = paerror;

                if (!string.IsNullOrEmpty(line.PAInternalError))
                {
                    line.PAError = line.PAInternalError;
                }
                else
                {
                    line.PAError = (paerror + ((string.IsNullOrEmpty(paerror) || string.IsNullOrEmpty(error)) ? "" : " - ") + error).Trim('-', ' ');
                }

                grid_[cPA.Index, n].Value = line.PAError;
                grid_[cPA.Index, n].Style.BackColor = paColor;

                grid_[cICD.Index, n].Value = line.FirstICD;

                // Marks the ICD cell green when that code is approved for this member. This
                // happens only on or after ServiceItemFacade.ICD10Date, and it makes one database
                // call per row while ShowLines runs.
                if (line.ServiceDate >= ServiceItemFacade.ICD10Date && line.FirstICD != null && !string.IsNullOrEmpty(line.ICD))
                {
                    grid_[cICD.Index, n].Style.BackColor = ICD10ApproveStatusFacade.Instance.IsApproved(CMN.Adapt.Open, line.FirstICD, line.Medicaid) ? System.Drawing.Color.LightGreen : System.Drawing.Color.White;
                }

                // Info and Plan hold empty values because their content is drawn by
                // Grid__CellPainting directly from the line.
                grid_[cInfo.Index, n].Value = "";
                grid_[cPlan.Index, n].Value = "";

                FillMoney(n, line);

                grid_[cClaims.Index, n].Value = line.ClaimsInfo;

                FillLabel(n, line);

                // The status value is wrapped in dashes before the last EOB text. For example,
                // status "X" and text "E2" give "-X-E2", and the Error double-click trims those
                // dashes back off.
                grid_[cError.Index, n].Value = (string.IsNullOrEmpty(line.TellusStatus) ? "" : "-" + line.TellusStatus + "-") + line.LastEOBText;
            }
        }

        /// <summary>
        /// Creates one Load task per distinct provider among the checked lines, holding that
        /// provider's lines. Tasks follow the order in which each provider first appears.
        /// </summary>
        public List<Task> CreateCheckedLinesViewTask()
        {
            var tasks = new List<Task>();

            var providerIds = CheckedLines.Values.GroupBy(x => x.Provider);

            foreach (var providerId in providerIds)
            {
                tasks.Add(new Task()
                {
                    Provider = providerId.Key,
                    Type = TaskType.Load,
                    Lines = providerId.ToList()
                });
            }


            return tasks;
        }

        /// <summary>
        /// Voids the checked adjustable lines. The delay flag does not matter on the void path.
        /// </summary>
        public void SendVoid()
        {
            SendClaim(ClaimType.VOID, false);
        }

        /// <summary>
        /// Builds one CLAIM task per line, with the claim XML from CreateClaim and the same
        /// priority for every task. Each line needs non-null Eligibility and CalculatedRate. The
        /// service date serves as both start and end date, and the provider and the lock-in REF are
        /// each passed twice.
        /// </summary>
        private List<Claiming.CTask> PrepareClaimTasks(List<ServiceLine> lines, int priority)
        {
            var tasks = new List<Claiming.CTask>();

            foreach (var line in lines)
            {
                var lockInREF = line.LockInREF;

                var claimLine = new CreateClaim(
                line.PAItem == null ? null : line.PAItem.PA,
                line.Eligibility.Member,
                line.Eligibility.LastName.Trim(),
                line.Eligibility.FirstName.Trim(),
                line.ToBill,
                lockInREF,
                line.Provider,
                line.Provider,
                lockInREF,
                new DTime(line.Eligibility.DOB),
                new DTime(line.ServiceDate),
                new DTime(line.ServiceDate),
                line.CalculatedRate.Modifier,
                line.CPT,
                line.Eligibility.Sex,
                line.ICDForBilling(),
                (uint)line.Units
                               );

                tasks.Add(new Claiming.CTask()
                {
                    Provider = line.Provider,
                    Sort = priority,
                    CreateTime = DTime.Now,
                    Medicaid = line.Medicaid,
                    ServiceDate = new DTime(line.ServiceDate),
                    Text = claimLine.XML,
                    Type = Claiming.CTask.Types.CLAIM,
                    ServiceLineId = line.Id
                });
            }

            return tasks;
        }

        /// <summary>
        /// Sums ToBill minus Paid over lines that ServiceLineFacade counts as billable; the negated
        /// delay flag is passed along. For example, billable lines of 100/30 and 50/0 give 120.
        /// </summary>
        public float GetBillableAmount(bool delayBilling, List<ServiceLine> lines)
        {
            return lines.Where(l => ServiceLineFacade.Instance.IsBillable(l, !delayBilling)).ToList().Sum(x => x.ToBill - x.Paid);
        }

        /// <summary>
        /// BASE sends checked billable lines, or all checked lines when forced, under a new package
        /// number. ADJUSTMENT and VOID send checked adjustable lines that have a last paid ICN.
        /// Processed lines get the label "CLAIM&lt;n&gt;", "ADJUST&lt;n&gt;" or "VOID&lt;n&gt;",
        /// which is saved in one transaction. A failed save returns before any upload prompt.
        /// </summary>
        public void SendClaim(ClaimType type, bool delayBilling, bool forceNewClaim = false)
        {
            var processed = new Dictionary<int, ServiceLine>();

            var tasks = new List<string>();

            if (type == ClaimType.BASE)
            {
                // forceNewClaim skips the billability check. The delayBilling argument only
                // selects lines here, since Prepare837p always receives delayBilling false.
                var lines = forceNewClaim
                    ? CheckedLines.ToDictionary(x => x.Key, x => x.Value)
                    : CheckedLines.Where(l => ServiceLineFacade.Instance.IsBillable(l.Value, !delayBilling)).ToDictionary(x => x.Key, x => x.Value);
                // The lines written to the file come from SplitLines, while the labels are applied
                // to the checked lines themselves.
                var scLines = ServiceLineFacade.SplitLines(lines.Values.ToList());

                if (lines.Any())
                {
                    var tcn = Claiming.ClaimPackage.Create(Claiming.ClaimPackage.Types.BASE);
                    tasks.Add(Engine.Prepare837p(scLines.ToArray(), tcn, type, force: false, delayBilling: false));

                    foreach (var line in lines)
                    {
                        processed[line.Key] = line.Value;
                        line.Value.Label = $"CLAIM{tcn}";
                    }
                }
            }
            else if (type == ClaimType.ADJUSTMENT || type == ClaimType.VOID)
            {
                // Only lines that ServiceLineFacade counts as adjustable take part in adjustments
                // and voids.
                var lines = CheckedLines.Where(l => ServiceLineFacade.Instance.IsAdjustable(l.Value)).ToDictionary(x => x.Key, x => x.Value);

                if (lines.Any())
                {
                    var keys = lines.Select(s => s.Value.Id).ToList();

                    uint tcnC4C5;

                    if (keys.Any())
                    {
                        // Paid RA lines for these line ids come from the database and are merged
                        // with RecentRALines. Lines that are not paid are removed.
                        var ral = RALineFacade.Instance.GetByLines(CMN.Adapt.Open, keys);

                        // RecentRALines are taken from every checked row, not only from the
                        // adjustable ones.
                        var added = CheckedLines.Values.SelectMany(l => l.RecentRALines);

                        var ra = ral.Union(added).ToList();

                        ra.RemoveAll(x => !x.IsPaid);
                        // Groups by provider, Medicaid and date and keeps the line with the
                        // highest ICN. For example, paid ICNs 5 and 9 for the same key give 9,
                        // which becomes LastPaidICN.
                        var grouped = ra.GroupBy(l => new ServiceLineKey() { Provider = l.Provider, Medicaid = l.Medicaid, Date = l.ServiceDate }).ToDictionary(x => x.Key, x => x.OrderBy(s => s.ICN).Last());

                        foreach (var paid in lines)
                        {
                            RALine line;
                            if (grouped.TryGetValue(paid.Value.Key, out line))
                            {
                                paid.Value.LastPaidICN = line.ICN;
                            }
                        }
                    }

                    // Lines with no paid ICN are removed before the package is created, so they
                    // are neither sent nor relabelled; with none left no package is created.
                    foreach (var k in lines.Where(x => x.Value.LastPaidICN == null).Select(x => x.Key).ToList())
                    {
                        lines.Remove(k);
                    }

                    if (lines.Any())
                    {
                        // The package type follows the claim type: ADJUST for adjustments, VOID
                        // for voids.
                        tcnC4C5 = Claiming.ClaimPackage.Create(type == ClaimType.ADJUSTMENT ? Claiming.ClaimPackage.Types.ADJUST : Claiming.ClaimPackage.Types.VOID);
                        tasks.Add(Engine.Prepare837p(lines.Select(l => l.Value).ToArray(), tcnC4C5, type, force: false, delayBilling: false));

                        foreach (var line in lines)
                        {
                            processed[line.Key] = line.Value;
                            line.Value.Label = $"{(type == ClaimType.ADJUSTMENT ? "ADJUST" : "VOID")}{tcnC4C5}";
                        }
                    }
                }

            }

            // Labels are saved only when some line was processed. The label cells are refreshed by
            // row index after the commit.
            if (processed.Any())
            {
                var conn = CMN.Adapt.Open;
                var trn = conn.BeginTransaction();

                try
                {
                    var command = SQLCommandFactory.Current.Update<ServiceLine>(processed.Values.ToList(), x => x.Label).CreateCommand(conn, trn);

                    command.ExecuteNonQuery();

                    trn.Commit();

                    foreach (var key in processed)
                    {
                        FillLabel(key.Key, key.Value);
                    }

                }
                catch (Exception ex)
                {
                    trn.Rollback();
                    MessageBox.Show(ex.Message);
                    return;
                }
            }

            // Each generated path gets its own upload prompt, and each branch above produces at
            // most one path.
            foreach (var task in tasks)
            {
                PromptClaimUpload(task);
            }
        }

        /// <summary>
        /// Shows where the claim file was saved. Answering No opens its folder; Yes starts the
        /// upload robot with that file.
        /// </summary>
        private void PromptClaimUpload(string filePath)
        {
            var claimFile = ResolveGeneratedClaimFile(filePath);
            var folder = Path.GetDirectoryName(claimFile);

            if (MessageBox.Show("Saved to " + claimFile + "\r\n\r\nWould you like to upload file by robot?", "Send Claims", MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                OpenFolder(folder);
                return;
            }

            StartClaimUploadRobot(claimFile);
        }

        /// <summary>
        /// Accepts either a file path or a folder. An existing file is returned as it is. Otherwise
        /// the folder, or the parent of the given path, is used when it contains exactly one file.
        /// For example, one file in the folder returns that file, and two files return the input
        /// unchanged.
        /// </summary>
        private string ResolveGeneratedClaimFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                return filePath;
            }

            // A path that exists as a folder is used directly. Any other path falls back to its
            // parent directory.
            var folder = Directory.Exists(filePath) ? filePath : Path.GetDirectoryName(filePath);

            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                var files = Directory.GetFiles(folder);

                if (files.Length == 1)
                {
                    return files[0];
                }
            }

            return filePath;
        }

        /// <summary>
        /// Uses the credential whose Login equals the fixed login value, and shows a message
        /// instead when there is none. The robot runs with Headless false and writes its result to
        /// "upload-result.txt" next to the claim file.
        /// </summary>
        private void StartClaimUploadRobot(string filePath)
        {
            var credential = Engine.GetMMISPasswords(TELBELIA.ConnectConfig.ConnectToCloud).FirstOrDefault(x => x.Login == "TPID000000");

            if (credential == null)
            {
                MessageBox.Show("MMIS credentials not found for TPID000000.");
                return;
            }

            // Path.GetDirectoryName of the resolved file decides where the robot's result file
            // goes.
            var resultPath = Path.Combine(Path.GetDirectoryName(filePath), "upload-result.txt");
            TELBELIA.Robots.BaseRobot<TELBELIA.Robots.Eligibility.EligibilityRobotRequest> robot = new TELBELIA.Robots.Eligibility.EligibilityRobot();
            int uploadFinishedMessageShown = 0;

            robot.Start(new TELBELIA.Robots.Eligibility.EligibilityRobotRequest()
            {
                Login = credential.Login,
                Password = credential.Password,
                SecretCode = credential.SecretCode,
                FilePath = filePath,
                ResultPath = resultPath,
                Headless = false,
                ProgressChanged = context =>
                {
                    if (context == null || context.Progress == null || !context.Progress.Done)
                    {
                        return;
                    }

                    // Exchange returns the previous value. The first Done callback sees 0 and
                    // shows the message, and any later callback sees 1 and returns.
                    if (System.Threading.Interlocked.Exchange(ref uploadFinishedMessageShown, 1) == 1)
                    {
                        return;
                    }

                    // BeginInvoke moves the message box onto the grid's UI thread. The text in the
                    // result file is preferred over the progress message, with a default text when
                    // both are blank.
                    grid_.BeginInvoke(new Action(() =>
                    {
                        var text = File.Exists(resultPath) ? File.ReadAllText(resultPath) : context.Progress.Message;
                        MessageBox.Show(string.IsNullOrWhiteSpace(text) ? "Claim upload robot finished." : text);
                    }));
                }
            });

            MessageBox.Show("Claim upload robot started.");
        }

        /// <summary>
        /// Hands the folder path to Process.Start. Blank paths are ignored.
        /// </summary>
        private void OpenFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return;
            }

            System.Diagnostics.Process.Start(folder);
        }

        /// <summary>
        /// Writes one CSV task file per provider for the checked adjustable lines with paid RA
        /// lines. The columns are Username, Password, ICN and Amount. Providers without a
        /// credential get a message and are skipped. Each file is saved under a unique
        /// "adjust-&lt;guid&gt;" name in a fixed node-task folder.
        /// </summary>
        public void AdjustPerNodeRobot()
        {
            var mmisPasswords = Engine.GetMMISPasswords(TELBELIA.ConnectConfig.ConnectToCloud);

            var lines = CheckedLines.Where(l => ServiceLineFacade.Instance.IsAdjustable(l.Value)).ToDictionary(x => x.Key, x => x.Value);

            if (lines.Any())
            {
                var keys = lines.Select(s => s.Value.Id).ToList();

                if (keys.Any())
                {
                    var ral = RALineFacade.Instance.GetByLines(CMN.Adapt.Open, keys);

                    // Here RecentRALines come only from the adjustable lines, not from all checked
                    // rows.
                    var added = lines.Values.SelectMany(l => l.RecentRALines);

                    var ra = ral.Union(added).ToList();
                    ra.RemoveAll(x => !x.IsPaid);

                    foreach (var pair in ra.GroupBy(l => l.Provider))
                    {
                        // Matches credentials by ProviderId, not by login.
                        var credential = mmisPasswords.FirstOrDefault(f => f.ProviderId == pair.Key);
                        if (credential == null)
                        {
                            MessageBox.Show($"MMIS credentials not found for provider {pair.Key}");
                            continue;
                        }

                        string[] headers = new string[] { "Username", "Password", "ICN", "Amount" };
                        var rows = new List<List<string>>();

                        // One row per Medicaid and date within the provider. Each row holds the
                        // highest ICN and the ToBill of the first checked line with the same date,
                        // provider and Medicaid.
                        foreach (var line in pair.GroupBy(p => new ServiceLineKey() { Provider = pair.Key, Medicaid = p.Medicaid, Date = p.ServiceDate }).ToDictionary(x => x.Key, x => x.ToList()))
                        {
                            var sl = lines.Values.FirstOrDefault(f => f.ServiceDate == line.Key.Date && f.Provider == line.Key.Provider && f.Medicaid == line.Key.Medicaid);
                            var icn = line.Value.OrderBy(x => x.ICN).Last().ICN;
                            List<string> row = new List<string>();
                            // Login and password appear only in the first data row, and later rows
                            // leave them blank. For example, three keys give [login, password,
                            // icn1, amt1], then ["", "", icn2, amt2], and so on.
                            row.Add(rows.Any() ? "" : credential.Login);
                            row.Add(rows.Any() ? "" : credential.Password);
                            row.Add(icn.ToString());
                            row.Add(sl.ToBill.ToString());

                            rows.Add(row);
                        }

                        // The GUID keeps each provider's task file name unique across calls.
                        string key = "adjust-" + Guid.NewGuid().ToString();
                        string text = Common.CsvExport.Generate(rows, ",", headers);

                        Common.CsvExport.Save("task", text, false, "c:\\kdcdata\\nodetask\\" + key);
                    }
                }

            }
        }

        /// <summary>
        /// Signature for DisplayGroup. It receives the group of lines that SetGroupFilter was
        /// given.
        /// </summary>
        public delegate void DisplayGroupEvent(List<ServiceLine> lines);

    }

}
