using System;
using System.Collections.Generic;
using System.Data;
using DBMapper;
using TELBELIA.DomainModel.Billing;

namespace TELBELIA.Persistence.Billing
{
    /// <summary>
    /// RA lines meet service lines on Provider, Medicaid and ServiceDate (db/schema.sql).
    /// </summary>
    public class RALineFacade
    {
        public static RALineFacade Instance { get; } = new RALineFacade();

        /// <summary>Remittances dated this many days back or later are recent.</summary>
        internal const int RecentDays = 7;

        public List<RALine> GetList(IDbConnection conn, DateTime serviceDate, string medicaid, string provider)
        {
            return Mapper.Select<RALine>(conn, null,
                "select * from kdcbilling.ra_line where ServiceDate = @date and Medicaid = @medicaid and Provider = @provider",
                new { date = serviceDate.Date, medicaid, provider });
        }

        /// <summary>
        /// The RA lines of the given service lines.
        /// </summary>
        public IEnumerable<RALine> GetByLines(IDbConnection conn, List<int> serviceLineIds)
        {
            return Mapper.Select<RALine>(conn, null,
                $"select distinct l.* from kdcbilling.ra_line l join {Mapper.Table(typeof(ServiceLine))} s " +
                "on s.Provider = l.Provider and s.Medicaid = l.Medicaid and s.ServiceDate = l.ServiceDate where s.Id in @ids",
                new { ids = serviceLineIds });
        }

        /// <summary>
        /// The RA lines of recent remittances.
        /// </summary>
        internal List<RALine> GetRecent(IDbConnection conn)
        {
            return Mapper.Select<RALine>(conn, null,
                "select l.* from kdcbilling.ra_line l join kdcbilling.ra r on r.Id = l.RemittanceId where r.RADate >= @since",
                new { since = DateTime.Today.AddDays(-RecentDays) });
        }
    }

    public class RARecentLineFacade
    {
        public static RARecentLineFacade Instance { get; } = new RARecentLineFacade();

        /// <summary>
        /// Each service line dated in the period that has an RA line from a recent remittance gets
        /// as Paid the sum of Paid over all its PAID and VOID RA lines (voids carry the reversed
        /// amount). Returns the number of service lines updated.
        /// </summary>
        public int UpdateServiceLines(IDbConnection conn, DateTime from, DateTime to)
        {
            return Mapper.Execute(conn, null,
                $"update {Mapper.Table(typeof(ServiceLine))} s join (select distinct l.Provider, l.Medicaid, l.ServiceDate from kdcbilling.ra_line l " +
                "join kdcbilling.ra r on r.Id = l.RemittanceId where r.RADate >= @since) n " +
                "on n.Provider = s.Provider and n.Medicaid = s.Medicaid and n.ServiceDate = s.ServiceDate " +
                "set s.Paid = (select coalesce(sum(a.Paid), 0) from kdcbilling.ra_line a where a.Provider = s.Provider " +
                "and a.Medicaid = s.Medicaid and a.ServiceDate = s.ServiceDate and a.Status in ('PAID', 'VOID')) " +
                "where s.ServiceDate between @from and @to",
                new { since = DateTime.Today.AddDays(-RALineFacade.RecentDays), from = from.Date, to = to.Date });
        }
    }
}
