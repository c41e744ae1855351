// Stand-in for the FL framework's FL.Bussiness.BaseBussnies: hands the SQL to SQLite.
// Table = the entity's class name, column = a property of the same name, key column id.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace FL.Bussiness
{
    public class BaseBussnies
    {
        public static string ConnectionString = "Data Source=workflow.db";

        public object entity;

        public DataTable GetDataBySqlComm(string sql)
        {
            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                var dt = new DataTable();
                using (var reader = command.ExecuteReader())
                    dt.Load(reader);
                return dt;
            }
        }

        static string Value(object value)
        {
            if (value == null) return "NULL";
            if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") + "'";
            return "'" + value.ToString().Replace("'", "''") + "'";
        }

        public string GetSqlCommand(object e)
        {
            var properties = e.GetType().GetProperties();
            return "insert into " + e.GetType().Name + " (" + string.Join(",", properties.Select(p => p.Name))
                + ") values (" + string.Join(",", properties.Select(p => Value(p.GetValue(e)))) + ")";
        }

        public void Insert(object e)
        {
            GetDataBySqlComm(GetSqlCommand(e));
        }

        public void Update()
        {
            var type = entity.GetType();
            GetDataBySqlComm("update " + type.Name + " set " + string.Join(",", type.GetProperties().Select(p => p.Name + "=" + Value(p.GetValue(entity))))
                + " where id=" + Value(type.GetProperty("id").GetValue(entity)));
        }

        public IList<T> GetEntitys<T>(string where) where T : new()
        {
            var list = new List<T>();
            foreach (DataRow row in GetDataBySqlComm("select * from " + typeof(T).Name + " where " + where).Rows)
            {
                var e = new T();
                foreach (var p in typeof(T).GetProperties())
                {
                    if (!row.Table.Columns.Contains(p.Name) || row[p.Name] is DBNull) continue;
                    var value = row[p.Name];
                    p.SetValue(e, p.PropertyType == typeof(Guid) ? Guid.Parse(value.ToString()) : Convert.ChangeType(value, p.PropertyType, CultureInfo.InvariantCulture));
                }
                list.Add(e);
            }
            return list;
        }

        public T GetEntityByCondition<T>(string where) where T : new()
        {
            return GetEntitys<T>(where).FirstOrDefault();
        }

        public T GetEntityById<T>(Guid id) where T : new()
        {
            return GetEntityByCondition<T>("id='" + id + "'");
        }
    }
}
