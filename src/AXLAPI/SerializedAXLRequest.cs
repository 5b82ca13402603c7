using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;

namespace AXLAPI
{
    /// <summary>
    /// An AXL request whose data are the public fields of the request type T, each sent as an element named
    /// after the field (first letter in lower case), e.g. DeleteCallingSearchSpace.Name -> &lt;name&gt;.
    /// The operation is named after T: a leading "Delete" becomes "remove", else the first letter is lowered
    /// (DeleteCallingSearchSpace -> removeCallingSearchSpace).
    /// </summary>
    public abstract class SerializedAXLRequest<T> : AXLRequest where T : SerializedAXLRequest<T>
    {
        protected SerializedAXLRequest(string server, string username, string password) : base(server, username, password)
        {
        }

        public override XmlDocument SendRequest()
        {
            return SendRequest(OperationName(), SerializeFields());
        }

        private static string OperationName()
        {
            string name = typeof(T).Name;
            if (name.StartsWith("Delete", StringComparison.Ordinal))
            {
                return "remove" + name.Substring("Delete".Length);
            }
            return LowerFirst(name);
        }

        private string SerializeFields()
        {
            // fields of T and of its bases below AXLRequest, base fields first
            List<Type> types = new List<Type>();
            for (Type t = typeof(T); t != null && t != typeof(AXLRequest); t = t.BaseType)
            {
                types.Insert(0, t);
            }

            StringBuilder data = new StringBuilder();
            foreach (Type t in types)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(this);
                    if (value == null)
                    {
                        continue;
                    }
                    string text = value is bool ? ((bool)value ? "true" : "false") : value.ToString();
                    string element = LowerFirst(field.Name);
                    data.Append('<').Append(element).Append('>')
                        .Append(SecurityElement.Escape(text))
                        .Append("</").Append(element).Append('>');
                }
            }
            return data.ToString();
        }

        private static string LowerFirst(string name)
        {
            return string.IsNullOrEmpty(name) ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }
}
