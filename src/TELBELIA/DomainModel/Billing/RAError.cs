using DBMapper;

namespace TELBELIA.DomainModel.Billing
{
    /// <summary>
    /// Description of one remittance error (EOB) code.
    /// </summary>
    [Table("kdcbilling.ra_error")]
    public class RAError
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
