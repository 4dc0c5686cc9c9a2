/*
 * Caches, per member id, the data billing needs besides the services, in one static dictionary
 * guarded by a lock. Load queries four tables only for ids not cached yet and fills their entries.
 * Reset empties the cache, so the next Load reads every member again. Load returns the shared
 * dictionary itself, so a caller's reference also sees later loads and resets.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DBMapper;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Billing;

namespace TELBELIA.Persistence.Facade.Cloud.Common
{
    /// <summary>
    /// What billing needs of a member besides the services: latest eligibility, lock-in REFs,
    /// weekly plan and ICD approval states.
    /// </summary>
    public class ClientBillingInfo
    {
        public Eligibility Eligibility { get; set; }
        public List<MemberLockInProvider> LockIns { get; } = new List<MemberLockInProvider>();
        public ServicePlan Plan { get; } = new ServicePlan();
        public Dictionary<string, bool> ICDStates { get; } = new Dictionary<string, bool>();
    }

    /// <summary>
    /// Member data read once per member until Reset.
    /// </summary>
    public static class ClientBillingInfoFacade
    {
        /// <summary>
        /// Keyed by the member id as given to Load; the database columns Member, MemberId and
        /// Medicaid are looked up against these same keys.
        /// </summary>
        private static readonly Dictionary<string, ClientBillingInfo> cache_ = new Dictionary<string, ClientBillingInfo>();

        public static void Reset()
        {
            lock (cache_)
            {
                cache_.Clear();
            }
        }

        /// <summary>
        /// Reads the members not read yet; returns the data of every member read so far.
        /// </summary>
        public static Dictionary<string, ClientBillingInfo> Load(IDbConnection conn, IEnumerable<string> medicaids)
        {
            lock (cache_)
            {
                // Distinct makes an id that is passed twice be read once; ids that are already
                // cached are skipped.
                var ids = medicaids.Where(m => !cache_.ContainsKey(m)).Distinct().ToList();
                // When every id is already cached, no query runs.
                if (ids.Any())
                {
                    // Entries are made before the queries, so a member with no rows still gets one
                    // with a null Eligibility and empty collections.
                    ids.ForEach(m => cache_[m] = new ClientBillingInfo());
                    // Rows come in date order and each overwrites the one before, so the latest
                    // remains: rows dated 01/01 and 03/01 leave 03/01.
                    foreach (var e in Mapper.Select<Eligibility>(conn, null, "SELECT * FROM kdcbilling.eligibility WHERE member IN @ids ORDER BY date", new { ids }))
                        cache_[e.Member].Eligibility = e;
                    foreach (var l in Mapper.Select<MemberLockInProvider>(conn, null, "SELECT * FROM kdcbilling.member_lockin_provider WHERE MemberId IN @ids", new { ids }))
                        cache_[l.MemberId].LockIns.Add(l);
                    // Items are grouped by Day; ORDER BY keeps each day's list sorted by Code.
                    foreach (var p in Mapper.Select<ServicePlanItem>(conn, null, "SELECT * FROM kdcbilling.service_plan WHERE Medicaid IN @ids ORDER BY Day, Code", new { ids }))
                    {
                        var items = cache_[p.Medicaid].Plan.Items;
                        if (!items.ContainsKey(p.Day))
                            items[p.Day] = new List<DailyPlanItem>();
                        items[p.Day].Add(new DailyPlanItem { Code = p.Code, Units = p.Units });
                    }

                    // If an ICD appears twice for a member, the last row read sets its state.
                    foreach (var s in Mapper.Select<ICD10ApproveStatus>(conn, null, "SELECT * FROM kdcbilling.icd10_approve_status WHERE Medicaid IN @ids", new { ids }))
                        cache_[s.Medicaid].ICDStates[s.ICD] = s.Approved;
                }

                return cache_;
            }
        }
    }
}
