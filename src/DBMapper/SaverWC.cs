using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DBMapper
{
    /// <summary>Parameterised multi-row saves of record lists into the table of their class.</summary>
    public static class SaverWC
    {
        /// <summary>Inserts the rows without their Id, batch rows per INSERT statement.</summary>
        public static void FastSaveWithoutId<T>(IEnumerable<T> list, IDbConnection conn, IDbTransaction tr, int batch = 100)
        {
            Save(list, conn, tr, batch, false);
        }

        /// <summary>
        /// Inserts the rows without their Id; a row that hits a unique key of the table updates the
        /// existing row's other columns instead.
        /// </summary>
        public static void FastInsertOnDuplicateUpdate<T>(IEnumerable<T> list, IDbConnection conn, IDbTransaction tr)
        {
            Save(list, conn, tr, 100, true);
        }

        private static void Save<T>(IEnumerable<T> list, IDbConnection conn, IDbTransaction tr, int batch, bool update)
        {
            var key = Mapper.Key(typeof(T));
            var cols = Mapper.Columns(typeof(T)).Where(p => p != key).ToList();
            var head = $"INSERT INTO {Mapper.Table(typeof(T))} ({string.Join(",", cols.Select(Mapper.Quoted))}) VALUES ";
            var tail = update ? " ON DUPLICATE KEY UPDATE " + string.Join(",", cols.Select(c => $"{Mapper.Quoted(c)}=VALUES({Mapper.Quoted(c)})")) : "";

            var items = list.ToList();
            for (var start = 0; start < items.Count; start += batch)
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tr;
                    var rows = new List<string>();
                    foreach (var item in items.Skip(start).Take(batch))
                    {
                        var names = new List<string>();
                        foreach (var c in cols)
                        {
                            names.Add($"@p{rows.Count}_{names.Count}");
                            Mapper.AddParameter(cmd, names[names.Count - 1], c.GetValue(item));
                        }
                        rows.Add("(" + string.Join(",", names) + ")");
                    }
                    cmd.CommandText = head + string.Join(",", rows) + tail;
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
