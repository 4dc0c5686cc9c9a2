using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DBMapper;
using TELBELIA.DomainModel.Billing;

namespace TELBELIA.Persistence.Billing
{
    public class RAErrorFacade
    {
        public static RAErrorFacade Instance { get; } = new RAErrorFacade();

        private Dictionary<string, string> descriptions_;

        public List<RAError> List(IDbConnection conn, IDbTransaction tr)
        {
            return Mapper.Select<RAError>(conn, tr, "select Code, Description from kdcbilling.ra_error");
        }

        /// <summary>
        /// The description of an error code, or null when the code is unknown. All descriptions
        /// are read once and kept until Reset.
        /// </summary>
        public string GetDescription(IDbConnection conn, string code)
        {
            if (descriptions_ == null)
                descriptions_ = List(conn, null).ToDictionary(e => e.Code, e => e.Description, StringComparer.OrdinalIgnoreCase);
            string d;
            return code != null && descriptions_.TryGetValue(code, out d) ? d : null;
        }

        public void Reset()
        {
            descriptions_ = null;
        }

        /// <summary>
        /// Adds the EOB codes of recent RA lines that are not in the error table yet, with no
        /// description; codes already there are left as they are.
        /// </summary>
        public void ImportRecentErrors(IDbConnection conn)
        {
            var known = new HashSet<string>(List(conn, null).Select(e => e.Code), StringComparer.OrdinalIgnoreCase);
            var lines = RALineFacade.Instance.GetRecent(conn);
            var errs = lines.SelectMany(l => l.Errors).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(c => !known.Contains(c)).Select(c => new RAError { Code = c }).ToList();
            if (errs.Any())
                SaverWC.FastSaveWithoutId(errs, conn, null);
        }
    }
}
