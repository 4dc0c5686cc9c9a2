using System;
using System.Data;
using DBMapper;

namespace Claiming
{
    /// <summary>
    /// Header of a remittance read from an X12 835 file; its details carry its Id.
    /// </summary>
    [Table("billing.remittance")]
    public class Remittance
    {
        public long Id { get; set; }
        public bool X12 { get; set; }
        public string UID { get; set; }
        public DateTime Date { get; set; }
        public decimal Paid { get; set; }
        public int PaidCount { get; set; }
        public decimal Charged { get; set; }
        public int ChargedCount { get; set; }

        /// <summary>
        /// Inserts the header and sets Id; a failure returns false with its message.
        /// </summary>
        public bool DBSave(IDbConnection conn, IDbTransaction tr, ref string errorMessage)
        {
            try
            {
                Mapper.Insert(this, conn, tr);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }
    }
}
