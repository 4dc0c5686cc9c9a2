/*
 * Shows unit statistics records for a date range by binding a sorted list to the grid. The pickers
 * default to a five-month window around the current month.
 */
using TELBELIA.DomainModel;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Billing
{
	public class BillingUnitsPanel
	{
		private DateTimePicker dtpFrom_;
		private DateTimePicker dtpTo_;
		private Button btnRefresh_;
		private DataGridView grid_;

		private const string cYear = "cUnitsYear";
		private const string cMonth = "cUnitsMonth";

		public BillingUnitsPanel(DateTimePicker dtpFrom, DateTimePicker dtpTo, Button btnRefresh, DataGridView grid)
		{
			dtpFrom_ = dtpFrom;
			dtpTo_ = dtpTo;
			btnRefresh_ = btnRefresh;
			grid_ = grid;
			grid_.AutoGenerateColumns = false;

			// Example: in mid-May the range runs from March 1 to July 31, which is two whole
			// months back through two whole months ahead.
			dtpFrom_.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-2);
			dtpTo_.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(3).AddDays(-1);
			btnRefresh_.Click += btnRefresh__Click;
		}

		private void btnRefresh__Click(object sender, EventArgs e)
		{
			Refresh();
		}

		public void Refresh()
		{
			// Sorted by department and then by descending MonthId, so each department's latest
			// month comes first.
			var records = UnitsStatisticRecordFacade.GetRecords(CMN.Adapt.Open, dtpFrom_.Value.Date, dtpTo_.Value.Date).
				OrderBy(p => p.Department).ThenByDescending(p => p.MonthId).ToList();
			
			grid_.DataSource = records;
		}
	}
}
