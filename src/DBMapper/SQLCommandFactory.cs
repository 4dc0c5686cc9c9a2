/*
 * Builds UPDATE commands for chosen columns of rows whose class has [Table] and an Id column:
 * Update turns each column lambda into its PropertyInfo, and UpdateCommand keeps the rows and
 * properties until CreateCommand reads their current values and emits one UPDATE per row, all in
 * one command text. Current is one shared instance with no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace DBMapper
{
    public class SQLCommandFactory
    {
        public static SQLCommandFactory Current { get; } = new SQLCommandFactory();

        /// <summary>An UPDATE of the named columns of one row, found by Id.</summary>
        public UpdateCommand<T> Update<T>(T item, params Expression<Func<T, object>>[] columns)
        {
            return Update<T>(new[] { item }, columns);
        }

        /// <summary>One UPDATE per row of the named columns, all in one command.</summary>
        public UpdateCommand<T> Update<T>(IEnumerable<T> items, params Expression<Func<T, object>>[] columns)
        {
            return new UpdateCommand<T>(items.ToList(), columns.Select(Property).ToList());
        }

        private static PropertyInfo Property<T>(Expression<Func<T, object>> column)
        {
            // A lambda on a value-type property, such as x => x.Paid, is wrapped in a conversion
            // to object, which is unwrapped here; a lambda that is not a plain property access
            // throws.
            var body = column.Body is UnaryExpression u ? u.Operand : column.Body;
            return (PropertyInfo)((MemberExpression)body).Member;
        }
    }

    public class UpdateCommand<T>
    {
        private readonly List<T> items_;
        private readonly List<PropertyInfo> columns_;

        public UpdateCommand(List<T> items, List<PropertyInfo> columns)
        {
            items_ = items;
            columns_ = columns;
        }

        /// <summary>The values are read from the objects here, when the command is made.</summary>
        public IDbCommand CreateCommand(IDbConnection conn, IDbTransaction tr)
        {
            var cmd = conn.CreateCommand();
            cmd.Transaction = tr;
            var key = Mapper.Key(typeof(T));
            var table = Mapper.Table(typeof(T));
            var text = new List<string>();
            for (var r = 0; r < items_.Count; r++)
            {
                var sets = new List<string>();
                for (var c = 0; c < columns_.Count; c++)
                {
                    // Names carry row and column so no two rows clash: row 1, column 0 gives
                    // `Status`=@p1_0 with WHERE `Id`=@id1.
                    sets.Add($"{Mapper.Quoted(columns_[c])}=@p{r}_{c}");
                    Mapper.AddParameter(cmd, $"@p{r}_{c}", columns_[c].GetValue(items_[r]));
                }
                Mapper.AddParameter(cmd, $"@id{r}", key.GetValue(items_[r]));
                text.Add($"UPDATE {table} SET {string.Join(",", sets)} WHERE {Mapper.Quoted(key)}=@id{r};");
            }
            // With no rows the command does nothing.
            cmd.CommandText = text.Count == 0 ? "DO 0" : string.Join("\n", text);
            return cmd;
        }
    }
}
