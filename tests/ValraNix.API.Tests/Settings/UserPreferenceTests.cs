using System.Linq;
using System.Net;
using System.Net.Http;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using ValraNix.API.Entities;
using Xunit;
using static ValraNix.API.Tests.Settings.NotesTests;

namespace ValraNix.API.Tests.Settings
{
    public class UserPreferenceTests
    {
        /// <summary>
        /// Fails the test unless the answer is 200, then parses it as an object.
        /// </summary>
        private static JObject Call(HttpMethod method, string path, string token, string json = null)
        {
            var response = Send(method, path, token, json);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void PreferencesRoundTripForTheOperatorAndAreUpdatedNotDuplicated()
        {
            string token = NewOperator(out Operator op);
            Call(HttpMethod.Post, "api/UserPreference", token, "{\"Type\":\"grid\",\"Identifier\":\"calls\",\"UserPreferencePropertyMap\":{\"sort\":\"name\"}}");
            // Same Type and Identifier, so the earlier document is updated rather than a second
            // one added.
            JObject saved = Call(HttpMethod.Post, "api/UserPreference", token, "{\"Type\":\"grid\",\"Identifier\":\"calls\",\"UserPreferencePropertyMap\":{\"sort\":\"date\"}}");

            Assert.Equal(1, TestHost.Db.UserPreferences.CountDocuments(p => p.OperatorId == op.Id));
            Assert.Equal(op.Id, (string)saved["OperatorId"]);
            Assert.Equal("date", (string)Call(HttpMethod.Get, "api/UserPreference", token)["UserPreferencePropertyMap"]["sort"]);
            // This route answers the property map itself, not the document, so "sort" sits at the
            // top level.
            Assert.Equal("date", (string)Call(HttpMethod.Post, "api/UserPreference/type/grid", token, "{\"type\":\"grid\",\"identifier\":\"calls\"}")["sort"]);

            // The PUT body is flat; besides identifier its properties land in the map, and the Id
            // stays the same.
            JObject put = Call(HttpMethod.Put, "api/UserPreference/type/grid", token, "{\"identifier\":\"calls\",\"sort\":\"number\"}");
            Assert.Equal((string)saved["Id"], (string)put["Id"]);
            Assert.Equal("number", TestHost.Db.UserPreferences.Find(p => p.OperatorId == op.Id).Single().UserPreferencePropertyMap["sort"]);
            // No preference of type "other" exists, so 404.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Put, "api/UserPreference/type/other", token, "{\"identifier\":\"calls\"}").StatusCode);
        }

        [Fact]
        public void ColumnsAreMergedAndPlaceholdersRemoveThem()
        {
            string token = NewOperator(out Operator op);
            Call(HttpMethod.Post, "api/UserPreference/column", token, "{\"Type\":\"cols\",\"UserPreferencePropertyMap\":{\"name\":\"1\",\"ext\":\"2\"}}");
            // The value "placeholder" removes the name column; other keys merge, with the later
            // value winning for ext.
            Call(HttpMethod.Post, "api/UserPreference/column", token, "{\"Type\":\"cols\",\"UserPreferencePropertyMap\":{\"name\":\"placeholder\",\"dept\":\"3\",\"ext\":\"4\"}}");

            var map = (JObject)Call(HttpMethod.Post, "api/UserPreference/columns", token, "{\"Type\":\"cols\"}")["UserPreferencePropertyMap"];
            // Property order is not relied on; sorting by name descending gives ext, dept.
            Assert.Equal(new JObject { ["ext"] = "4", ["dept"] = "3" }.ToString(), new JObject(map.Properties().OrderByDescending(p => p.Name)).ToString());
        }

        [Fact]
        public void PaginationKeepsAPageSizeThatDefaultsTo25()
        {
            string token = NewOperator(out Operator op);
            Call(HttpMethod.Post, "api/UserPreference/pagination", token, "{\"Type\":\"page\",\"UserPreferencePropertyMap\":{\"pageSize\":\"50\"}}");
            Assert.Equal("50", (string)Call(HttpMethod.Post, "api/UserPreference/paginations", token, "{\"Type\":\"page\"}")["UserPreferencePropertyMap"]["pageSize"]);

            // An empty pageSize is read back as "25", and it still updates the one document.
            Call(HttpMethod.Post, "api/UserPreference/pagination", token, "{\"Type\":\"page\",\"UserPreferencePropertyMap\":{\"pageSize\":\"\"}}");
            Assert.Equal("25", (string)Call(HttpMethod.Post, "api/UserPreference/paginations", token, "{\"Type\":\"page\"}")["UserPreferencePropertyMap"]["pageSize"]);
            Assert.Equal(1, TestHost.Db.UserPreferences.CountDocuments(p => p.OperatorId == op.Id));
        }
    }
}
