using System;
using System.Data;
using System.Linq;
using DBMapper;

namespace TELBELIA.DomainModel.Billing
{
    /// <summary>
    /// One claim of an RA X12 file. DBTable is set by the caller; ICN is the table's unique key.
    /// </summary>
    public class RAClaim
    {
        public static string DBTable;

        public string MemberID { get; set; }
        public string Provider { get; set; }
        public DTime RaDate { get; set; }
        public DTime StartDate { get; set; }
        public DTime ThroughDate { get; set; }
        public decimal Amount { get; set; }
        public string ICN { get; set; }
        public decimal Billed { get; set; }
        public string Status { get; set; }
        public string Remarks { get; set; }
        public string ClaimAdjustmentRemarks { get; set; }
        public string LQRemarks { get; set; }
        public string ProcedureCode { get; set; }

        /// <summary>
        /// Inserts the claim, or updates the row with the same ICN. A failure returns false with
        /// its message instead of throwing.
        /// </summary>
        public bool DBInsertUpdate(IDbConnection conn, IDbTransaction tr, ref string errorMessage)
        {
            return InsertUpdate(DBTable, this, conn, tr, ref errorMessage);
        }

        /// <summary>
        /// INSERT of every column of the item's class into table, updating all columns when a
        /// unique key of the table already holds the row.
        /// </summary>
        internal static bool InsertUpdate(string table, object item, IDbConnection conn, IDbTransaction tr, ref string errorMessage)
        {
            var cols = Mapper.Columns(item.GetType());
            var sql = $"insert into {table} ({string.Join(",", cols.Select(Mapper.Quoted))}) values ({string.Join(",", cols.Select(c => "@" + c.Name))})"
                + " on duplicate key update " + string.Join(",", cols.Select(c => $"{Mapper.Quoted(c)}=values({Mapper.Quoted(c)})"));
            try
            {
                Mapper.Execute(conn, tr, sql, item);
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
