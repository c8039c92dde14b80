// Stand-in for GSF.Data.Model (Grid Solutions Framework), which can't be had here. TableOperations
// maps a class to a table: the table is the class name unless [TableName] says otherwise, the
// fields are the public properties, and [PrimaryKey] marks the key.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace GSF.Data.Model
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableNameAttribute : Attribute
    {
        public TableNameAttribute(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute(bool isIdentity = false)
        {
            IsIdentity = isIdentity;
        }

        public bool IsIdentity { get; }
    }

    public class RecordRestriction
    {
        public RecordRestriction(string filterExpression, params object[] parameters)
        {
            FilterExpression = filterExpression;
            Parameters = parameters;
        }

        public string FilterExpression { get; }

        public object[] Parameters { get; }
    }

    public class TableOperations<T> where T : class, new()
    {
        #region [ Members ]

        private readonly AdoDataConnection m_connection;
        private readonly string m_tableName;
        private readonly PropertyInfo[] m_properties;
        private readonly PropertyInfo m_primaryKey;

        #endregion

        #region [ Constructors ]

        public TableOperations(AdoDataConnection connection)
        {
            m_connection = connection;
            m_tableName = typeof(T).GetCustomAttribute<TableNameAttribute>()?.TableName ?? typeof(T).Name;
            m_properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(property => property.CanRead && property.CanWrite).ToArray();
            // Only the first property marked [PrimaryKey] becomes the key, so UpdateRecord and
            // DeleteRecord use one key value. GSF's TableOperations supports keys made of several
            // properties.
            m_primaryKey = m_properties.FirstOrDefault(property => property.IsDefined(typeof(PrimaryKeyAttribute)));
        }

        #endregion

        #region [ Methods ]

        public T QueryRecordWhere(string filterExpression, params object[] parameters)
        {
            return QueryRecords(null, new RecordRestriction(filterExpression, parameters), 1).FirstOrDefault();
        }

        public IEnumerable<T> QueryRecordsWhere(string filterExpression, params object[] parameters)
        {
            return QueryRecords(null, new RecordRestriction(filterExpression, parameters));
        }

        public IEnumerable<T> QueryRecords(string orderByExpression, RecordRestriction restriction = null, int limit = -1)
        {
            string sql = string.Format("SELECT {0}* FROM [{1}]", limit > 0 ? $"TOP {limit} " : "", m_tableName);

            if (restriction != null)
                sql += " WHERE " + restriction.FilterExpression;

            if (!string.IsNullOrEmpty(orderByExpression))
                sql += " ORDER BY " + orderByExpression;

            using (DataTable table = m_connection.RetrieveData(sql, restriction?.Parameters ?? new object[0]))
                return table.Rows.Cast<DataRow>().Select(LoadRecord).ToList();
        }

        public int AddNewRecord(T record)
        {
            PropertyInfo[] fields = m_properties.Where(property => property != m_primaryKey || !m_primaryKey.GetCustomAttribute<PrimaryKeyAttribute>().IsIdentity).ToArray();
            string names = string.Join(", ", fields.Select(property => $"[{property.Name}]"));
            string values = string.Join(", ", fields.Select((property, index) => $"{{{index}}}"));
            return m_connection.ExecuteNonQuery($"INSERT INTO [{m_tableName}] ({names}) VALUES ({values})", fields.Select(property => property.GetValue(record)).ToArray());
        }

        public int UpdateRecord(T record)
        {
            return UpdateRecordWhere(record, $"[{m_primaryKey.Name}] = {{0}}", m_primaryKey.GetValue(record));
        }

        public int UpdateRecordWhere(T record, string filterExpression, params object[] parameters)
        {
            PropertyInfo[] fields = m_properties.Where(property => property != m_primaryKey).ToArray();
            string assignments = string.Join(", ", fields.Select((property, index) => $"[{property.Name}] = {{{index + parameters.Length}}}"));
            object[] values = parameters.Concat(fields.Select(property => property.GetValue(record))).ToArray();
            return m_connection.ExecuteNonQuery($"UPDATE [{m_tableName}] SET {assignments} WHERE {filterExpression}", values);
        }

        public int DeleteRecord(T record)
        {
            return DeleteRecord(m_primaryKey.GetValue(record));
        }

        public int DeleteRecord(object primaryKey)
        {
            return m_connection.ExecuteNonQuery($"DELETE FROM [{m_tableName}] WHERE [{m_primaryKey.Name}] = {{0}}", primaryKey);
        }

        // Copies the row's columns into the properties of the same name.
        private T LoadRecord(DataRow row)
        {
            T record = new T();

            foreach (PropertyInfo property in m_properties.Where(property => row.Table.Columns.Contains(property.Name)))
            {
                object value = row[property.Name];
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

                if (value is DBNull)
                    value = null;
                else if (type == typeof(DateTime) && value is string)
                    value = DateTime.Parse((string)value, CultureInfo.InvariantCulture);
                else
                    value = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

                property.SetValue(record, value);
            }

            return record;
        }

        #endregion
    }
}
