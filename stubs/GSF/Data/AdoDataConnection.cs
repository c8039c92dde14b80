// Stand-in for GSF.Data.AdoDataConnection (Grid Solutions Framework), which can't be had here.
// It opens the connection string of a settings category from the config file through
// DbProviderFactories. On the SQLite provider, which stands in for SQL Server, it rewrites the
// T-SQL forms that the program sends: SELECT TOP n, @@IDENTITY and EXEC of a stored procedure.
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GSF.Data
{
    public class AdoDataConnection : IDisposable
    {
        #region [ Members ]

        private const string SQLiteProvider = "Mono.Data.Sqlite";

        private readonly DbConnection m_connection;
        private readonly bool m_isSQLite;

        #endregion

        #region [ Constructors ]

        /// <summary>
        /// Opens the connection string named by the settings category.
        /// </summary>
        public AdoDataConnection(string settingsCategory)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[settingsCategory];
            m_connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
            m_connection.ConnectionString = settings.ConnectionString;
            m_connection.Open();
            m_isSQLite = settings.ProviderName == SQLiteProvider;
        }

        #endregion

        #region [ Methods ]

        public T ExecuteScalar<T>(string sql, params object[] args)
        {
            using (DbCommand command = CreateCommand(sql, args))
            {
                object value = command.ExecuteScalar();
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
        }

        public int ExecuteNonQuery(string sql, params object[] args)
        {
            using (DbCommand command = CreateCommand(sql, args))
                return command.ExecuteNonQuery();
        }

        public DataTable RetrieveData(string sql, params object[] args)
        {
            using (DbCommand command = CreateCommand(sql, args))
            using (DbDataReader reader = command.ExecuteReader())
            {
                DataTable table = new DataTable();
                table.Load(reader);
                return table;
            }
        }

        public void Dispose()
        {
            m_connection.Dispose();
        }

        // Binds {0}, {1}... as parameters, after the T-SQL rewrites on SQLite.
        private DbCommand CreateCommand(string sql, object[] args)
        {
            if (m_isSQLite)
                sql = ToSQLite(sql);

            DbCommand command = m_connection.CreateCommand();
            command.CommandText = Regex.Replace(sql, @"\{(\d+)\}", match => "@p" + match.Groups[1].Value);

            for (int i = 0; i < args.Length; i++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = args[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }

            return command;
        }

        private string ToSQLite(string sql)
        {
            Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;

            sql = sql.Replace("@@IDENTITY", "last_insert_rowid()");

            // A stored procedure runs the SELECT kept under its name, its arguments bound in order.
            Match exec = Regex.Match(sql, @"^\s*EXEC\s+(?:dbo\.)?\[?(\w+)\]?", RegexOptions.IgnoreCase);
            if (exec.Success)
            {
                using (DbCommand command = CreateCommand("SELECT Body FROM StoredProcedure WHERE Name = {0}", new object[] { exec.Groups[1].Value }))
                    sql = (string)command.ExecuteScalar();
            }

            return sql;
        }

        #endregion
    }
}
