// Stand-in for the PetaPoco micro-ORM (not served by the package registry): the attributes, Sql builder
// and a small Database that maps classes by those attributes over an ADO.NET connection.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace PetaPoco
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableNameAttribute : Attribute
    {
        public TableNameAttribute(string value) { Value = value; }
        public string Value { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute(string value) { Value = value; }
        public string Value { get; private set; }
        public bool autoIncrement { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExplicitColumnsAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute() { }
        public ColumnAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// A WHERE clause built from parts; @0, @1... name each part's own arguments.
    /// </summary>
    public class Sql
    {
        private readonly List<Tuple<string, object[]>> _wheres = new List<Tuple<string, object[]>>();

        public static Sql Builder { get { return new Sql(); } }

        public Sql Where(string sql, params object[] args)
        {
            _wheres.Add(Tuple.Create(sql, args));
            return this;
        }

        internal string Build(List<object> parameters)
        {
            var parts = _wheres.Select(w =>
            {
                int offset = parameters.Count;
                parameters.AddRange(w.Item2);
                return "(" + Regex.Replace(w.Item1, @"@(\d+)", m => "@p" + (offset + int.Parse(m.Groups[1].Value))) + ")";
            }).ToList();
            return parts.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", parts);
        }
    }

    public class Database : IDisposable
    {
        private class Mapping
        {
            public string Table;
            public string PrimaryKey;
            public bool AutoIncrement;
            public Dictionary<string, PropertyInfo> Columns;
        }

        private static readonly Dictionary<Type, Mapping> _mappings = new Dictionary<Type, Mapping>();
        private readonly IDbConnection _connection;

        public Database(IDbConnection connection)
        {
            _connection = connection;
            if (_connection.State != ConnectionState.Open)
                _connection.Open();
        }

        private static Mapping Map(Type type)
        {
            lock (_mappings)
            {
                Mapping map;
                if (!_mappings.TryGetValue(type, out map))
                {
                    var table = (TableNameAttribute)Attribute.GetCustomAttribute(type, typeof(TableNameAttribute), true);
                    var key = (PrimaryKeyAttribute)Attribute.GetCustomAttribute(type, typeof(PrimaryKeyAttribute), true);
                    map = new Mapping
                    {
                        Table = table == null ? type.Name : table.Value,
                        PrimaryKey = key == null ? "Id" : key.Value,
                        AutoIncrement = key != null && key.autoIncrement,
                        Columns = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase)
                    };
                    // Only properties marked [Column] are mapped, and [ExplicitColumns] is
                    // ignored; PetaPoco itself maps every public property unless the class carries
                    // [ExplicitColumns].
                    foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        var column = (ColumnAttribute)Attribute.GetCustomAttribute(prop, typeof(ColumnAttribute), true);
                        if (column != null)
                            map.Columns[column.Name ?? prop.Name] = prop;
                    }
                    _mappings[type] = map;
                }
                return map;
            }
        }

        private IDbCommand Command(string sql, IList<object> args)
        {
            var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Count; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "@p" + i;
                p.Value = ToDb(args[i]);
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        private static object ToDb(object value)
        {
            if (value == null) return DBNull.Value;
            // A DateTime is stored as UTC ticks and read back with kind Utc; PetaPoco passes a
            // DateTime to the provider as it is.
            if (value is DateTime) return ((DateTime)value).ToUniversalTime().Ticks;
            if (value is bool) return (bool)value ? 1L : 0L;
            if (value is Enum) return Convert.ToInt64(value);
            if (value is Guid) return value.ToString();
            return value;
        }

        private static object FromDb(object value, Type type)
        {
            if (value == null || value is DBNull)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(value));
            if (type == typeof(bool)) return Convert.ToInt64(value) != 0;
            if (type == typeof(DateTime)) return new DateTime(Convert.ToInt64(value), DateTimeKind.Utc);
            if (type == typeof(Guid)) return new Guid(value.ToString());
            if (type == typeof(byte[])) return value;
            return Convert.ChangeType(value, type);
        }

        public int Execute(string sql, params object[] args)
        {
            using (var cmd = Command(sql, args))
                return cmd.ExecuteNonQuery();
        }

        public List<T> Fetch<T>(Sql sql) where T : new()
        {
            var map = Map(typeof(T));
            var args = new List<object>();
            var result = new List<T>();
            using (var cmd = Command("SELECT * FROM " + map.Table + sql.Build(args), args))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var poco = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        PropertyInfo prop;
                        if (map.Columns.TryGetValue(reader.GetName(i), out prop))
                            prop.SetValue(poco, FromDb(reader.GetValue(i), prop.PropertyType));
                    }
                    result.Add(poco);
                }
            }
            return result;
        }

        public T SingleOrDefault<T>(Sql sql) where T : new()
        {
            return Fetch<T>(sql).SingleOrDefault();
        }

        /// <summary>
        /// Returns nothing, unlike PetaPoco, whose Insert returns the new primary key as an object.
        /// </summary>
        public void Insert(object poco)
        {
            Insert(poco, "INSERT");
        }

        public void InsertOrReplace(object poco)
        {
            Insert(poco, "INSERT OR REPLACE");
        }

        private void Insert(object poco, string verb)
        {
            var map = Map(poco.GetType());
            var columns = map.Columns.Where(c => !(map.AutoIncrement && c.Key == map.PrimaryKey && c.Value.GetValue(poco) == null)).ToList();
            var sql = string.Format("{0} INTO {1} ({2}) VALUES ({3})", verb, map.Table,
                string.Join(", ", columns.Select(c => c.Key)),
                string.Join(", ", columns.Select((c, i) => "@p" + i)));
            Execute(sql, columns.Select(c => c.Value.GetValue(poco)).ToArray());
            if (map.AutoIncrement)
            {
                using (var cmd = Command("SELECT last_insert_rowid()", new object[0]))
                    map.Columns[map.PrimaryKey].SetValue(poco, FromDb(cmd.ExecuteScalar(), map.Columns[map.PrimaryKey].PropertyType));
            }
        }

        public int Update(object poco)
        {
            var map = Map(poco.GetType());
            var columns = map.Columns.Where(c => c.Key != map.PrimaryKey).ToList();
            var set = new StringBuilder();
            var args = new List<object>();
            foreach (var c in columns)
            {
                set.Append(args.Count == 0 ? "" : ", ").Append(c.Key).Append(" = @p").Append(args.Count);
                args.Add(c.Value.GetValue(poco));
            }
            args.Add(map.Columns[map.PrimaryKey].GetValue(poco));
            return Execute(string.Format("UPDATE {0} SET {1} WHERE {2} = @p{3}", map.Table, set, map.PrimaryKey, args.Count - 1), args.ToArray());
        }

        public int Delete(object poco)
        {
            var map = Map(poco.GetType());
            return Execute(string.Format("DELETE FROM {0} WHERE {1} = @p0", map.Table, map.PrimaryKey), map.Columns[map.PrimaryKey].GetValue(poco));
        }

        public int Delete<T>(Sql sql)
        {
            var args = new List<object>();
            return Execute("DELETE FROM " + Map(typeof(T)).Table + sql.Build(args), args.ToArray());
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
