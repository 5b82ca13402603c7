using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using valranix.Services;

namespace ValraNix.API.Services
{
    /// <summary>
    /// Checks the database of a MySQL or SQL Server directory source (DirectorySourceController, POST and PUT of a
    /// source of type MYSQL or MSSQL), and holds what MySQLService and MSSQLService share to read the departments
    /// of such a source.
    ///
    /// A SQL directory source is described by:
    /// - ConnectionString: an ADO.NET connection string ("server=…;port=…;database=…" for MySQL,
    ///   "Server=…;Database=…" for SQL Server) or a URL "[scheme://]host[:port]/database" (see each service);
    /// - Username / Password: the database account (they replace any user or password in the connection string);
    /// - SearchFilter: where the directory rows are: a table or view name ("people", "hr.people") or a SELECT query;
    /// - FieldMapping: items separated by ";;"; the item holding "Department" names the department column
    ///   (DepartmentModel takes the item without the word "Department", e.g. "Department=dept" gives "dept").
    /// </summary>
    public class DBService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string TYPE_MYSQL = "MYSQL";
        private const string TYPE_MSSQL = "MSSQL";

        /// <summary>Character that escapes %, _ and itself in the LIKE patterns of the department search.</summary>
        internal const char LikeEscape = '!';

        /// <summary>Column read when the FieldMapping names no department column.</summary>
        internal const string DefaultDepartmentColumn = "Department";

        private static readonly Regex TableName = new Regex(@"^[A-Za-z_][A-Za-z0-9_$]*(\.[A-Za-z_][A-Za-z0-9_$]*){0,2}$");
        private static readonly Regex SelectQuery = new Regex(@"^\s*(select|with)\s", RegexOptions.IgnoreCase);

        /// <summary>
        /// Connects to the database of a directory source of the given type ("MYSQL" or "MSSQL", DirectorySourceType
        /// names) with the given account and runs a trivial query. Returns when the database answers; otherwise throws
        /// an exception whose message says what failed (the controller sends it back as the 400 text).
        /// </summary>
        public static void IsValidConnection(string directorySourceType, string connectionString, string username, string password)
        {
            string type = directorySourceType == null ? "" : directorySourceType.Trim().ToUpperInvariant();
            log.Debug("DBService->IsValidConnection>> type " + type);

            try
            {
                if (TYPE_MYSQL.Equals(type))
                {
                    new MySQLService(connectionString, username, password).CheckConnection();
                }
                else if (TYPE_MSSQL.Equals(type))
                {
                    new MSSQLService(connectionString, username, password).CheckConnection();
                }
                else
                {
                    throw new ArgumentException("Data Source type '" + directorySourceType + "' is not a database type (MYSQL, MSSQL)");
                }
            }
            catch (ArgumentException e)
            {
                log.Error("DBService->IsValidConnection>> " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                log.Error("DBService->IsValidConnection>> cannot connect to the " + type + " database: " + e.Message);
                throw new Exception("Cannot connect to the " + (TYPE_MYSQL.Equals(type) ? "MySQL" : "SQL Server")
                    + " database: " + e.Message, e);
            }
            log.Debug("DBService->IsValidConnection>> " + type + " database answered");
        }

        /// <summary>
        /// The department column named by DepartmentModel (a FieldMapping item without the word "Department"),
        /// without the separators that may stand between the word and the column ("=dept", ":dept", "dept=").
        /// </summary>
        internal static string DepartmentColumn(string mapped)
        {
            string column = mapped == null ? "" : mapped.Trim().Trim('=', ':', ' ', '\t');
            return column.Length == 0 ? DefaultDepartmentColumn : column;
        }

        /// <summary>
        /// The FROM part that gives the directory rows of a SearchFilter, aliased "src": a table or view name
        /// (each part quoted by quoteIdentifier) or a SELECT query as a derived table.
        /// </summary>
        internal static string RowSource(string searchFilter, Func<string, string> quoteIdentifier)
        {
            if (string.IsNullOrWhiteSpace(searchFilter))
            {
                throw new ArgumentException("The directory source has no table or query (SearchFilter)");
            }
            string filter = searchFilter.Trim().TrimEnd(';').Trim();
            if (SelectQuery.IsMatch(filter))
            {
                return "(" + filter + ") src";
            }
            if (!TableName.IsMatch(filter))
            {
                throw new ArgumentException("The SearchFilter '" + searchFilter + "' is neither a table name nor a SELECT query");
            }
            var sb = new StringBuilder();
            foreach (string part in filter.Split('.'))
            {
                if (sb.Length > 0)
                {
                    sb.Append('.');
                }
                sb.Append(quoteIdentifier(part));
            }
            return sb.Append(" src").ToString();
        }

        /// <summary>A LIKE pattern that finds text anywhere in a value, with %, _ and the escape character escaped.</summary>
        internal static string ContainsPattern(string text)
        {
            var sb = new StringBuilder("%");
            foreach (char c in text)
            {
                if (c == '%' || c == '_' || c == LikeEscape)
                {
                    sb.Append(LikeEscape);
                }
                sb.Append(c);
            }
            return sb.Append('%').ToString();
        }

        /// <summary>Department names of the query results: trimmed, not empty, each once, in the order read.</summary>
        internal static void AddDepartment(List<valranix.Entities.Department> departments, object value)
        {
            if (value == null || value is DBNull)
            {
                return;
            }
            string name = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).Trim();
            if (name.Length == 0)
            {
                return;
            }
            var department = new valranix.Entities.Department(name, name);
            if (!departments.Contains(department))
            {
                departments.Add(department);
            }
        }
    }
}
