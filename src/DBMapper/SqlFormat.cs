using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DBMapper
{
    /// <summary>
    /// Multi-row INSERT statements as text, for callers that run them through DB.Command. Values
    /// are written as escaped SQL literals; the columns come from the runtime type of the rows.
    /// </summary>
    public static class SqlFormat
    {
        /// <summary>Rows per statement, as SaveRemittance packs its details.</summary>
        public const int BulkSize = 100;

        public static string[] InsertBulkQueries<T>(string table, IEnumerable<T> records)
        {
            var list = records.ToList();
            var queries = new List<string>();
            for (var i = 0; i < list.Count; i += BulkSize)
                queries.Add(InsertBulkQuery(table, list.Skip(i).Take(BulkSize)));
            return queries.ToArray();
        }

        /// <summary>One INSERT of all rows, every column but Id.</summary>
        public static string InsertBulkQuery<T>(string table, IEnumerable<T> records)
        {
            var list = records.ToList();
            var type = list[0].GetType();
            var key = Mapper.Key(type);
            var cols = Mapper.Columns(type).Where(p => p != key).ToList();
            var rows = list.Select(r => "(" + string.Join(",", cols.Select(c => Literal(c.GetValue(r)))) + ")");
            return $"INSERT INTO {table} ({string.Join(",", cols.Select(Mapper.Quoted))}) VALUES {string.Join(",", rows)};";
        }

        /// <summary>A SQL literal; strings are quoted with backslash escapes (MariaDB's default mode).</summary>
        public static string Literal(object value)
        {
            var v = Mapper.ToDb(value);
            switch (v)
            {
                case DBNull _:
                    return "NULL";
                case string s:
                    return "'" + s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\0", "\\0") + "'";
                case bool b:
                    return b ? "1" : "0";
                case DateTime d:
                    return "'" + d.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "'";
                case float _:
                case double _:
                    return ((IFormattable)v).ToString("R", CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }
    }
}
