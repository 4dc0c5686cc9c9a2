using System;
using System.Collections.Generic;
using System.Linq;
using DBMapper;

namespace TELBELIA.DomainModel.Billing
{
    /// <summary>
    /// An original service of a provider database (DB names it).
    /// </summary>
    [Table("kdcbilling.service_item")]
    public class ServiceItem
    {
        public int Id { get; set; }
        public string DB { get; set; }
        public string Medicaid { get; set; }
        public string Provider { get; set; }
        public string FullName { get; set; }
        public DateTime ServiceDate { get; set; }
        public string ServiceType { get; set; }
        public string CPT { get; set; }
        public int Units { get; set; }
        public string Place { get; set; }
        public MedicaidProviderType ProgramType { get; set; }
        public string ICD { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// A billing provider (MMIS provider id) of a provider database.
    /// </summary>
    [Table("kdcbilling.service_provider")]
    public class ServiceProvider
    {
        public string Id { get; set; }
        public string DB { get; set; }
        public string Name { get; set; }

        public static readonly string[] DBNames = { "PSS", "HDM", "HDM_AH", "KDC", "KDC_AH", "KDC_CHI", "KDC_GLOBAL" };

        private static Dictionary<string, ServiceProvider> all_;

        /// <summary>
        /// Every provider, keyed by "DB/Id"; read once.
        /// </summary>
        public static Dictionary<string, ServiceProvider> All
        {
            get
            {
                if (all_ == null)
                {
                    all_ = Mapper.Select<ServiceProvider>(CMN.Adapt.Open, null, "SELECT * FROM kdcbilling.service_provider ORDER BY DB, Id")
                        .ToDictionary(p => p.DB + "/" + p.Id);
                }

                return all_;
            }
        }

        /// <summary>
        /// The provider names of the databases, or the code of a database without providers.
        /// </summary>
        public static string DBName(params string[] dbs)
        {
            return string.Join(", ", dbs.Select(db =>
            {
                var names = All.Values.Where(p => p.DB == db && !string.IsNullOrEmpty(p.Name)).Select(p => p.Name).Distinct().ToList();
                return names.Any() ? string.Join("/", names) : db;
            }));
        }
    }

    /// <summary>
    /// A prior authorization of a member, with its portal tables as text (rows by line, cells by tab).
    /// </summary>
    [Table("kdcbilling.pa_provider")]
    public class PAProvider
    {
        public int Id { get; set; }
        public string PANumber { get; set; }
        public string Medicaid { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string RenderingProviderId { get; set; }
        public string Ref { get; set; }
        public string ProviderName { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string ProceduresInfo { get; set; }
        public string ProvidersInfo { get; set; }
        public string CPTInfo { get; set; }
        public string DiagnosisInfo { get; set; }
    }

    /// <summary>
    /// A procedure line of a PA; ProviderName comes from its PA.
    /// </summary>
    [Table("kdcbilling.pa_line")]
    public class PAItem
    {
        public string PA { get; set; }
        public string CPT { get; set; }
        public string Modifier { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int Units { get; set; }
        [Ignore]
        public string ProviderName { get; set; }
    }

    /// <summary>
    /// A provider detail of a PA: which provider may bill which code, when.
    /// </summary>
    [Table("kdcbilling.pa_detail")]
    public class PADetail
    {
        public string PA { get; set; }
        public string Provider { get; set; }
        public string CPT { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    [Table("kdcbilling.member_lockin_provider")]
    public class MemberLockInProvider
    {
        public string MemberId { get; set; }
        public DateTime StartDate { get; set; }
        public string REF { get; set; }
    }

    [Table("kdcbilling.billing_provider")]
    public class BillingProvider
    {
        public string REF { get; set; }
        public string NPI { get; set; }
    }

    public class DailyPlanItem
    {
        public string Code { get; set; }
        public int Units { get; set; }
    }

    /// <summary>
    /// A member's weekly plan: the planned services of each weekday.
    /// </summary>
    public class ServicePlan
    {
        public Dictionary<DayOfWeek, List<DailyPlanItem>> Items { get; } = new Dictionary<DayOfWeek, List<DailyPlanItem>>();
    }

    [Table("kdcbilling.service_plan")]
    public class ServicePlanItem
    {
        public string Medicaid { get; set; }
        public DayOfWeek Day { get; set; }
        public string Code { get; set; }
        public int Units { get; set; }
    }

    public class ICD10
    {
        public string Code { get; set; }

        /// <summary>
        /// The code's reference page.
        /// </summary>
        public string Url => "https://www.icd10data.com/search?s=" + Uri.EscapeDataString(Code);
    }
}
