/*
 * Builds provider choices and a default date window. Values starts with an empty entry followed by
 * each distinct provider Id. The window runs from day 1 three months back to the last day of the
 * current month.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELBELIA.DomainModel.Billing;

namespace Billing.Services
{
    public class PAProviderFilter
    {
        public string[] Values { get; }
        public DateTime From { get; }
        public DateTime To { get; }

        public PAProviderFilter()
        {
            var list = new List<string>() { "" };
            list.AddRange(ServiceProvider.All.Select(p => p.Value.Id).Distinct().ToArray());
            Values = list.ToArray();
            var d = DateTime.Today;
            From = d.AddDays(1 - DateTime.Today.Day).AddMonths(-3);
            d = DateTime.Today;
            To = d.AddDays(1 - DateTime.Today.Day).AddMonths(1).AddDays(-1);
        }
    }
}
