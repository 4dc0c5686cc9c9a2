/*
 * Declares a private nested type with a single settable message string.
 */
using System.Windows.Forms;

using CMN;
using TELBELIA.DomainModel;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;
using static System.Windows.Forms.Control;

namespace Billing
{
	public partial class BillingManagerForm : Form
	{
		private class Import271Response
		{
			public string message { get; set; }
		}
	}
}
