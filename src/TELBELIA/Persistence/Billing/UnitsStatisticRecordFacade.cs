using System;
using System.Collections.Generic;
using System.Data;
using DBMapper;
using TELBELIA.DomainModel.Billing;

namespace TELBELIA.Persistence.Billing
{
    public static class UnitsStatisticRecordFacade
    {
        /// <summary>
        /// Units of the service lines dated in the range, ends included, per department (the
        /// line's DB) and month.
        /// </summary>
        public static List<UnitsStatisticRecord> GetRecords(IDbConnection conn, DateTime from, DateTime to)
        {
            return Mapper.Select<UnitsStatisticRecord>(conn, null,
                "select DB as Department, year(ServiceDate) as Year, month(ServiceDate) as Month, " +
                "year(ServiceDate) * 100 + month(ServiceDate) as MonthId, sum(Units) as Units " +
                $"from {Mapper.Table(typeof(ServiceLine))} where ServiceDate between @from and @to " +
                "group by DB, year(ServiceDate), month(ServiceDate)",
                new { from = from.Date, to = to.Date });
        }
    }
}
