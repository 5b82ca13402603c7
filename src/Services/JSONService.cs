using Newtonsoft.Json;

namespace ValraNix.API.Services
{
    /// <summary>
    /// Turns an object into JSON text, as the sync requests sent to the nodes carry it
    /// (ConfigurationController.TriggerWebSyncUpByConfig: the "payload" of the TCP message).
    /// </summary>
    public class JSONService
    {
        /// <summary>The object as compact JSON (Newtonsoft.Json, member names as written); "null" for null.</summary>
        public static string ToJSON(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.None);
        }
    }
}
