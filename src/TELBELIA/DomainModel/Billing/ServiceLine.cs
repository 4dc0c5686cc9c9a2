using System;
using System.Collections.Generic;
using System.Linq;
using DBMapper;

namespace TELBELIA.DomainModel.Billing
{
    public enum MedicaidProviderType
    {
        FFS = 1,
        MCO = 2
    }

    /// <summary>
    /// A service given to a member on a date, with its diagnosis codes in their order.
    /// </summary>
    public class ServiceEvent
    {
        /// <summary>
        /// ICD-10 codes are used for services on or after this date (the US switch from ICD-9).
        /// </summary>
        public static readonly DateTime ICD10Date = new DateTime(2015, 10, 1);

        public DateTime ServiceDate { get; set; }

        /// <summary>
        /// The codes of the comma-separated ICD column, in order.
        /// </summary>
        public List<string> ICD10 => (ICD ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        public string ICD { get; set; }
    }

    /// <summary>
    /// One row of the service-line cache: a service of a provider database, with what billing
    /// adds to it (own rate, label, RA summary). The rest is computed by ServiceLineFacade.
    /// </summary>
    [Table("kdcbilling.service_line")]
    public class ServiceLine : ServiceEvent
    {
        public int Id { get; set; }
        public string DB { get; set; }
        public string Medicaid { get; set; }
        public string Provider { get; set; }
        public string FullName { get; set; }
        public string ServiceType { get; set; }
        public string CPT { get; set; }
        public int Units { get; set; }
        public string Place { get; set; }
        public MedicaidProviderType ProgramType { get; set; }
        public bool IsActive { get; set; }
        public float? Rate { get; set; }
        public string Mod { get; set; }
        public string Label { get; set; }
        public float Paid { get; set; }
        public string TellusStatus { get; set; }
        public string LastEOBText { get; set; }
        public string ClaimsInfo { get; set; }

        public PayRate CalculatedRate { get; set; }
        public ServiceLineStatus Status { get; set; }

        /// <summary>
        /// Rate per unit times units, rounded to cents.
        /// </summary>
        public float ToBill => CalculatedRate == null ? 0 : (float)Math.Round(CalculatedRate.AmountPerUnit * Units, 2);

        /// <summary>
        /// What is still owed on the line.
        /// </summary>
        public float Own => ToBill - Paid;

        public List<string> LastEOB => (LastEOBText ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        [Ignore]
        public string ICDText { get; set; }
        [Ignore]
        public string FirstICD { get; set; }
        [Ignore]
        public string RenderingProviderId { get; set; }
        [Ignore]
        public string LockInREF { get; set; }
        public BillingProvider LockInItem { get; set; }
        public Eligibility Eligibility { get; set; }

        public PAItem PAItem { get; internal set; }
        public bool HasPA { get; internal set; }
        public bool HasPAOnDate { get; internal set; }
        public bool HasPALineCPT { get; internal set; }
        public bool HasPALineModifier { get; internal set; }
        public bool HasPADetailsProvider { get; internal set; }
        public bool HasPADetailsCPT { get; internal set; }
        public bool HasPADetailsOnDate { get; internal set; }
        public bool HasPAMultiplyLines { get; internal set; }
        public bool HasPAMultiplyDetails { get; internal set; }
        public string PAInternalError { get; internal set; }
        [Ignore]
        public string PAError { get; set; }

        public List<DailyPlanItem> DailyPlan { get; internal set; } = new List<DailyPlanItem>();
        public ServicePlan ServicePlan { get; internal set; }

        /// <summary>
        /// Null until loaded; an empty list means none found.
        /// </summary>
        public List<RALine> RALines { get; set; }
        public IEnumerable<RALine> RecentRALines { get; internal set; } = new List<RALine>();
        [Ignore]
        public ulong? LastPaidICN { get; set; }

        internal ServiceLine Copy()
        {
            return (ServiceLine)MemberwiseClone();
        }

        public ServiceLineKey Key => new ServiceLineKey { Provider = Provider, Medicaid = Medicaid, Date = ServiceDate };

        /// <summary>
        /// The codes billed: the first ICD and the codes after it. Codes before it were turned
        /// down for this member.
        /// </summary>
        public IEnumerable<string> ICDForBilling()
        {
            return string.IsNullOrEmpty(FirstICD) ? new List<string>() : ICD10.SkipWhile(c => c != FirstICD).ToList();
        }
    }

    /// <summary>
    /// Provider, Medicaid and date: where a service line and its RA lines meet.
    /// </summary>
    public class ServiceLineKey
    {
        public string Provider { get; set; }
        public string Medicaid { get; set; }
        public DateTime Date { get; set; }

        public override bool Equals(object obj)
        {
            var o = obj as ServiceLineKey;
            return o != null && o.Provider == Provider && o.Medicaid == Medicaid && o.Date == Date;
        }

        public override int GetHashCode()
        {
            return (Provider ?? "").GetHashCode() ^ (Medicaid ?? "").GetHashCode() ^ Date.GetHashCode();
        }
    }
}
