/*
 * Shows remittance payments between two date pickers, newest first, under a leading "Last week"
 * row that holds the recent total. Clicking refresh clears the grid and rebuilds it.
 */
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using System;
using System.Linq;
using System.Windows.Forms;
using static System.Windows.Forms.Control;

namespace Billing
{
	public class BillingPaymentsPanel
	{
		private DateTimePicker dtpFrom_;
		private DateTimePicker dtpTo_;
		private Button btnRefresh_;
		private DataGridView grid_;

		private const string cDate = "cPaymentDate";
		private const string cPaid = "cPaymentAmount";

		public BillingPaymentsPanel(DateTimePicker dtpFrom, DateTimePicker dtpTo, Button btnRefresh, DataGridView grid)
		{
			dtpFrom_ = dtpFrom;
			dtpTo_ = dtpTo;
			btnRefresh_ = btnRefresh;
			grid_ = grid;

			// The default range runs from two months ago to the Monday that ends this week.
			dtpFrom_.Value = DateTime.Today.AddMonths(-2);
			// Adds 8 minus the weekday: from Wednesday (3) it adds 5, and from Sunday (0) it adds
			// 8, so the result is always a Monday.
			dtpTo_.Value = DateTime.Today.AddDays(8 - (int)DateTime.Today.DayOfWeek);
			btnRefresh_.Click += btnRefresh__Click;
		}

		private void btnRefresh__Click(object sender, EventArgs e)
		{
			Refresh();
		}

		public void Refresh()
		{
			grid_.Rows.Clear();
			var payments = WeeklyPaymentFacade.GetRemittancePayments(CMN.Adapt.Open, dtpFrom_.Value.Date, dtpTo_.Value.Date)
				.OrderByDescending(p => p.RADate).ToList();

			var recentPaid = WeeklyPaymentFacade.GetRecentPaymentsAmount(CMN.Adapt.Open);
			// The recent total comes from a separate query and always forms the first row.
			AddRow(recentPaid, null);
			payments.ForEach(r => AddRow(r.Paid, r.RADate));
		}

		private void AddRow(float paid, DateTime? week)
		{
			// Values are positional, date text first and then currency, so the grid's first two
			// columns must follow that order.
			grid_.Rows.Add(new object[] { week.HasValue ? week.Value.ToString("MM/dd/yyyy") : "Last week",
				Math.Round(paid, 2).ToString("c") });
		}
	}
}
