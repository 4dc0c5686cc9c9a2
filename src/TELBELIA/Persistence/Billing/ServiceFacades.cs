/*
 * Reads and caches billing data: original service items per database, the import log, ICD approval
 * states, members' PAs, and lock-in and billing providers. ImportLogFacade keeps the loaded log in
 * memory, so LastUpdate sees only what the last Load read. ICD10ApproveStatusFacade writes
 * approval rows and mirrors each change into the member's ICDStates dictionary that
 * ClientBillingInfoFacade.Load returns. PAProviderFacade holds two static caches, one per Medicaid
 * and one per search text, behind one lock, and keeps them until Reset.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using DBMapper;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Facade.Cloud.Common;

namespace TELBELIA.Persistence.Billing
{
    public class ServiceItemFacade
    {
        public static ServiceItemFacade Instance { get; } = new ServiceItemFacade();

        public static readonly DateTime ICD10Date = ServiceEvent.ICD10Date;

        /// <summary>
        /// The original services of the period, database by database.
        /// </summary>
        public List<ServiceItem> GetOriginalServices(DateTime from, DateTime to, IDbConnection conn, IProgress progress)
        {
            var list = new List<ServiceItem>();
            // Runs one query per name in ServiceProvider.DBNames and appends the rows in that
            // order; progress may be null.
            foreach (var db in ServiceProvider.DBNames)
            {
                progress?.SetText($"Load services of {db}");
                list.AddRange(Mapper.Select<ServiceItem>(conn, null,
                    "SELECT * FROM kdcbilling.service_item WHERE DB = @db AND ServiceDate BETWEEN @from AND @to", new { db, from = from.Date, to = to.Date }));
            }

            return list;
        }
    }

    [Table("kdcbilling.import_log")]
    public class ImportLog
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public DateTime Time { get; set; }
    }

    public class ImportLogFacade
    {
        public static ImportLogFacade Instance { get; } = new ImportLogFacade();

        /// <summary>
        /// Starts empty, so LastUpdate returns null until Load has run.
        /// </summary>
        private List<ImportLog> log_ = new List<ImportLog>();

        public void Load(IDbConnection conn)
        {
            log_ = Mapper.Select<ImportLog>(conn, null, "SELECT * FROM kdcbilling.import_log");
        }

        /// <summary>
        /// The time of the last loaded import that covered the whole period; null when none.
        /// </summary>
        public DateTime? LastUpdate(DateTime from, DateTime to)
        {
            // Max over nullable times returns null on an empty sequence instead of throwing.
            // Example: logs 1/1–1/31 at T1 and 1/1–2/28 at T2; asking for 1/10–1/20 gives the
            // later of T1 and T2, while asking for 1/10–3/5 gives null.
            return log_.Where(l => l.FromDate <= from.Date && l.ToDate >= to.Date).Max(l => (DateTime?)l.Time);
        }

        internal void Add(IDbConnection conn, IDbTransaction tr, DateTime from, DateTime to)
        {
            // Writes only to the table and leaves log_ unchanged, so the new entry counts in
            // LastUpdate only after the next Load. Time is local time.
            Mapper.Insert(new ImportLog { FromDate = from.Date, ToDate = to.Date, Time = DateTime.Now }, conn, tr);
        }
    }

    [Table("kdcbilling.icd10_approve_status")]
    public class ICD10ApproveStatus
    {
        public string Medicaid { get; set; }
        public string ICD { get; set; }
        public bool Approved { get; set; }
    }

    /// <summary>
    /// A member's ICD code is approved (true) or turned down (false); a turned-down first code
    /// gives way to the next one.
    /// </summary>
    public class ICD10ApproveStatusFacade
    {
        public static ICD10ApproveStatusFacade Instance { get; } = new ICD10ApproveStatusFacade();

        public void Add(IDbConnection conn, List<KeyValuePair<string, string>> icdMedicaid, bool approved)
        {
            // Key is the ICD code and Value the Medicaid; pairs with a null or empty code are
            // dropped.
            var rows = icdMedicaid.Where(p => !string.IsNullOrEmpty(p.Key))
                .Select(p => new ICD10ApproveStatus { ICD = p.Key, Medicaid = p.Value, Approved = approved }).ToList();
            SaverWC.FastInsertOnDuplicateUpdate(rows, conn, null);
            // Each saved pair is also set in the member's ICDStates dictionary, which
            // CalculateICDText and CalculateFirstICD read.
            rows.ForEach(r => States(conn, r.Medicaid)[r.ICD] = approved);
        }

        public void Reset(IDbConnection conn, List<string> medicaids)
        {
            // Removes every state of the listed members, then empties their dictionaries.
            Mapper.Execute(conn, null, "DELETE FROM kdcbilling.icd10_approve_status WHERE Medicaid IN @medicaids", new { medicaids });
            medicaids.ForEach(m => States(conn, m).Clear());
        }

        public bool IsApproved(IDbConnection conn, string icd, string medicaid)
        {
            // A code with no state counts as not approved.
            return States(conn, medicaid).TryGetValue(icd, out var approved) && approved;
        }

        internal Dictionary<string, bool> States(IDbConnection conn, string medicaid)
        {
            return ClientBillingInfoFacade.Load(conn, new[] { medicaid })[medicaid].ICDStates;
        }
    }

    public class PAData
    {
        public List<PAProvider> PAs { get; } = new List<PAProvider>();
        public List<PAItem> Lines { get; } = new List<PAItem>();
        public List<PADetail> Details { get; } = new List<PADetail>();
    }

    /// <summary>
    /// PAs of members, read once per member until Reset.
    /// </summary>
    public static class PAProviderFacade
    {
        /// <summary>
        /// cache_ holds PA data per Medicaid, and searches_ holds results per search text; both are
        /// guarded by the lock on cache_.
        /// </summary>
        private static readonly Dictionary<string, PAData> cache_ = new Dictionary<string, PAData>();
        private static readonly Dictionary<string, List<PAProvider>> searches_ = new Dictionary<string, List<PAProvider>>();

        public static void Reset()
        {
            lock (cache_)
            {
                cache_.Clear();
                searches_.Clear();
            }
        }

        public static List<PAProvider> Find(string medicaid)
        {
            return Data(medicaid).PAs;
        }

        internal static PAData Data(string medicaid)
        {
            lock (cache_)
            {
                if (!cache_.ContainsKey(medicaid))
                {
                    // A member not yet cached is loaded on its own connection; Load takes the same
                    // lock again, which Monitor allows on the same thread.
                    Load(CMN.Adapt.Open, new[] { medicaid });
                }

                return cache_[medicaid];
            }
        }

        internal static void Load(IDbConnection conn, IEnumerable<string> medicaids)
        {
            lock (cache_)
            {
                // Distinct, so repeated Medicaids in the input cost nothing.
                var missing = medicaids.Where(m => !cache_.ContainsKey(m)).Distinct().ToList();
                if (!missing.Any())
                    return;

                // An entry is created for every missing member before the query, so members with
                // no PA get an empty PAData and are not queried again.
                missing.ForEach(m => cache_[m] = new PAData());
                var pas = Mapper.Select<PAProvider>(conn, null, "SELECT * FROM kdcbilling.pa_provider WHERE Medicaid IN @missing", new { missing });
                // byNumber keeps the first PA row of each number; lines and details of that number
                // go to that row's member and take its ProviderName.
                var byNumber = pas.GroupBy(p => p.PANumber).ToDictionary(g => g.Key, g => g.First());
                pas.ForEach(p => cache_[p.Medicaid].PAs.Add(p));

                var numbers = byNumber.Keys.ToList();
                // ORDER BY Id keeps each member's lines in Id order.
                foreach (var l in Mapper.Select<PAItem>(conn, null, "SELECT * FROM kdcbilling.pa_line WHERE PA IN @numbers ORDER BY Id", new { numbers }))
                {
                    l.ProviderName = byNumber[l.PA].ProviderName;
                    cache_[byNumber[l.PA].Medicaid].Lines.Add(l);
                }

                foreach (var d in Mapper.Select<PADetail>(conn, null, "SELECT * FROM kdcbilling.pa_detail WHERE PA IN @numbers", new { numbers }))
                {
                    cache_[byNumber[d.PA].Medicaid].Details.Add(d);
                }
            }
        }

        /// <summary>
        /// PAs whose number and Medicaid contain the given texts (empty: any).
        /// </summary>
        public static List<PAProvider> GetList(IDbConnection conn, string paSearch, string medicaidSearch)
        {
            lock (cache_)
            {
                // One cache entry per pair of raw texts; the texts are trimmed only for the query,
                // so " a" and "a" are separate entries that give the same rows. Neither text may
                // be null, because Trim is called on both.
                var key = paSearch + "\n" + medicaidSearch;
                if (!searches_.ContainsKey(key))
                {
                    // LIKE with % on both sides matches containment; an empty text becomes "%%"
                    // and matches any non-null value.
                    searches_[key] = Mapper.Select<PAProvider>(conn, null, "SELECT * FROM kdcbilling.pa_provider WHERE PANumber LIKE @pa AND Medicaid LIKE @medicaid",
                        new { pa = "%" + paSearch.Trim() + "%", medicaid = "%" + medicaidSearch.Trim() + "%" });
                }

                return searches_[key];
            }
        }

        /// <summary>
        /// A portal table (rows by line, cells by tab, the first row the header) as HTML.
        /// </summary>
        public static string CreateHtmlTable(string info)
        {
            // Splits on \n and strips a trailing \r, so both LF and CRLF text work; empty rows are
            // dropped.
            var rows = (info ?? "").Split('\n').Select(r => r.TrimEnd('\r')).Where(r => r.Length > 0).ToList();
            // The first row's cells become th and the rest td, each HTML-encoded. Example:
            // "A\tB\n1\t2" gives <tr><th>A</th><th>B</th></tr><tr><td>1</td><td>2</td></tr>.
            var html = rows.Select((r, i) => "<tr>" + string.Concat(r.Split('\t').Select(c =>
                i == 0 ? $"<th>{WebUtility.HtmlEncode(c)}</th>" : $"<td>{WebUtility.HtmlEncode(c)}</td>")) + "</tr>");
            return "<table border=\"1\">" + string.Concat(html) + "</table>";
        }
    }

    public static class MemberLockInProviderFacade
    {
        /// <summary>
        /// A second REF for the same member and start date replaces the first.
        /// </summary>
        public static void Save(MemberLockInProvider item, IDbConnection conn, IDbTransaction tr)
        {
            SaverWC.FastInsertOnDuplicateUpdate(new[] { item }, conn, tr);
        }
    }

    public static class BillingProviderFacade
    {
        public static BillingProvider GetByREF(string reference, IDbConnection conn)
        {
            // Null when no billing provider has that REF.
            return Mapper.Select<BillingProvider>(conn, null, "SELECT * FROM kdcbilling.billing_provider WHERE REF = @reference", new { reference }).FirstOrDefault();
        }
    }
}
