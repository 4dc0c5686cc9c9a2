/*
 * Holds the billing screen's selected date range, both ends starting at today, along with a
 * provider filter and a combobox helper. It runs the service and remittance imports and the
 * cache-age queries for that range through the facades.
 */
using System;
using System.Linq;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Facade.Cloud.Common;
using TELBELIA.Persistence.Billing;
using System.Windows.Forms;
using CMN;

namespace Billing.Services
{
    public class BillingScreenService
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }


        public ComboboxService Combobox { get; }
        public PAProviderFilter PAProvider { get; }

        public BillingScreenService()
        {
            Combobox = new ComboboxService();
            PAProvider = new PAProviderFilter();
            From = DateTime.Today;
            To = DateTime.Today;
        }

        public void Load(int skip, int? take = null)
        {
            ClientBillingInfoFacade.Reset();
        }

        public void ImportBillingData(DBMapper.IProgress progress)
        {
            ServiceLineFacade.Instance.ImportServicesData(From, To, Adapt.Open, progress);
            ServiceLineFacade.Instance.ImportRemittanceData(From, To, Adapt.Open);
        }

        public int WhenCacheWasUpdated()
        {
            var raUpdate = ServiceLineFacade.GetFirstRAUpdate(Adapt.Open, From, To);
            var srvUpdate = ServiceLineFacade.GetFirstServiceUpdate(Adapt.Open, From, To);
            // A missing update time counts as 0 minutes old, and the larger age is returned, so
            // ages of 30 and 90 give 90.
            var raUpdateMin = raUpdate != null ? (int)(DateTime.Now - raUpdate.Value).TotalMinutes : 0;
            var srvUpdateMin = srvUpdate != null ? (int)(DateTime.Now - srvUpdate.Value).TotalMinutes : 0;
            ImportLogFacade.Instance.Load(Adapt.Open);
            ImportLogFacade.Instance.LastUpdate(From, To);
            return Math.Max(raUpdateMin, srvUpdateMin);
        }
    }
}
