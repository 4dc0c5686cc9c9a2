// Stands in for the cloud SQL gateway (an HTTP service that runs SQL on the cloud database).
// Here the SQL runs directly on a MariaDB database of this machine, named by the
// "CloudDatabase" setting, with the server and login of the "billing" connection string.
using System;
using System.Configuration;
using System.Data;
using MySqlConnector;

namespace TELBELIA.Persistence.Facade.Cloud.Common
{
    public class HTTPConnection
    {
        /// <summary>
        /// Runs sql with the properties of parameters as @names. With query set the rows come back
        /// as a table, otherwise null. A failure returns null and puts its message into error.
        /// </summary>
        public DataTable Execute(string sql, object parameters, ref string error, bool query)
        {
            var cs = new MySqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["billing"].ConnectionString)
            {
                Database = ConfigurationManager.AppSettings["CloudDatabase"]
            };
            try
            {
                using (var conn = new MySqlConnection(cs.ConnectionString))
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    conn.Open();
                    if (parameters != null)
                        foreach (var p in parameters.GetType().GetProperties())
                            cmd.Parameters.AddWithValue("@" + p.Name, p.GetValue(parameters) ?? DBNull.Value);
                    if (!query)
                    {
                        cmd.ExecuteNonQuery();
                        return null;
                    }
                    var table = new DataTable();
                    using (var reader = cmd.ExecuteReader())
                        table.Load(reader);
                    return table;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }
    }
}
