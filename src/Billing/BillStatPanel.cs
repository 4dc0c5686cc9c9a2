/*
 * Builds a weekly billing statistics grid with one currency column per database. The first row
 * holds each provider's estimated amount, and each later row is one Sunday-to-Saturday week,
 * newest first, colored by how far that week's total strays from the estimate. The constructor
 * adds the database columns and wires the button. Refresh pulls lines through the GetServiceLines
 * delegate, which must be set, and narrows them by the optional GetLineFilter. It groups them by
 * database and week and asks ServiceLineFacade for the averages. The grid must already contain
 * columns named by cStart and cEnd, since only the database columns are added here.
 */
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Billing
{
	public class BillStatPanel
	{
		private const string cStart = "cBillStatStart";
		private const string cEnd = "cBillStatEnd";

		private Button btnRefresh_;
		private DataGridView grid_;
		private NumericUpDown updPercentage_;

		public ServiceLineGroupPanel.GetLines GetServiceLines { get; set; }
		public ServiceLineGroupPanel.GetFilter GetLineFilter { get; set; }

		/// <summary>
		/// Colors are indexed by tens of percent of deviation: 0–9% is black, 10–19% is the second
		/// entry, and 30% or more is clamped to the last entry.
		/// </summary>
		private Color[] negativeColors_ = new Color[]{ Color.Black, Color.Orange, Color.DarkRed, Color.Red };
		private Color[] positiveColors_ = new Color[] { Color.Black, Color.DarkBlue, Color.DarkGreen, Color.Green };

		public BillStatPanel(Button btnRefresh, DataGridView grid, NumericUpDown updPercentage)
		{
			btnRefresh_ = btnRefresh;
			updPercentage_ = updPercentage;
			grid_ = grid;
			grid_.AutoGenerateColumns = false;

			btnRefresh_.Click += btnRefresh__Click;

			// Each column's Name and Tag are the database key, which is the value that Refresh
			// later uses to index cells through ServiceLine.DB.
			var dbNames = new List<string> { "PSS", "HDM", "HDM_AH", "KDC", "KDC_AH", "KDC_CHI", "KDC_GLOBAL" };
			foreach (var db in dbNames)
			{
				var column = new DataGridViewTextBoxColumn
				{
					HeaderText = ServiceProvider.DBName(new string[] { db }),
					Tag = db,
					Name = db
				};
				column.DefaultCellStyle.Format = "c";
				column.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
				grid_.Columns.Add(column);
			}
		}

		private void btnRefresh__Click(object sender, EventArgs e)
		{
			Refresh();
		}

		public void Refresh()
		{
			grid_.Rows.Clear();
			// Lines without a DB are dropped because no column would exist to show them.
			var serviceLines = GetServiceLines().Where(x => !string.IsNullOrEmpty(x.DB)).ToList();
			var filter = GetLineFilter == null ? null : GetLineFilter();
			if (filter != null)
			{
				filter.ServiceLineIds = null;
				serviceLines = ServiceLineFacade.Instance.Filter(serviceLines, filter, CMN.Adapt.Open);
			}
			// With no lines left, the grid stays empty, without even the estimate row.
			if (serviceLines == null || !serviceLines.Any())
			{
				return;
			}

			var minDate = serviceLines.Min(x => x.ServiceDate);
			// Steps back to the Sunday on or before the earliest date (Sunday is 0), so a
			// Wednesday minimum moves back 3 days. Whole days from that Sunday divided by 7 then
			// give the week number.
			var firstSunday = minDate.AddDays(-(int)minDate.DayOfWeek);
			var lineGroups = serviceLines.GroupBy(x => new { x.DB, Week = (int)(x.ServiceDate - firstSunday).TotalDays / 7 }).Select(x => 
				new ServiceLineGroup{ Provider = x.Key.DB, StartDate = x.Min(s => s.ServiceDate), EndDate = x.Max(s => s.ServiceDate), Lines = x.ToList(), 
					TotalCount = x.Count(), TotalPaid = x.Sum(s => s.Paid), TotalToBill = x.Sum(s => s.ToBill), TotalOwn = x.Sum(s => s.Own) }).ToList();

			var percentage = (int)updPercentage_.Value;
			var linesByProviders = lineGroups.GroupBy(x => x.Provider).ToDictionary(x => x.Key, x => x.ToList());

			var providersWithAverage = new List<string>();
			var rowIndex = grid_.Rows.Add();
			grid_[1, rowIndex].Value = "Estimated Amount:";
			foreach (var group in lineGroups)
			{
				var linesInGroup = linesByProviders.ContainsKey(group.Provider) ? linesByProviders[group.Provider] : null;
				if (linesInGroup != null)
				{
					// The average covers all weeks of this provider, so every group of the same
					// provider gets the same value.
					group.AverageToBill = ServiceLineFacade.CalculateAverage(linesInGroup, percentage);
					// Only the first group per provider writes the estimate cell, so it is not
					// rewritten for each week.
					if (!providersWithAverage.Contains(group.Provider))
					{
						grid_[group.Provider, rowIndex].Value = group.AverageToBill;
						grid_[group.Provider, rowIndex].Style.Font = new Font(grid_.Font.FontFamily, 12, FontStyle.Bold);
						providersWithAverage.Add(group.Provider);
					}
					group.DifferenceToBill = group.TotalToBill - group.AverageToBill;
				}
			}
			// Regroups the weekly groups by the Sunday of their start date, so each provider's
			// group for a week lands on one row.
			foreach (var weekGroup in lineGroups.GroupBy(x => x.StartDate.AddDays(-(int)x.StartDate.DayOfWeek)).OrderByDescending(x => x.Key))
			{
				rowIndex = grid_.Rows.Add();
				grid_[cStart, rowIndex].Value = weekGroup.Key.ToString("MM/dd/yyyy");
				grid_[cEnd, rowIndex].Value = weekGroup.Key.AddDays(6).ToString("MM/dd/yyyy");

				foreach (var group in weekGroup)
				{
					grid_[group.Provider, rowIndex].Value = group.TotalToBill;
					if (group.DifferenceToBill < 0)
					{
						// Example: a week total of 800 against an average of 1000 gives a
						// difference of −200 and −25%. Rounding gives 25, and 25/10 gives index 2,
						// which is DarkRed. A zero total maps to index 0.
						int colorIndex = (int)Math.Round(Math.Abs(group.TotalToBill == 0 ? 0 : group.DifferenceToBill / group.TotalToBill * 100)) / 10;
						colorIndex = colorIndex < negativeColors_.Length ? colorIndex : negativeColors_.Length - 1;
						grid_[group.Provider, rowIndex].Style.ForeColor = negativeColors_[colorIndex];
					}
					else
					{
						// A difference of exactly zero takes this branch and gives black.
						int colorIndex = (int)Math.Round(Math.Abs(group.TotalToBill == 0 ? 0 : group.DifferenceToBill / group.TotalToBill * 100)) / 10;
						colorIndex = colorIndex < positiveColors_.Length ? colorIndex : positiveColors_.Length - 1;
						grid_[group.Provider, rowIndex].Style.ForeColor = positiveColors_[colorIndex];
					}
				}
			}
		}
	}
}
