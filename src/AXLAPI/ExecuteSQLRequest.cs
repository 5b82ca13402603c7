using System.Security;
using System.Xml;

namespace AXLAPI
{
    /// <summary>
    /// An AXL executeSQLQuery/executeSQLUpdate request: the data is an SQL text, sent as the &lt;sql&gt; element
    /// (XML-escaped). Rows come back as &lt;return&gt;&lt;row&gt;&lt;column&gt;value&lt;/column&gt;...&lt;/row&gt;&lt;/return&gt;.
    /// </summary>
    public class ExecuteSQLRequest : AXLRequest
    {
        public ExecuteSQLRequest(string server, string username, string password) : base(server, username, password)
        {
        }

        public override XmlDocument SendRequest(string operation, string sql)
        {
            return base.SendRequest(operation, "<sql>" + SecurityElement.Escape(sql ?? "") + "</sql>");
        }
    }
}
