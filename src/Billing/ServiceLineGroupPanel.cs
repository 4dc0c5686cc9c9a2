/*
 * Runs a grid of grouped service lines with one text column per non-generic public property of
 * ServiceLineGroup, plus a strip of controls that has a checkbox per bool property of
 * ServiceLineGroupFilter. The owner must set GetServiceLines before Refresh runs, because Refresh
 * calls it unconditionally; GetLineFilter is optional. Refresh copies the checkbox states into a
 * filter and shows or hides columns from it. It then narrows the lines with the external filter
 * when there is one, asks ServiceLineFacade to group them using the spinner's percentage, and
 * fills one row per group. Double-clicking a row raises SetGroupFilter with that group's lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Diagnostics.Contracts;
using System.Windows.Forms;
using System.Text;
using System.Drawing;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using CMN;

namespace Billing
{
    public class ServiceLineGroupPanel
    {
        public event SetGroupFilterEvent SetGroupFilter;
        public GetLines GetServiceLines { get; set; }
        public GetFilter GetLineFilter { get; set; }
        /// <summary>
        /// Each checkbox carries its PropertyInfo in Tag, so Refresh can copy Checked into the
        /// matching filter property.
        /// </summary>
        List<CheckBox> checkboxes = new List<CheckBox>();
        private DataGridView grid_;
        /// <summary>
        /// The percentage passed to the grouping call, limited to the range 5 to 50.
        /// </summary>
        private NumericUpDown updPercentage;

        public ServiceLineGroupPanel(DataGridView grid, FlowLayoutPanel gbCheckboxes)
        {
            grid_ = grid;

            grid_.Columns.Clear();
            grid_.AutoGenerateColumns = false;
            grid_.CellFormatting += Grid__CellFormatting;

            var props = typeof(ServiceLineGroup).GetProperties().ToList();
            // Generic-typed properties such as collections are dropped, so only scalar values get
            // columns.
            props.RemoveAll(p => p.PropertyType.IsGenericType);
            foreach (PropertyInfo p in props)
            {
                // The column Name is the property name, which Column looks up later, and Tag holds
                // the PropertyInfo that Refresh reads values through.
                grid_.Columns.Add(new DataGridViewTextBoxColumn() { HeaderText = p.Name, Tag = p, Name = p.Name });
            }

            var btn = new Button() { Text = "Refresh" };
            btn.Click += btn_Click;
            gbCheckboxes.Controls.Add(btn);

            updPercentage = new NumericUpDown();
            updPercentage.Minimum = 5;
            updPercentage.Maximum = 50;
            updPercentage.Increment = 1;
            updPercentage.Value = 5;
            gbCheckboxes.Controls.Add(updPercentage);

            btn = new Button() { Text = "Print" };
            btn.Click += BtnPrint_Click;
            gbCheckboxes.Controls.Add(btn);
            var checkProps = typeof(ServiceLineGroupFilter).GetProperties().Where(p => p.PropertyType == typeof(bool)).ToList();
            foreach (PropertyInfo p in checkProps)
            {
                var chk = new CheckBox() { Tag = p, Text = p.Name };
                checkboxes.Add(chk);
                gbCheckboxes.Controls.Add(chk);
            }

            // These lookups must come after the columns are added above, because Column finds
            // columns by name and would get no column before then.
            Column(x => x.StartDate).DefaultCellStyle.Format = "yyyy-MM-dd";
            Column(x => x.EndDate).DefaultCellStyle.Format = "yyyy-MM-dd";

            Column(x => x.TotalOwn).DefaultCellStyle.Format = "C";
            Column(x => x.TotalPaid).DefaultCellStyle.Format = "C";
            Column(x => x.TotalToBill).DefaultCellStyle.Format = "C";
            Column(x => x.AverageToBill).DefaultCellStyle.Format = "C";
            Column(x => x.DifferenceToBill).DefaultCellStyle.Format = "C";
            Column(x => x.AverageToBill).DefaultCellStyle.ForeColor = Color.Blue;

            grid_.CellMouseDoubleClick += grid__CellMouseDoubleClick;
        }

        private void Grid__CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // The value is cast to float here: below zero paints red, zero or above paints green.
            if (e.ColumnIndex == Column(x => x.DifferenceToBill).Index)
            {
                if ((float)e.Value < 0)
                    e.CellStyle.ForeColor = Color.Red;
                else
                    e.CellStyle.ForeColor = Color.Green;
            }
        }

        private void BtnPrint_Click(object sender, EventArgs e)
        {
        }

        private void grid__CellMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            int row = e.RowIndex;
            int col = e.ColumnIndex;
            // A negative index means a header cell was clicked, so only data cells hit with the
            // left button go on.
            if (row < 0 || col < 0)
                return;
            if (e.Button != MouseButtons.Left)
                return;
            // Rows filled by Refresh carry their ServiceLineGroup in Tag, and any other row is
            // ignored.
            var entity = grid_.Rows[row].Tag as TELBELIA.DomainModel.Billing.ServiceLineGroup;
            if (entity == null)
                return;

            SetGroupFilter?.Invoke(entity.Lines);
        }

        private void btn_Click(object sender, EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Resolves a column from a lambda such as x =&gt; x.StartDate. Because the lambda returns
        /// object, a value-typed property arrives wrapped in a Convert node and its member is taken
        /// from the operand, while a reference-typed one is a plain member access. The member name
        /// then indexes the grid's columns.
        /// </summary>
        private DataGridViewColumn Column(Expression<Func<ServiceLineGroup, object>> property)
        {
            LambdaExpression lambda = property;
            MemberExpression memberExpression = null;
            if (lambda.Body.NodeType == ExpressionType.Convert)
            {
                memberExpression = ((UnaryExpression)lambda.Body).Operand as MemberExpression;
            }
            else if (lambda.Body.NodeType == ExpressionType.MemberAccess)
            {
                memberExpression = lambda.Body as MemberExpression;
            }


            return grid_.Columns[memberExpression.Member.Name];
        }


        public delegate ServiceLineFilter GetFilter();
        public delegate List<ServiceLine> GetLines();
        public delegate void SetGroupFilterEvent(List<ServiceLine> lines);

        public void Refresh()
        {
            grid_.Rows.Clear();
            // Autosizing is off while rows are added and is set back to DisplayedCells at the end,
            // and the wait cursor shows meanwhile.
            grid_.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            var saveCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;

            var autoFilter = new ServiceLineGroupFilter();
            foreach (var chk in checkboxes)
                (chk.Tag as PropertyInfo).SetValue(autoFilter, chk.Checked);


            Column(x => x.Provider).Visible = autoFilter.Provider;
            Column(x => x.Medicaid).Visible = autoFilter.Medicaid;
            Column(x => x.Name).Visible = autoFilter.Medicaid;
            Column(x => x.Error).Visible = autoFilter.Error;
            Column(x => x.CPT).Visible = autoFilter.CPT;
            Column(x => x.PAError).Visible = autoFilter.PAError;
            Column(x => x.Modifier).Visible = autoFilter.Modifier;
            Column(x => x.Rate).Visible = autoFilter.Rate;
            Column(x => x.Status).Visible = autoFilter.Status;
            Column(x => x.Label).Visible = autoFilter.Label;
            // The date columns show when either the Weekly or the Monthly flag is set.
            Column(x => x.StartDate).Visible = autoFilter.Weekly || autoFilter.Monthly;
            Column(x => x.EndDate).Visible = autoFilter.Weekly || autoFilter.Monthly;

            // Maps each column index to the property it displays, skipping columns without a
            // PropertyInfo tag.
            var colProperties = new Dictionary<int, PropertyInfo>();
            foreach (DataGridViewColumn c in grid_.Columns)
            {
                var p = c.Tag as PropertyInfo;
                if (p == null) continue;
                colProperties[c.Index] = p;
            }

            var colIndexes = colProperties.Keys.ToList();

            var srvLines = GetServiceLines();
            var lineFilter = GetLineFilter == null ? null : GetLineFilter();
            if (lineFilter != null)
            {
                lineFilter.ServiceLineIds = null;
                srvLines = ServiceLineFacade.Instance.Filter(srvLines, lineFilter, Adapt.Open);
            }

            foreach (var entity in ServiceLineFacade.Instance.Group(srvLines, autoFilter, (int)updPercentage.Value))
            {
                var rowIndex = grid_.Rows.Add();
                grid_.Rows[rowIndex].Tag = entity;
                // Each cell is filled by reading its column's property from the group through
                // reflection.
                colIndexes.ForEach(i => grid_[i, rowIndex].Value = colProperties[i].GetValue(entity));

                // At rows 0, 1000, 2000 and so on, the message loop is pumped so the window stays
                // responsive during long fills.
                if (rowIndex % 1000 == 0)
                    Application.DoEvents();
            }
            Application.DoEvents();
            grid_.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            Cursor.Current = saveCursor;
        }
    }
}
