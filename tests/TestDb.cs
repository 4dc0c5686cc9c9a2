using System.Configuration;
using System.IO;
using MySqlConnector;

/// <summary>Loads db/schema.sql once per test process, so every test run starts on fresh tables.</summary>
public static class TestDb
{
    private static readonly object lock_ = new object();
    private static bool loaded_;

    public static void Load()
    {
        lock (lock_)
        {
            if (loaded_)
                return;

            var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(TestDb).Assembly.Location));
            while (!File.Exists(Path.Combine(dir.FullName, "db", "schema.sql")))
                dir = dir.Parent ?? throw new FileNotFoundException("db/schema.sql not found above the test assembly");

            // The schema creates the databases itself, so the connection names none.
            var cs = new MySqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["billing"].ConnectionString) { Database = "" };
            using (var conn = new MySqlConnection(cs.ConnectionString))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(File.ReadAllText(Path.Combine(dir.FullName, "db", "schema.sql")), conn))
                    cmd.ExecuteNonQuery();
            }
            loaded_ = true;
        }
    }
}
