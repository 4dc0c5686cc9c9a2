/*
 * Maps classes to MySQL-style SQL by reflection: Columns decides once per type which properties
 * are columns, and Key, Table, ColumnName and Quoted build on that list, which SaverWC, SqlFormat,
 * UpdateCommand and RAClaim reuse. Values leave only through ToDb, via AddParameter, and come back
 * through FromDb, so IsColumnType, ToDb and FromDb must agree on every type. Select, Execute and
 * Scalar build their command through Command, which binds an args object's properties as
 * @parameters; Insert builds its own and reads the generated key back.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DBMapper
{
    /// <summary>
    /// The one mapping from a class to its table and columns: [Table] names the table; the columns
    /// are the public read/write properties of simple types (not [Ignore]), named by the property
    /// or by [Column]; the key is the property Id.
    /// </summary>
    public static class Mapper
    {
        /// <summary>
        /// Built on first use per type and shared by all callers; under a race GetOrAdd may run the
        /// factory twice, with equal results.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> columns_ = new ConcurrentDictionary<Type, PropertyInfo[]>();

        /// <summary>
        /// Insert, SaverWC and UpdateCommand fail here, before any SQL runs, for a class without
        /// [Table].
        /// </summary>
        public static string Table(Type type)
        {
            var attr = type.GetCustomAttribute<TableAttribute>();
            if (attr == null)
                throw new InvalidOperationException(type.FullName + " has no [Table] attribute");
            return attr.Name;
        }

        public static List<T> Select<T>(IDbConnection conn, IDbTransaction tr, string sql, object args = null) where T : new()
        {
            var props = Columns(typeof(T));
            var list = new List<T>();
            using (var cmd = Command(conn, tr, sql, args))
            using (var reader = cmd.ExecuteReader())
            {
                // Each reader column is matched once to the first property whose column name
                // equals it ignoring case, e.g. "eligible" to Eligibility.IsEligibile via
                // [Column]; unmatched columns stay null and are skipped, and properties with no
                // column keep what new T() gave them.
                var map = new PropertyInfo[reader.FieldCount];
                for (var i = 0; i < reader.FieldCount; i++)
                    map[i] = props.FirstOrDefault(p => string.Equals(ColumnName(p), reader.GetName(i), StringComparison.OrdinalIgnoreCase));

                while (reader.Read())
                {
                    var item = new T();
                    for (var i = 0; i < map.Length; i++)
                    {
                        if (map[i] != null)
                            map[i].SetValue(item, FromDb(reader.GetValue(i), map[i].PropertyType));
                    }
                    list.Add(item);
                }
            }
            return list;
        }

        public static int Execute(IDbConnection conn, IDbTransaction tr, string sql, object args = null)
        {
            using (var cmd = Command(conn, tr, sql, args))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>First column of the first row; null when there is no row or the value is NULL.</summary>
        public static object Scalar(IDbConnection conn, IDbTransaction tr, string sql, object args = null)
        {
            using (var cmd = Command(conn, tr, sql, args))
            {
                var v = cmd.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }

        /// <summary>Inserts all columns but Id, sets Id from the generated key and returns it.</summary>
        public static long Insert<T>(T item, IDbConnection conn, IDbTransaction tr)
        {
            // The runtime type, not T, picks the table and columns, so an object held as a base
            // type is written with its own class's columns.
            var type = item.GetType();
            var key = Key(type);
            var cols = Columns(type).Where(p => p != key).ToList();
            var sql = $"INSERT INTO {Table(type)} ({string.Join(",", cols.Select(Quoted))}) VALUES ({string.Join(",", cols.Select((p, i) => "@p" + i))})";

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tr;
                for (var i = 0; i < cols.Count; i++)
                    AddParameter(cmd, "@p" + i, cols[i].GetValue(item));
                // Without an Id column, as for Eligibility, nothing is read back and 0 is
                // returned.
                if (key == null)
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                    return 0;
                }
                // The SELECT runs in the same command on the same connection, so LAST_INSERT_ID
                // gives the key this INSERT generated; FromDb then fits the long to the property,
                // e.g. 42L to an int Id.
                cmd.CommandText = sql + "; SELECT LAST_INSERT_ID()";
                var id = Convert.ToInt64(cmd.ExecuteScalar());
                key.SetValue(item, FromDb(id, key.PropertyType));
                return id;
            }
        }

        internal static PropertyInfo[] Columns(Type type)
        {
            // Both accessors must be public and indexers are excluded; collections and nested
            // objects fail IsColumnType and are skipped without error.
            return columns_.GetOrAdd(type, t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetGetMethod() != null && p.GetSetMethod() != null
                    && p.GetIndexParameters().Length == 0 && IsColumnType(p.PropertyType)
                    && p.GetCustomAttribute<IgnoreAttribute>() == null)
                .ToArray());
        }

        internal static PropertyInfo Key(Type type)
        {
            // Matched on the property name, case-sensitively, not on its [Column] name; an Id
            // property of a non-column type is no key.
            return Columns(type).FirstOrDefault(p => p.Name == "Id");
        }

        internal static string ColumnName(PropertyInfo p)
        {
            return p.GetCustomAttribute<ColumnAttribute>()?.Name ?? p.Name;
        }

        internal static string Quoted(PropertyInfo p)
        {
            return "`" + ColumnName(p) + "`";
        }

        private static bool IsColumnType(Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(DTime);
        }

        /// <summary>The value as the provider takes it: DTime as its DateTime, enums as numbers, null as DBNull.</summary>
        internal static object ToDb(object v)
        {
            if (v == null)
                return DBNull.Value;
            if (v is DTime d)
                return d.Date;
            // An enum goes as its underlying number, e.g. ClaimType.A8, which equals ADJUSTMENT,
            // goes as 1.
            if (v is Enum)
                return Convert.ChangeType(v, Enum.GetUnderlyingType(v.GetType()));
            if (v is char c)
                return c.ToString();
            return v;
        }

        internal static object FromDb(object v, Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (v == null || v is DBNull)
                return type.IsValueType && t == type ? Activator.CreateInstance(type) : null;
            if (t.IsInstanceOfType(v))
                return v;
            if (t == typeof(DTime))
                return new DTime(Convert.ToDateTime(v, CultureInfo.InvariantCulture));
            if (t.IsEnum)
                return v is string s ? Enum.Parse(t, s, true) : Enum.ToObject(t, Convert.ToInt64(v));
            if (t == typeof(char))
                return v is string str ? (str.Length > 0 ? str[0] : '\0') : Convert.ToChar(v);
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        internal static void AddParameter(IDbCommand cmd, string name, object value)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            p.Value = ToDb(value);
            cmd.Parameters.Add(p);
        }

        /// <summary>
        /// A command with the properties of args as @parameters. A list value (not a string) turns
        /// "@ids" into "(@ids0,@ids1,...)" for IN; an empty list into "(NULL)", which matches nothing.
        /// </summary>
        private static IDbCommand Command(IDbConnection conn, IDbTransaction tr, string sql, object args)
        {
            var cmd = conn.CreateCommand();
            cmd.Transaction = tr;
            if (args != null)
            {
                foreach (var p in args.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    var value = p.GetValue(args);
                    // Strings and byte arrays are enumerable but bind as one value; any other
                    // sequence is spread into one parameter per element, e.g. args new { ids =
                    // new[] { 3, 5 } } turns "Id IN @ids" into "Id IN (@ids0,@ids1)".
                    if (value is IEnumerable list && !(value is string) && !(value is byte[]))
                    {
                        var names = new List<string>();
                        foreach (var v in list)
                        {
                            names.Add("@" + p.Name + names.Count);
                            AddParameter(cmd, names[names.Count - 1], v);
                        }
                        var text = names.Count == 0 ? "(NULL)" : "(" + string.Join(",", names) + ")";
                        // The \b keeps the replacement out of a longer name such as @idsX or the
                        // generated @ids0; the match ignores case.
                        sql = Regex.Replace(sql, "@" + p.Name + @"\b", text, RegexOptions.IgnoreCase);
                    }
                    else
                        AddParameter(cmd, "@" + p.Name, value);
                }
            }
            cmd.CommandText = sql;
            return cmd;
        }
    }
}
