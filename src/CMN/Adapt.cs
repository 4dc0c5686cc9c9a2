using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using MySqlConnector;

namespace CMN
{
    public static class Adapt
    {
        private static readonly List<WeakReference<MySqlConnection>> open_ = new List<WeakReference<MySqlConnection>>();

        /// <summary>
        /// A new, already open connection to the database named by the "billing" connection
        /// string of the program's config. Callers do not close it.
        /// </summary>
        public static IDbConnection Open
        {
            get
            {
                lock (open_)
                {
                    // Callers drop their connections without closing them, which would exhaust the
                    // pool (100 sessions). When half of it is held, sessions of collected
                    // connections are given back to the pool.
                    Prune();
                    if (open_.Count >= 50)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        MySqlConnection.ClearAllPools();
                        Prune();
                    }
                }
                var conn = new MySqlConnection(ConfigurationManager.ConnectionStrings["billing"].ConnectionString);
                conn.Open();
                lock (open_)
                    open_.Add(new WeakReference<MySqlConnection>(conn));
                return conn;
            }
        }

        private static void Prune()
        {
            open_.RemoveAll(w => !w.TryGetTarget(out var c) || c.State == ConnectionState.Closed);
        }
    }
}
