using System.Data;

namespace CMN
{
    public static class DB
    {
        public static IDbTransaction BeginTransaction(IDbConnection conn)
        {
            return conn.BeginTransaction();
        }

        /// <summary>
        /// A command for the given SQL on the connection and transaction (tr may be null). The
        /// text may hold several statements.
        /// </summary>
        public static IDbCommand Command(string sql, IDbConnection conn, IDbTransaction tr)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = tr;
            return cmd;
        }
    }
}
