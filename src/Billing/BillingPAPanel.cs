/*
 * Lists PA providers in a grid, searched by the text of two boxes, and reloads on each click of
 * the refresh button.
 */
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Billing
{
	public class BillingPAPanel
	{
		private Button btnRefresh_;
		private DataGridView grid_;
		private TextBox tePaSearch;
		private TextBox teMedicaidSearch;

		public BillingPAPanel(Button btnRefresh, DataGridView grid, TextBox paSearch, TextBox medicaidSearch)
		{
			btnRefresh_ = btnRefresh;
			grid_ = grid;
			grid_.AutoGenerateColumns = false;
			teMedicaidSearch = medicaidSearch;
			tePaSearch = paSearch;
			btnRefresh_.Click += btnRefresh__Click;
		}

		private void btnRefresh__Click(object sender, EventArgs e)
		{
			Refresh();
		}

		public void Refresh()
		{
			// The facade is reset before every fetch.
			PAProviderFacade.Reset();
			var providers = PAProviderFacade.GetList(CMN.Adapt.Open, tePaSearch.Text, teMedicaidSearch.Text);
			// Newest Id first. ToList is needed because DataSource binds to a list, not to a lazy
			// LINQ sequence.
			grid_.DataSource = providers.OrderByDescending(s => s.Id).ToList();
		}
	}
}
