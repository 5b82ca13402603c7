/*
 * Holds one phone service entry: name, URL, label, button index and uuid, all as strings.
 */
using System.Collections.Generic;

namespace AXLAPI
{
    public class PhoneService
    {
        public string name;
        public string url;
        public string urlLabel;
		public string buttonIndex;
		public string uuid;
        /// <summary>
        /// Created with the object, so AddServiceParameter always has a list; duplicate keys are
        /// kept and order of adding is preserved.
        /// </summary>
        public List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string,string>>();

        public void AddServiceParameter(string key, string value)
        {
            this.parameters.Add(new KeyValuePair<string,string>(key,value));
        }
    }
}
