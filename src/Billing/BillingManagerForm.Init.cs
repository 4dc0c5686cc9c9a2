/*
 * Wires the billing screen: once the designer controls exist, it creates the screen and date range
 * services and hands each page's controls to its own panel object. The group and bill statistics
 * panels read lines and filter from the line panel through delegates, and group picks flow back
 * into its group filter. A closing ChangeDate call loads the first period.
 */
using System.Windows.Forms;
using Billing.Services;
using TELBELIA.Persistence.Facade.Cloud.Common;

namespace Billing
{
    public partial class BillingManagerForm : Form
    {
        private BillingScreenService _screenService;
        private BillingDateRangeService _dateRangeService;
        private ServiceLineGridPanel linePanel;
        private ServiceLineGroupPanel lineGroupPanel;
        private BillingPaymentsPanel paymentsPanel;
        private BillingPAPanel paPanel;
        private BillingUnitsPanel unitsPanel;
        private BillStatPanel billStatPanel;
        private HTTPConnection httpconn_ = new HTTPConnection();
        private readonly object paTestImportLock = new object();
        private bool blocking;

        public BillingManagerForm()
        {
            // Must run first: the panels and the date service below receive control fields that
            // are null until it has created them.
            InitializeComponent();

            _screenService = new BillingScreenService();
            // Refresh stays disabled from the first date change until ChangeDate has read the cache age.
            _dateRangeService = new BillingDateRangeService(_screenService, dtpFrom, dtpTo, () => btnRefresh.Enabled = false, ChangeDate);

            linePanel = new ServiceLineGridPanel(gvServices, gvRA, lstRAError, lblInfo, new[] { rbRANone, rbRAEachLine, rbRAAll }, filtersPanel, lblClaimable, chkDelay);
            linePanel.DisplayGroup += lines =>
            {
                linePanel.ShowLines(lines, progress);
                tab.SelectedTab = tabPage1;
            };
            // The lambdas read linePanel.Lines on each call, so these panels see whatever lines
            // the line panel holds at that time.
            lineGroupPanel = new ServiceLineGroupPanel(gvGroups, gbCheckboxes) { GetServiceLines = () => linePanel.Lines, GetLineFilter = linePanel.CreateFilter };
            lineGroupPanel.SetGroupFilter += linePanel.SetGroupFilter;
            billStatPanel = new BillStatPanel(btnBillStatRefresh, gvBillStat, updBillStatPercentage) { GetServiceLines = () => linePanel.Lines, GetLineFilter = linePanel.CreateFilter };
            paymentsPanel = new BillingPaymentsPanel(dtpPaymentsFrom, dtpPaymentsTo, btnPaymentsRefresh, gvPayments);
            paPanel = new BillingPAPanel(btnPARefresh, gvPA, tePaSearch, teMedicaidSearch);
            unitsPanel = new BillingUnitsPanel(dtpUnitsFrom, dtpUnitsTo, btnUnitsRefresh, gvUnits);

            cobLoadPAProvider.Items.AddRange(_screenService.PAProvider.Values);
            // Requires at least one PA provider value; on an empty list, index 0 throws.
            cobLoadPAProvider.SelectedIndex = 0;
            dtpLoadPAFrom.Value = _screenService.PAProvider.From;
            dtpLoadPATo.Value = _screenService.PAProvider.To;

            ChangeDate();
        }
    }
}
