using System.Reflection;
using System.Xml;
using AXLAPI;
using log4net;

namespace mirovik.console.services
{
    /// <summary>
    /// Reads the CUCM end users' data through AXL.
    /// </summary>
    public class EndUserService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string SQL_QUERY = "executeSQLQuery";
        private const string DEPARTMENTS_SQL =
            "SELECT DISTINCT department FROM enduser WHERE department IS NOT NULL AND department <> '' ORDER BY department";

        /// <summary>
        /// Created once at class initialisation; the private constructor leaves Instance as the
        /// only way to get it.
        /// </summary>
        private static readonly EndUserService instance = new EndUserService();

        private EndUserService()
        {
        }

        public static EndUserService Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The distinct departments of the CUCM end users, as
        /// &lt;departments&gt;&lt;department&gt;&lt;Department&gt;name&lt;/Department&gt;&lt;/department&gt;...&lt;/departments&gt;.
        /// Throws AXLException / AXLWebException when CUCM does not answer.
        /// </summary>
        public XmlDocument GetDepartments(string cucmIp, string username, string password)
        {
            ExecuteSQLRequest request = new ExecuteSQLRequest(cucmIp, username, password);
            request.IgnoreProxy = true;
            XmlDocument answer = request.SendRequest(SQL_QUERY, DEPARTMENTS_SQL);

            // With no rows the result is an empty departments root, not null.
            XmlDocument departments = new XmlDocument();
            XmlElement root = departments.CreateElement("departments");
            departments.AppendChild(root);
            // The query already drops NULL and empty departments; rows lacking a department column
            // or holding only whitespace are skipped here as well. Output keeps the query's ORDER
            // BY order.
            foreach (XmlNode row in answer.GetElementsByTagName("row"))
            {
                XmlNode column = row["department"];
                if (column == null || string.IsNullOrWhiteSpace(column.InnerText))
                {
                    continue;
                }
                XmlElement department = departments.CreateElement("department");
                XmlElement name = departments.CreateElement("Department");
                name.InnerText = column.InnerText;
                department.AppendChild(name);
                root.AppendChild(department);
            }
            log.Debug("CUCM " + cucmIp + ": " + root.ChildNodes.Count + " departments");
            return departments;
        }
    }
}
