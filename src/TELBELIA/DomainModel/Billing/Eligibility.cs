using System;
using DBMapper;

namespace TELBELIA.DomainModel.Billing
{
    /// <summary>
    /// Eligibility of a member on a date, from a 271 answer. Member and Date are the key.
    /// </summary>
    [Table("kdcbilling.eligibility")]
    public class Eligibility
    {
        public string Member { get; set; }
        public DateTime Date { get; set; }
        [Column("eligible")]
        public bool IsEligibile { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public DateTime DOB { get; set; }
        public string Sex { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Codes { get; set; }
    }
}
