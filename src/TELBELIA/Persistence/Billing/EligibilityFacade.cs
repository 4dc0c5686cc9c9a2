using System;
using System.Collections.Generic;
using System.Linq;
using TELBELIA.DomainModel.Billing;

namespace TELBELIA.Persistence.Billing
{
    public class EligibilityFacade
    {
        public static EligibilityFacade Instance { get; } = new EligibilityFacade();

        /// <summary>
        /// One (Medicaid, service date) pair per distinct pair of the lines; only 12-character
        /// Medicaid IDs are used.
        /// </summary>
        public List<KeyValuePair<string, DateTime>> GetDataForEligibilityRequest(List<ServiceLine> lines)
        {
            return lines.Where(l => l.Medicaid != null && l.Medicaid.Length == 12)
                .Select(l => new KeyValuePair<string, DateTime>(l.Medicaid, l.ServiceDate.Date)).Distinct().ToList();
        }
    }
}
