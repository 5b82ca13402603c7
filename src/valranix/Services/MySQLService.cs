using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text;
using log4net;
using MySql.Data.MySqlClient;
using valranix.Entities;
using ValraNix.API.Services;

namespace valranix.Services
{
    /// <summary>
    /// A MySQL (or MariaDB) database through MySql.Data: the departments of a MYSQL directory source
    /// (DepartmentModel) and plain queries on one connection (StressSimulationTasks: OpenConnection, executeQuery,
    /// CloseConnection). See DBService for how a SQL directory source is described.
    ///
    /// The connection string is an ADO.NET one ("server=127.0.0.1;port=3307;database=directory") or a URL
    /// "[mysql://]host[:port]/database" (also "mariadb://" and "jdbc:mysql://"; the query part is ignored).
    /// A non-empty user and a non-null password given to the constructor replace those of the connection string.
    /// </summary>
    public class MySQLService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _connectionString;
        private readonly string _server;
        private MySqlConnection _connection;

        public MySQLService(string connectionString, string user, string password)
        {
            MySqlConnectionStringBuilder builder = Build(connectionString, user, password);
            _connectionString = builder.ConnectionString;
            _server = builder.Server + ":" + builder.Port + "/" + builder.Database;
        }

        /// <summary>Opens this service's connection (does nothing when it is open already).</summary>
        public void OpenConnection()
        {
            if (_connection != null && _connection.State == ConnectionState.Open)
            {
                return;
            }
            // A connection that exists but is not open (closed or broken) is disposed before a new
            // one replaces it.
            CloseConnection();
            log.Debug("MySQLService->OpenConnection>> " + _server);
            var connection = new MySqlConnection(_connectionString);
            // _connection is set only after Open succeeds. A failed open disposes the new
            // connection and leaves _connection null.
            try
            {
                connection.Open();
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            _connection = connection;
        }

        /// <summary>Runs a query on this service's connection (opened first if it is not open) and gives its rows.</summary>
        public DataTable executeQuery(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                throw new ArgumentException("The query is empty");
            }
            // The connection stays open after the query, for the next one; callers end with
            // CloseConnection.
            OpenConnection();
            log.Debug("MySQLService->executeQuery>> " + sql);
            try
            {
                // The reader is disposed before returning, so the kept connection is free for the
                // next command.
                using (var command = new MySqlCommand(sql, _connection))
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    var table = new DataTable();
                    table.Load(reader);
                    log.Debug("MySQLService->executeQuery>> " + table.Rows.Count + " rows");
                    return table;
                }
            }
            catch (MySqlException e)
            {
                // Only MySQL errors are logged here; every error is rethrown unchanged.
                log.Error("MySQLService->executeQuery>> " + _server + ": " + e.Message);
                throw;
            }
        }

        /// <summary>Closes this service's connection, if one is open.</summary>
        public void CloseConnection()
        {
            if (_connection == null)
            {
                return;
            }
            // Disposed and cleared even when Close throws, so the next OpenConnection starts
            // afresh.
            try
            {
                _connection.Close();
            }
            finally
            {
                _connection.Dispose();
                _connection = null;
            }
        }

        /// <summary>
        /// The distinct, non-empty values of the department column over the rows of searchFilter (a table name or a
        /// SELECT query), sorted; with a query, only those that contain it (case as the column's collation says).
        /// </summary>
        public List<Department> getListEntityDepartments(string searchFilter, string departmentColumn, string query)
        {
            using (var command = new MySqlCommand())
            {
                // The column name is quoted, never bound. TRIM makes " Sales" and "Sales" one row
                // under DISTINCT.
                string column = "TRIM(src." + QuoteIdentifier(DBService.DepartmentColumn(departmentColumn)) + ")";
                var sql = new StringBuilder("SELECT DISTINCT " + column + " AS department FROM "
                    + DBService.RowSource(searchFilter, QuoteIdentifier) + " WHERE " + column + " <> ''");
                if (!string.IsNullOrWhiteSpace(query))
                {
                    // The search text is bound as a parameter. The ESCAPE character must be the
                    // one ContainsPattern escapes wildcards with.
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
            // Names are trimmed, blank ones dropped and repeats removed case-sensitively: [" A",
            // "A", " "] gives ["A"].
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
            // No query is run without names, since MySQL rejects an empty IN ().
            if (names.Count == 0)
            {
                return new List<Department>();
            }

            using (var command = new MySqlCommand())
            {
                string column = "TRIM(src." + QuoteIdentifier(DBService.DepartmentColumn(departmentColumn)) + ")";
                var parameters = new StringBuilder();
                // One parameter per name: three names give IN (@d0, @d1, @d2).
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
            // A connection of its own, so a check never touches the one OpenConnection keeps.
            using (var connection = new MySqlConnection(_connectionString))
            {
                connection.Open();
                using (var command = new MySqlCommand("SELECT 1", connection))
                {
                    command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Runs a built department query on a connection opened and closed within this call. The
        /// command itself is disposed by the caller.
        /// </summary>
        private List<Department> ReadDepartments(MySqlCommand command)
        {
            var departments = new List<Department>();
            log.Debug("MySQLService->getListEntityDepartments>> " + _server + ": " + command.CommandText);
            using (var connection = new MySqlConnection(_connectionString))
            {
                connection.Open();
                command.Connection = connection;
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DBService.AddDepartment(departments, reader.GetValue(0));
                    }
                }
            }
            log.Debug("MySQLService->getListEntityDepartments>> " + departments.Count + " departments");
            return departments;
        }

        /// <summary>
        /// Backquotes a name and doubles inner backquotes: a`b becomes `a``b`.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "`" + name.Replace("`", "``") + "`";
        }

        private static MySqlConnectionStringBuilder Build(string connectionString, string user, string password)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("The MySQL connection string is empty");
            }
            string text = connectionString.Trim();
            MySqlConnectionStringBuilder builder;
            // Text with '=' and no "://" is an ADO.NET string. Anything else, even a bare
            // "host/db", is read as a URL.
            if (!text.Contains("://") && text.Contains("="))
            {
                builder = new MySqlConnectionStringBuilder(text);
            }
            else
            {
                builder = FromUrl(text);
            }
            // A blank user keeps the string's own. An empty (not null) password still replaces the
            // string's.
            if (!string.IsNullOrWhiteSpace(user))
            {
                builder.UserID = user;
            }
            if (password != null)
            {
                builder.Password = password;
            }
            // Checked after both forms, since a URL such as "/directory" leaves the server empty.
            if (string.IsNullOrWhiteSpace(builder.Server))
            {
                throw new ArgumentException("The MySQL connection string '" + connectionString + "' names no server");
            }
            return builder;
        }

        private static MySqlConnectionStringBuilder FromUrl(string url)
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
                if (name != "mysql" && name != "mariadb")
                {
                    throw new ArgumentException("The MySQL connection string '" + url + "' is not a mysql:// URL");
                }
                text = text.Substring(scheme + 3);
            }
            // Everything from '?' on is dropped, so URL options never reach the builder.
            int queryStart = text.IndexOf('?');
            if (queryStart >= 0)
            {
                text = text.Substring(0, queryStart);
            }
            int slash = text.IndexOf('/');
            string hostPort = slash >= 0 ? text.Substring(0, slash) : text;
            // Slashes around the database are trimmed: "host/directory/" gives "directory". No
            // slash means no database is set.
            string database = slash >= 0 ? text.Substring(slash + 1).Trim('/') : "";

            string host = hostPort;
            string port = null;
            // Bracketed IPv6 host: "[::1]:3307" gives ::1 and 3307. A port is read only when ':'
            // follows ']' directly.
            if (hostPort.StartsWith("["))
            {
                int close = hostPort.IndexOf(']');
                if (close < 0)
                {
                    throw new ArgumentException("The MySQL connection string '" + url + "' has a bad host");
                }
                host = hostPort.Substring(1, close - 1);
                if (close + 1 < hostPort.Length && hostPort[close + 1] == ':')
                {
                    port = hostPort.Substring(close + 2);
                }
            }
            else if (hostPort.IndexOf(':') >= 0)
            {
                // Splits at the first colon: "db.local:3307" gives db.local and 3307.
                host = hostPort.Substring(0, hostPort.IndexOf(':'));
                port = hostPort.Substring(hostPort.IndexOf(':') + 1);
            }

            var builder = new MySqlConnectionStringBuilder();
            builder.Server = host;
            // No port keeps the builder's default, 3306.
            if (!string.IsNullOrEmpty(port))
            {
                uint number;
                // Only 1 to 65535 passes; "0", "3307x" or "70000" throw.
                if (!uint.TryParse(port, out number) || number == 0 || number > 65535)
                {
                    throw new ArgumentException("The MySQL connection string '" + url + "' has a bad port '" + port + "'");
                }
                builder.Port = number;
            }
            if (database.Length > 0)
            {
                // Percent escapes are decoded: "my%20db" names the database "my db".
                builder.Database = Uri.UnescapeDataString(database);
            }
            return builder;
        }
    }
}
