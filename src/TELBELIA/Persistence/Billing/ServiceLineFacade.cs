/*
 * Builds the billing view of the cached service lines and keeps that cache in step with its
 * sources. GetList reads a period's lines and bulk-loads member data, PAs, pay rates and RA lines.
 * It then computes, for each line, ICD text, first ICD, rate, PA flags and status, in that order,
 * because PA matching uses the rate's modifier and status uses rate, PA and first ICD. Filter,
 * Group, CalculateAverage and SplitLines work on those computed lines. ImportServicesData and
 * ImportRemittanceData rewrite the service_line table from the original items and from RA lines,
 * each in one transaction that also logs the period. rates_ is shared instance state: every
 * GetList reloads it, and CalculateRate loads it on first use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using DBMapper;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Facade.Cloud.Common;

namespace TELBELIA.Persistence.Billing
{
    [Table("kdcbilling.pay_rate")]
    public class PayRateRecord
    {
        public string CPT { get; set; }
        public MedicaidProviderType ProgramType { get; set; }
        public string Modifier { get; set; }
        public float AmountPerUnit { get; set; }
        public DateTime StartDate { get; set; }
    }

    public class ServiceLineFacade
    {
        public static ServiceLineFacade Instance { get; } = new ServiceLineFacade();

        /// <summary>
        /// A claim line carries at most this many units; SplitLines cuts larger lines.
        /// </summary>
        public const int MaxUnitsPerClaimLine = 24;

        /// <summary>
        /// With delayed billing, services of the last days are held back.
        /// </summary>
        public const int BillingDelayDays = 7;

        /// <summary>
        /// Reloaded by each GetList; CalculateRate loads it through its own connection when it is
        /// still null.
        /// </summary>
        private List<PayRateRecord> rates_;

        /// <summary>
        /// The cached lines of the period with everything computed (client data, PA, ICD, rate,
        /// status, RA lines if asked), then filtered.
        /// </summary>
        public List<ServiceLine> GetList(IDbConnection conn, DateTime from, DateTime to, ServiceLineFilter filter, bool loadAllRA, IProgress progress)
        {
            progress?.SetText("Loading service lines");
            var lines = Mapper.Select<ServiceLine>(conn, null,
                "SELECT * FROM kdcbilling.service_line WHERE ServiceDate BETWEEN @from AND @to", new { from = from.Date, to = to.Date });
            // The distinct members drive the bulk loads below, so later per-line lookups don't
            // query one member at a time.
            var medicaids = lines.Select(l => l.Medicaid).Distinct().ToList();

            rates_ = Mapper.Select<PayRateRecord>(conn, null, "SELECT * FROM kdcbilling.pay_rate");
            var clients = ClientBillingInfoFacade.Load(conn, medicaids);
            // Fills the PA cache for all members, so CalculatePA's PAProviderFacade.Data calls hit
            // the cache.
            PAProviderFacade.Load(conn, medicaids);
            // Billing providers per lock-in REF for this call only; a REF with no provider is
            // stored as null and not looked up again.
            var lockIns = new Dictionary<string, BillingProvider>();
            // Recent RA lines grouped on provider, Medicaid and service date; a lookup gives an
            // empty sequence for a key it lacks, so lines without RA lines get empty lists.
            var recent = RALineFacade.Instance.GetRecent(conn).ToLookup(r => new ServiceLineKey { Provider = r.Provider, Medicaid = r.Medicaid, Date = r.ServiceDate });
            // Only with loadAllRA are all RA lines of the period read; otherwise RALines stays as
            // loaded from the table.
            var stored = loadAllRA
                ? Mapper.Select<RALine>(conn, null, "SELECT * FROM kdcbilling.ra_line WHERE ServiceDate BETWEEN @from AND @to", new { from = from.Date, to = to.Date })
                    .ToLookup(r => new ServiceLineKey { Provider = r.Provider, Medicaid = r.Medicaid, Date = r.ServiceDate })
                : null;

            progress?.SetRange(0, lines.Count);
            for (var i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                // clients is indexed by Medicaid, so every line's member must be in what
                // ClientBillingInfoFacade.Load returned.
                var client = clients[l.Medicaid];
                l.Eligibility = client.Eligibility;
                // The lock-in in force is the one with the latest start on or before the service
                // date. Example: REF A from 1/1 and REF B from 3/1; a service on 2/15 gets A, one
                // on 3/10 gets B, one before 1/1 gets null.
                l.LockInREF = client.LockIns.Where(x => x.StartDate <= l.ServiceDate).OrderBy(x => x.StartDate).LastOrDefault()?.REF;
                if (l.LockInREF != null)
                {
                    if (!lockIns.ContainsKey(l.LockInREF))
                    {
                        lockIns[l.LockInREF] = BillingProviderFacade.GetByREF(l.LockInREF, conn);
                    }

                    l.LockInItem = lockIns[l.LockInREF];
                }

                l.ServicePlan = client.Plan;
                // The member plan's items for the service weekday, or an empty list when that day
                // has none.
                l.DailyPlan = client.Plan.Items.TryGetValue(l.ServiceDate.DayOfWeek, out var day) ? day : new List<DailyPlanItem>();
                l.RecentRALines = recent[l.Key].ToList();
                if (stored != null)
                {
                    l.RALines = stored[l.Key].ToList();
                }

                // The order matters: CalculatePA reads CalculatedRate.Modifier, and
                // CalculateLineStatus reads the rate, HasPALineCPT and FirstICD.
                l.ICDText = CalculateICDText(l, conn);
                l.FirstICD = CalculateFirstICD(l, conn);
                l.CalculatedRate = CalculateRate(l);
                CalculatePA(l);
                l.Status = CalculateLineStatus(l);
                progress?.SetProgress(i);
            }

            // Filtering comes last because filters test computed values such as status, PA and
            // first ICD.
            return Filter(lines, filter, conn);
        }

        /// <summary>
        /// PA checks of the line against the member's PAs, lines and details on the service date.
        /// </summary>
        private void CalculatePA(ServiceLine l)
        {
            var pa = PAProviderFacade.Data(l.Medicaid);
            var d = l.ServiceDate.Date;
            // A null modifier is treated as "", so it matches PA lines with a null or empty
            // modifier.
            var modifier = l.CalculatedRate.Modifier ?? "";
            // Numbers of the member's PAs whose own period covers the service date.
            var onDate = pa.PAs.Where(p => p.StartDate <= d && p.EndDate >= d).Select(p => p.PANumber).ToList();
            var cptLines = pa.Lines.Where(x => onDate.Contains(x.PA) && x.CPT == l.CPT && x.StartDate <= d && x.EndDate >= d).ToList();
            var modLines = cptLines.Where(x => (x.Modifier ?? "") == modifier).ToList();
            // Details are matched on on-date PA and provider only; cptDetails adds the CPT, and
            // dateDetails adds the detail's own period.
            var details = pa.Details.Where(x => onDate.Contains(x.PA) && x.Provider == l.Provider).ToList();
            var cptDetails = details.Where(x => x.CPT == l.CPT).ToList();
            var dateDetails = cptDetails.Where(x => x.StartDate <= d && x.EndDate >= d).ToList();

            l.HasPA = pa.PAs.Any();
            l.HasPAOnDate = onDate.Any();
            l.HasPALineCPT = cptLines.Any();
            l.HasPALineModifier = modLines.Any();
            l.HasPADetailsProvider = details.Any();
            l.HasPADetailsCPT = cptDetails.Any();
            l.HasPADetailsOnDate = dateDetails.Any();
            l.HasPAMultiplyLines = modLines.Count > 1;
            // FFS only: the number of on-date details must equal the number of matching lines.
            // Example: two matching lines and one detail give true.
            l.HasPAMultiplyDetails = l.ProgramType == MedicaidProviderType.FFS && dateDetails.Count != modLines.Count;

            var numbers = modLines.Select(x => x.PA).Distinct().ToList();
            // A conflict arises when matching lines come from more than one PA number, e.g. "PA
            // CONFLICT: 111, 222".
            l.PAInternalError = numbers.Count > 1 ? "PA CONFLICT: " + string.Join(", ", numbers) : null;

            // The PA shown: the best match, on date and code first, newest first.
            l.PAItem = pa.Lines.OrderByDescending(x => modLines.Contains(x)).ThenByDescending(x => cptLines.Contains(x))
                .ThenByDescending(x => x.StartDate <= d && x.EndDate >= d).ThenByDescending(x => x.StartDate).FirstOrDefault();
        }

        /// <summary>
        /// The line's own rate when set, otherwise the newest rate of its code and program that
        /// starts on or before the service date; 0 when none.
        /// </summary>
        public PayRate CalculateRate(ServiceLine line)
        {
            if (rates_ == null)
            {
                rates_ = Mapper.Select<PayRateRecord>(CMN.Adapt.Open, null, "SELECT * FROM kdcbilling.pay_rate");
            }

            // Rates are matched on CPT, program type and start date; the latest start wins.
            // Example: 10 from 1/1 and 12 from 7/1 give 10 for a 6/30 service and 12 for a 7/1
            // service.
            var rate = rates_.Where(r => r.CPT == line.CPT && r.ProgramType == line.ProgramType && r.StartDate <= line.ServiceDate)
                .OrderBy(r => r.StartDate).LastOrDefault();

            // Each field falls back on its own: a line can carry its own rate with the table's
            // modifier, or the other way round. An empty Mod counts as set, because ?? skips only
            // null.
            return new PayRate
            {
                AmountPerUnit = line.Rate ?? rate?.AmountPerUnit ?? 0,
                Modifier = line.Mod ?? rate?.Modifier ?? ""
            };
        }

        /// <summary>
        /// The first rule that holds gives the status, in the order of ServiceLineStatus.Types.
        /// </summary>
        public ServiceLineStatus CalculateLineStatus(ServiceLine line)
        {
            if (!line.IsActive)
                return new ServiceLineStatus(ServiceLineStatus.Types.Inactive, "Service is not active");
            // Partly paid lines stay billable: lines of 100/40 and 50/0 give 110 claimable.
            if (line.Paid > 0 && line.Paid >= line.ToBill)
                return new ServiceLineStatus(ServiceLineStatus.Types.Paid, $"Paid ${line.Paid} of ${line.ToBill}");
            // A rate of 0, as when no rate matches and the line has none, gives NoRate before
            // eligibility or PA are checked.
            if (line.CalculatedRate.AmountPerUnit <= 0)
                return new ServiceLineStatus(ServiceLineStatus.Types.NoRate, $"No rate for {line.CPT}");
            // A line with no eligibility data passes this check.
            if (line.Eligibility != null && !line.Eligibility.IsEligibile)
                return new ServiceLineStatus(ServiceLineStatus.Types.NotEligible, $"Not eligible on {line.Eligibility.Date:MM/dd/yyyy}");
            // Only a PA line with the same CPT on the service date counts here; the modifier plays
            // no part.
            if (!line.HasPALineCPT)
                return new ServiceLineStatus(ServiceLineStatus.Types.NoPA, $"No PA for {line.CPT} on {line.ServiceDate:MM/dd/yyyy}");
            if (string.IsNullOrEmpty(line.FirstICD))
                return new ServiceLineStatus(ServiceLineStatus.Types.NoICD, "No diagnosis code");
            // An exact, case-sensitive match on the RA status.
            if (line.TellusStatus == "DENIED")
                return new ServiceLineStatus(ServiceLineStatus.Types.Denied, $"Denied {line.LastEOBText}");
            // A line with a label has already been claimed, so it is not billable again.
            if (!string.IsNullOrEmpty(line.Label))
                return new ServiceLineStatus(ServiceLineStatus.Types.Claimed, $"Claimed {line.Label}");
            return new ServiceLineStatus(ServiceLineStatus.Types.Billable, $"To bill ${line.ToBill}");
        }

        /// <summary>
        /// The codes one per line, each followed by a comma and marked when approved or turned down.
        /// </summary>
        public string CalculateICDText(ServiceLine line, IDbConnection conn)
        {
            var states = ICD10ApproveStatusFacade.Instance.States(conn, line.Medicaid);
            // Codes with no state are left unmarked. Example: ["A1", "B2"] with A1 approved gives
            // "A1 approved,\nB2".
            return string.Join(",\n", line.ICD10.Select(c => c + (states.TryGetValue(c, out var ok) ? (ok ? " approved" : " rejected") : "")));
        }

        /// <summary>
        /// The first code not turned down for the member; null when none.
        /// </summary>
        public string CalculateFirstICD(ServiceLine line, IDbConnection conn)
        {
            var states = ICD10ApproveStatusFacade.Instance.States(conn, line.Medicaid);
            // A code with no state counts as usable. Example: ["A1" turned down, "B2" with no
            // state] gives "B2"; with no codes, or all turned down, it gives null.
            return line.ICD10.FirstOrDefault(c => !states.TryGetValue(c, out var ok) || ok);
        }

        /// <summary>
        /// Billable status with something left to bill; with delay (now false) only services
        /// older than BillingDelayDays.
        /// </summary>
        public bool IsBillable(ServiceLine line, bool now)
        {
            // Delay example: on 3/10 the cutoff is 3/3, so a 3/3 service is billable and a 3/4 one
            // is held; now = true drops the date check.
            return line.Status.Type == ServiceLineStatus.Types.Billable && line.ToBill - line.Paid > 0
                && (now || line.ServiceDate.Date <= DateTime.Today.AddDays(-BillingDelayDays));
        }

        /// <summary>
        /// Paid lines, which adjustments and voids need.
        /// </summary>
        public bool IsAdjustable(ServiceLine line)
        {
            return line.Paid > 0;
        }

        /// <summary>
        /// Info strips: PA, ICD and eligibility, green when in order.
        /// </summary>
        public List<DrawUnit> GetServiceDrawUnits(ServiceLine line)
        {
            // PA is green with a PA line for the CPT on the date, yellow when the member has PAs
            // but none match, and pink when there are none; ELIG is white when eligibility is
            // unknown.
            return new List<DrawUnit>
            {
                new DrawUnit { Text = "PA", BackColor = line.HasPALineCPT ? Color.LightGreen : line.HasPA ? Color.Yellow : Color.Pink },
                new DrawUnit { Text = "ICD", BackColor = string.IsNullOrEmpty(line.FirstICD) ? Color.Pink : Color.LightGreen },
                new DrawUnit { Text = "ELIG", BackColor = line.Eligibility == null ? Color.White : line.Eligibility.IsEligibile ? Color.LightGreen : Color.Pink }
            };
        }

        private static string ErrorText(ServiceLine l)
        {
            // Status and EOB joined by "-", with dashes trimmed from both ends: "DENIED" with no
            // EOB gives "DENIED", and both null give "".
            return ((l.TellusStatus ?? "") + "-" + (l.LastEOBText ?? "")).Trim('-');
        }

        public List<ServiceLine> Filter(List<ServiceLine> lines, ServiceLineFilter filter, IDbConnection conn)
        {
            IEnumerable<ServiceLine> q = lines;
            // A null or empty Medicaids list sets no filter; a non-null Providers list filters
            // even when empty, and an empty one keeps no line.
            if (filter.Medicaids != null && filter.Medicaids.Any())
                q = q.Where(l => filter.Medicaids.Contains(l.Medicaid));
            if (filter.Providers != null)
                q = q.Where(l => filter.Providers.Contains(l.Provider));
            if (!string.IsNullOrEmpty(filter.Label))
                q = q.Where(l => string.Equals(l.Label, filter.Label, StringComparison.OrdinalIgnoreCase));
            if (filter.Errors != null && filter.Errors.Any())
                q = q.Where(l => filter.Errors.Any(e => ErrorText(l).IndexOf(e, StringComparison.OrdinalIgnoreCase) >= 0));
            if (filter.SkipWithPA)
                q = q.Where(l => l.PAItem == null);
            if (filter.SkipWithoutPA)
                q = q.Where(l => l.PAItem != null);
            if (filter.SkipWithoutICD)
                q = q.Where(l => !string.IsNullOrEmpty(l.FirstICD));
            // Lines without a first ICD always pass. Others are dropped when approved and
            // SkipApprovedICD is set, or when not approved (no state) and SkipNotApprovedICD is
            // set.
            if (filter.SkipApprovedICD || filter.SkipNotApprovedICD)
                q = q.Where(l => string.IsNullOrEmpty(l.FirstICD)
                    || (ICD10ApproveStatusFacade.Instance.IsApproved(conn, l.FirstICD, l.Medicaid) ? !filter.SkipApprovedICD : !filter.SkipNotApprovedICD));
            if (filter.SkipPaid)
                q = q.Where(l => l.Paid <= 0);
            // 0 means any status.
            if (filter.LineStatus != 0)
                q = q.Where(l => l.Status.Type == filter.LineStatus);
            if (!string.IsNullOrEmpty(filter.Name))
                q = q.Where(l => (l.FullName ?? "").IndexOf(filter.Name, StringComparison.OrdinalIgnoreCase) >= 0);
            // "NONE" or empty sets no database filter; ExceptDB turns the match into its opposite.
            if (!string.IsNullOrEmpty(filter.DB) && filter.DB != "NONE")
                q = q.Where(l => (l.DB == filter.DB) != filter.ExceptDB);
            // A null list sets no filter.
            if (filter.ServiceLineIds != null)
                q = q.Where(l => filter.ServiceLineIds.Contains(l.Id));
            return q.ToList();
        }

        /// <summary>
        /// Groups on the fields the filter flags, split by week or month when asked. Groups of the
        /// same fields over the periods share the average of their amounts to bill.
        /// </summary>
        public IEnumerable<ServiceLineGroup> Group(List<ServiceLine> lines, ServiceLineGroupFilter filter, int percentage)
        {
            // Unflagged fields add empty parts, so lines are split only on the flagged fields.
            Func<ServiceLine, string> key = l => string.Join("|",
                filter.Provider ? l.DB : "", filter.Medicaid ? l.Medicaid : "", filter.Error ? ErrorText(l) : "",
                filter.CPT ? l.CPT : "", filter.PAError ? l.PAError : "", filter.Modifier ? l.CalculatedRate.Modifier : "",
                filter.Rate ? l.CalculatedRate.AmountPerUnit.ToString() : "", filter.Status ? l.Status.Type.ToString() : "", filter.Label ? l.Label : "");
            // The week starts on Sunday (DayOfWeek Sunday is 0). Example: Wednesday 3/13 falls in
            // the week of Sunday 3/10. Monthly uses the 1st of the month; with neither flag, every
            // line shares MinValue, so there is one period.
            Func<DateTime, DateTime> period = d => filter.Weekly ? d.Date.AddDays(-(int)d.DayOfWeek)
                : filter.Monthly ? new DateTime(d.Year, d.Month, 1) : DateTime.MinValue;

            var groups = lines.GroupBy(l => new { Key = key(l), Period = period(l.ServiceDate) }).Select(g =>
            {
                // The descriptive fields come from the group's first line; flagged fields are the
                // same for every line in the group.
                var f = g.First();
                return new
                {
                    g.Key.Key,
                    Group = new ServiceLineGroup
                    {
                        Provider = filter.Provider ? f.DB : null,
                        Medicaid = filter.Medicaid ? f.Medicaid : null,
                        Name = filter.Medicaid ? f.FullName : null,
                        Error = filter.Error ? ErrorText(f) : null,
                        CPT = filter.CPT ? f.CPT : null,
                        PAError = filter.PAError ? f.PAError : null,
                        Modifier = filter.Modifier ? f.CalculatedRate.Modifier : null,
                        Rate = filter.Rate ? f.CalculatedRate.AmountPerUnit : 0,
                        Status = filter.Status ? ServiceLineStatus.GetTitle(f.Status.Type) : null,
                        Label = filter.Label ? f.Label : null,
                        StartDate = g.Min(s => s.ServiceDate),
                        EndDate = g.Max(s => s.ServiceDate),
                        TotalCount = g.Count(),
                        TotalOwn = g.Sum(s => s.Own),
                        TotalPaid = g.Sum(s => s.Paid),
                        TotalToBill = g.Sum(s => s.ToBill),
                        Lines = g.ToList()
                    }
                };
            }).ToList();

            // Groups with the same field key across different periods share one trimmed average,
            // and each gets its own difference from it.
            foreach (var same in groups.GroupBy(g => g.Key))
            {
                var average = CalculateAverage(same.Select(g => g.Group).ToList(), percentage);
                foreach (var g in same)
                {
                    g.Group.AverageToBill = average;
                    g.Group.DifferenceToBill = g.Group.TotalToBill - average;
                }
            }

            // Sorted by field key in ordinal order, then by the group's first service date.
            return groups.OrderBy(g => g.Key, StringComparer.Ordinal).ThenBy(g => g.Group.StartDate).Select(g => g.Group).ToList();
        }

        /// <summary>
        /// Trimmed mean of the groups' amounts to bill: percentage of the groups (rounded up) is
        /// dropped at each end, keeping at least one. 0 for no groups.
        /// </summary>
        public static float CalculateAverage(List<ServiceLineGroup> groups, int percentage)
        {
            if (!groups.Any())
                return 0;
            var n = groups.Count;
            // Example: 10 groups at 10% give cut 1, averaging the middle 8. Three groups at 50%
            // give ceil(1.5) = 2, which leaves nothing, so cut becomes (3 - 1) / 2 = 1 and the
            // middle value remains. Two groups at 10% give cut 1, then 0, averaging both.
            var cut = (int)Math.Ceiling(n * percentage / 100.0);
            if (n - 2 * cut < 1)
                cut = (n - 1) / 2;
            return (float)Math.Round(groups.Select(g => g.TotalToBill).OrderBy(t => t).Skip(cut).Take(n - 2 * cut).Average(), 2);
        }

        /// <summary>
        /// Lines of more than MaxUnitsPerClaimLine units become several lines of at most that many
        /// units (same Id); Paid is shared out by units.
        /// </summary>
        public static IEnumerable<ServiceLine> SplitLines(List<ServiceLine> lines)
        {
            var result = new List<ServiceLine>();
            foreach (var line in lines)
            {
                if (line.Units <= MaxUnitsPerClaimLine)
                {
                    result.Add(line);
                    continue;
                }

                // Example: 50 units with Paid 100 become parts of 24, 24 and 2 units with Paid 48,
                // 48 and 4. Each part is rounded on its own, so the parts' sum can differ from
                // Paid by cents.
                for (var done = 0; done < line.Units; done += MaxUnitsPerClaimLine)
                {
                    // Each part is a Copy of the line, with only Units and Paid changed.
                    var part = line.Copy();
                    part.Units = Math.Min(MaxUnitsPerClaimLine, line.Units - done);
                    part.Paid = (float)Math.Round(line.Paid * part.Units / line.Units, 2);
                    result.Add(part);
                }
            }

            return result;
        }

        public static DateTime? GetFirstRAUpdate(IDbConnection conn, DateTime from, DateTime to)
        {
            return FirstUpdate(conn, from, to, "RAUpdate");
        }

        public static DateTime? GetFirstServiceUpdate(IDbConnection conn, DateTime from, DateTime to)
        {
            return FirstUpdate(conn, from, to, "ServiceUpdate");
        }

        /// <summary>
        /// The oldest update time of the period's cached lines.
        /// </summary>
        private static DateTime? FirstUpdate(IDbConnection conn, DateTime from, DateTime to, string column)
        {
            // ServiceUpdate is stamped by ImportServicesData and RAUpdate by ImportRemittanceData;
            // MIN gives the oldest stamp among the period's lines.
            var v = Mapper.Scalar(conn, null, $"SELECT MIN({column}) FROM kdcbilling.service_line WHERE ServiceDate BETWEEN @from AND @to", new { from = from.Date, to = to.Date });
            return v == null ? (DateTime?)null : Convert.ToDateTime(v);
        }

        public void ImportServicesData(DateTime from, DateTime to, IDbConnection conn, IProgress progress)
        {
            // Reads the original services of every database, then imports them for the same
            // period.
            ImportServicesData(ServiceItemFacade.Instance.GetOriginalServices(from, to, conn, progress), from, to, conn, progress);
        }

        /// <summary>
        /// Brings the cache of the period in line with the original services: new items are added,
        /// changed ones updated (own rate, modifier, label and RA summary are kept), vanished ones
        /// removed. One transaction; logged.
        /// </summary>
        public void ImportServicesData(List<ServiceItem> items, DateTime from, DateTime to, IDbConnection conn, IProgress progress)
        {
            progress?.SetText("Import services");
            progress?.SetRange(0, items.Count);
            // Upserts, deletions and the log entry commit together or not at all.
            var tr = conn.BeginTransaction();
            try
            {
                for (var i = 0; i < items.Count; i++)
                {
                    // A row that hits a duplicate key is updated in place. Columns outside the
                    // list, such as Paid, the own rate, Mod, Label and the RA summary, keep their
                    // values, and ServiceUpdate is stamped with NOW().
                    Mapper.Execute(conn, tr,
                        "INSERT INTO kdcbilling.service_line (ItemId, DB, Medicaid, Provider, FullName, ServiceDate, ServiceType, CPT, Units, Place, ProgramType, ICD, IsActive, ServiceUpdate) " +
                        "VALUES (@Id, @DB, @Medicaid, @Provider, @FullName, @ServiceDate, @ServiceType, @CPT, @Units, @Place, @ProgramType, @ICD, @IsActive, NOW()) " +
                        "ON DUPLICATE KEY UPDATE DB=VALUES(DB), Medicaid=VALUES(Medicaid), Provider=VALUES(Provider), FullName=VALUES(FullName), ServiceDate=VALUES(ServiceDate), " +
                        "ServiceType=VALUES(ServiceType), CPT=VALUES(CPT), Units=VALUES(Units), Place=VALUES(Place), ProgramType=VALUES(ProgramType), ICD=VALUES(ICD), " +
                        "IsActive=VALUES(IsActive), ServiceUpdate=NOW()", items[i]);
                    progress?.SetProgress(i);
                }

                // DefaultIfEmpty(0) keeps the IN list from being empty; with no items, every line
                // of the period whose ItemId isn't 0 is deleted.
                Mapper.Execute(conn, tr, "DELETE FROM kdcbilling.service_line WHERE ServiceDate BETWEEN @from AND @to AND ItemId NOT IN @ids",
                    new { from = from.Date, to = to.Date, ids = items.Select(x => x.Id).DefaultIfEmpty(0).ToList() });
                // Logged inside the transaction, so the entry exists only if the import commits.
                ImportLogFacade.Instance.Add(conn, tr, from, to);
                tr.Commit();
            }
            catch
            {
                // Undoes any partial import and rethrows the original exception.
                tr.Rollback();
                throw;
            }
        }

        public void ImportRemittanceData(DateTime from, DateTime to, IDbConnection conn)
        {
            // all = 0, so only lines with no RA summary or one older than a day are done.
            ImportRemittanceData(from, to, conn, 0);
        }

        /// <summary>
        /// Sums the RA lines up on each cached line of the period: Paid over PAID and VOID lines,
        /// status, EOB codes and claims of the newest ICN. all = 1 does every line; otherwise only
        /// lines whose summary is missing or a day old.
        /// </summary>
        public void ImportRemittanceData(DateTime from, DateTime to, IDbConnection conn, int all)
        {
            // since is exactly one day before now, not the start of yesterday.
            var args = new { from = from.Date, to = to.Date, since = DateTime.Now.AddDays(-1) };
            var lines = Mapper.Select<ServiceLine>(conn, null, "SELECT * FROM kdcbilling.service_line WHERE ServiceDate BETWEEN @from AND @to" +
                (all == 1 ? "" : " AND (RAUpdate IS NULL OR RAUpdate < @since)"), args);
            // RA lines of the whole period are read whichever lines are selected.
            var ra = Mapper.Select<RALine>(conn, null, "SELECT * FROM kdcbilling.ra_line WHERE ServiceDate BETWEEN @from AND @to", args)
                .ToLookup(r => new ServiceLineKey { Provider = r.Provider, Medicaid = r.Medicaid, Date = r.ServiceDate });

            var tr = conn.BeginTransaction();
            try
            {
                foreach (var l in lines)
                {
                    var mine = ra[l.Key].ToList();
                    // The RA line with the highest ICN gives the status, EOB and claims info.
                    var last = mine.OrderBy(r => r.ICN).LastOrDefault();
                    // VOID lines carry the reversed amount, so a PAID 80 and a VOID -80 give 0.
                    l.Paid = mine.Where(r => r.Status == "PAID" || r.Status == "VOID").Sum(r => (float)r.Paid);
                    l.TellusStatus = last?.Status;
                    l.LastEOBText = last?.EOB;
                    // Example: "3 x, ICN 123 PAID". A line with no RA lines gets Paid 0 and null
                    // status, EOB and info, and is still stamped with RAUpdate.
                    l.ClaimsInfo = last == null ? null : $"{mine.Count} x, ICN {last.ICN} {last.Status}";
                    Mapper.Execute(conn, tr, "UPDATE kdcbilling.service_line SET Paid=@Paid, TellusStatus=@TellusStatus, LastEOBText=@LastEOBText, " +
                        "ClaimsInfo=@ClaimsInfo, RAUpdate=NOW() WHERE Id=@Id", new { l.Paid, l.TellusStatus, l.LastEOBText, l.ClaimsInfo, l.Id });
                }

                ImportLogFacade.Instance.Add(conn, tr, from, to);
                tr.Commit();
            }
            catch
            {
                tr.Rollback();
                throw;
            }
        }
    }
}
