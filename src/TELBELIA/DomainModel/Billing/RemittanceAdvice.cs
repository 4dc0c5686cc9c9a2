using System;
using DBMapper;

namespace TELBELIA.DomainModel.Billing
{
    /// <summary>
    /// Header of a remittance advice read from a PDF; its RALines carry its Id.
    /// </summary>
    [Table("kdcbilling.ra")]
    public class RemittanceAdvice
    {
        public int Id { get; set; }
        public DateTime RADate { get; set; }
        public float Paid { get; set; }
        public int PaidCount { get; set; }
        public float Charged { get; set; }
        public int ChargedCount { get; set; }
    }
}
