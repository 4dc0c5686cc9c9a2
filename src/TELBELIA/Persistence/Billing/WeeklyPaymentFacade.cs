using System;
using System.Collections.Generic;
using System.Data;
using DBMapper;
using TELBELIA.DomainModel.Billing;

namespace TELBELIA.Persistence.Billing
{
    /// <summary>
    /// Payments of the remittances of both kinds: PDF advices (kdcbilling.ra) and X12 835
    /// remittances (billing.remittance).
    /// </summary>
    public static class WeeklyPaymentFacade
    {
        private const string Payments = "select RADate, Paid from kdcbilling.ra union all select Date, Paid from billing.remittance";

        /// <summary>
        /// Date and paid total of each remittance dated in the range, ends included.
        /// </summary>
        public static List<RemittanceAdvice> GetRemittancePayments(IDbConnection conn, DateTime from, DateTime to)
        {
            return Mapper.Select<RemittanceAdvice>(conn, null,
                $"select * from ({Payments}) p where RADate between @from and @to", new { from = from.Date, to = to.Date });
        }

        /// <summary>
        /// Paid total of the remittances of the last week (dated 7 days back or later).
        /// </summary>
        public static float GetRecentPaymentsAmount(IDbConnection conn)
        {
            return Convert.ToSingle(Mapper.Scalar(conn, null,
                $"select coalesce(sum(Paid), 0) from ({Payments}) p where RADate >= @since",
                new { since = DateTime.Today.AddDays(-RALineFacade.RecentDays) }));
        }
    }
}
