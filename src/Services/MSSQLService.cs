using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using log4net;
using Microsoft.Data.SqlClient;
using valranix.Entities;

namespace ValraNix.API.Services
{
    /// <summary>
    /// A SQL Server database through Microsoft.Data.SqlClient: the departments of an MSSQL directory source
    /// (DepartmentModel) and the check of DBService.IsValidConnection. See DBService for how a SQL directory
    /// source is described.
    ///
    /// The connection string is an ADO.NET one ("Server=host,1433;Database=directory;TrustServerCertificate=True")
    /// or a URL "[sqlserver://]host[\instance][:port]/database" (also "mssql://" and "jdbc:sqlserver://host:port;
    /// databaseName=db"). A URL keeps the client's defaults (encrypted, certificate checked); a server with a
    /// self-signed certificate needs the ADO.NET form with TrustServerCertificate=True.
    /// A non-empty user and a non-null password given to the constructor replace those of the connection string
    /// (SQL Server authentication).
    /// </summary>
    public class MSSQLService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _connectionString;
        private readonly string _server;

        public MSSQLService(string connectionString, string user, string password)
        {
            SqlConnectionStringBuilder builder = Build(connectionString, user, password);
            _connectionString = builder.ConnectionString;
            _server = builder.DataSource + "/" + builder.InitialCatalog;
        }

        /// <summary>
        /// The distinct, non-empty values of the department column over the rows of searchFilter (a table name or a
        /// SELECT query), sorted; with a query, only those that contain it (case as the column's collation says).
        /// </summary>
        public List<Department> getListEntityDepartments(string searchFilter, string departmentColumn, string query)
        {
            using (var command = new SqlCommand())
            {
                string column = "LTRIM(RTRIM(src." + QuoteIdentifier(DBService.DepartmentColumn(departmentColumn)) + "))";
                var sql = new StringBuilder("SELECT DISTINCT " + column + " AS department FROM "
                    + DBService.RowSource(searchFilter, QuoteIdentifier) + " WHERE " + column + " <> ''");
                if (!string.IsNullOrWhiteSpace(query))
                {
                    sql.Append(" AND " + column + " LIKE @query ESCAPE '" + DBService.LikeEscape + "'");
                    command.Parameters.AddWithValue("@query", DBService.ContainsPattern(query.Trim()));
                }
                sql.Append(" ORDER BY 1");
                command.CommandText = sql.ToString();
                return ReadDepartments(command);
            }
        }

        /// <summary>
        /// Of the given department names, those that are values of the department column over the rows of
        /// searchFilter (trimmed, compared as the column's collation says), sorted.
        /// </summary>
        public List<Department> getListEntityDepartments(string searchFilter, string departmentColumn, List<string> selectedDepartments)
        {
            var names = new List<string>();
            if (selectedDepartments != null)
            {
                foreach (string name in selectedDepartments)
                {
                    if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name.Trim()))
                    {
                        names.Add(name.Trim());
                    }
                }
            }
            if (names.Count == 0)
            {
                return new List<Department>();
            }

            using (var command = new SqlCommand())
            {
                string column = "LTRIM(RTRIM(src." + QuoteIdentifier(DBService.DepartmentColumn(departmentColumn)) + "))";
                var parameters = new StringBuilder();
                for (int i = 0; i < names.Count; i++)
                {
                    parameters.Append(i == 0 ? "" : ", ").Append("@d" + i);
                    command.Parameters.AddWithValue("@d" + i, names[i]);
                }
                command.CommandText = "SELECT DISTINCT " + column + " AS department FROM "
                    + DBService.RowSource(searchFilter, QuoteIdentifier)
                    + " WHERE " + column + " IN (" + parameters + ") ORDER BY 1";
                return ReadDepartments(command);
            }
        }

        /// <summary>Connects, runs "SELECT 1" and disconnects (DBService.IsValidConnection); throws when that fails.</summary>
        internal void CheckConnection()
        {
            log.Debug("MSSQLService->CheckConnection>> " + _server);
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                using (var command = new SqlCommand("SELECT 1", connection))
                {
                    command.ExecuteScalar();
                }
            }
        }

        private List<Department> ReadDepartments(SqlCommand command)
        {
            var departments = new List<Department>();
            log.Debug("MSSQLService->getListEntityDepartments>> " + _server + ": " + command.CommandText);
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                command.Connection = connection;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DBService.AddDepartment(departments, reader.GetValue(0));
                    }
                }
            }
            log.Debug("MSSQLService->getListEntityDepartments>> " + departments.Count + " departments");
            return departments;
        }

        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        private static SqlConnectionStringBuilder Build(string connectionString, string user, string password)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("The SQL Server connection string is empty");
            }
            string text = connectionString.Trim();
            SqlConnectionStringBuilder builder;
            if (!text.Contains("://") && text.Contains("="))
            {
                builder = new SqlConnectionStringBuilder(text);
            }
            else
            {
                builder = FromUrl(text);
            }
            if (!string.IsNullOrWhiteSpace(user))
            {
                builder.UserID = user;
                builder.IntegratedSecurity = false;
            }
            if (password != null)
            {
                builder.Password = password;
            }
            if (string.IsNullOrWhiteSpace(builder.DataSource))
            {
                throw new ArgumentException("The SQL Server connection string '" + connectionString + "' names no server");
            }
            return builder;
        }

        private static SqlConnectionStringBuilder FromUrl(string url)
        {
            string text = url;
            if (text.StartsWith("jdbc:", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(5);
            }
            int scheme = text.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                string name = text.Substring(0, scheme).ToLowerInvariant();
                if (name != "sqlserver" && name != "mssql")
                {
                    throw new ArgumentException("The SQL Server connection string '" + url + "' is not a sqlserver:// URL");
                }
                text = text.Substring(scheme + 3);
            }

            // JDBC style properties after ';' (databaseName=…); other properties are ignored.
            string database = "";
            string[] parts = text.Split(';');
            text = parts[0];
            for (int i = 1; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                if (eq > 0 && "databaseName".Equals(parts[i].Substring(0, eq).Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    database = parts[i].Substring(eq + 1).Trim();
                }
            }
            int queryStart = text.IndexOf('?');
            if (queryStart >= 0)
            {
                text = text.Substring(0, queryStart);
            }
            int slash = text.IndexOf('/');
            string hostPort = slash >= 0 ? text.Substring(0, slash) : text;
            if (slash >= 0 && text.Substring(slash + 1).Trim('/').Length > 0)
            {
                database = Uri.UnescapeDataString(text.Substring(slash + 1).Trim('/'));
            }

            string host = hostPort;
            string port = null;
            if (hostPort.StartsWith("["))
            {
                int close = hostPort.IndexOf(']');
                if (close < 0)
                {
                    throw new ArgumentException("The SQL Server connection string '" + url + "' has a bad host");
                }
                host = hostPort.Substring(1, close - 1);
                if (close + 1 < hostPort.Length && hostPort[close + 1] == ':')
                {
                    port = hostPort.Substring(close + 2);
                }
            }
            else if (hostPort.IndexOf(':') >= 0)
            {
                host = hostPort.Substring(0, hostPort.IndexOf(':'));
                port = hostPort.Substring(hostPort.IndexOf(':') + 1);
            }
            if (!string.IsNullOrEmpty(port))
            {
                int number;
                if (!int.TryParse(port, out number) || number <= 0 || number > 65535)
                {
                    throw new ArgumentException("The SQL Server connection string '" + url + "' has a bad port '" + port + "'");
                }
                host = host + "," + number;
            }

            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = host;
            if (database.Length > 0)
            {
                builder.InitialCatalog = database;
            }
            return builder;
        }
    }
}
