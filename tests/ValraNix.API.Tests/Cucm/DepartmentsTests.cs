using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using valranix.Services.security;
using ValraNix.API.Entities;
using Xunit;
using static ValraNix.API.Tests.Cucm.CucmSetup;

namespace ValraNix.API.Tests.Cucm
{
    public class DepartmentsTests
    {
        /// <summary>
        /// Names are sorted so the assertions do not depend on the order a source returns them in.
        /// </summary>
        private static string[] Departments(string sources, string query = "") =>
            Call(HttpMethod.Get, "api/config/departments/directorysource/" + sources + "/configuration/" + ConfigId + query)
                .Json()["Items"].Select(d => (string)d["Name"]).OrderBy(n => n).ToArray();

        [Fact]
        public void DepartmentsComeFromCsvLdapCucmAndUdsSources()
        {
            // The file name is appended directly to this setting, so the setting has to end with a
            // path separator.
            string folder = ConfigurationManager.AppSettings["RouteCSVRemote"];
            System.IO.Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "wards.csv", "firstname,lastname,title,mailid,department,homephone,mobile,telephonenumber\n"
                + "Ana,Ruiz,Nurse,ana@x.test,Cardiology,,,2101\nBo,Li,Clerk,bo@x.test,Admissions,,,2102\nCy,Ng,Nurse,cy@x.test,Cardiology,,,2103\n");
            // RemoteCSVPath is the file name without ".csv".
            var csv = NewSource(DirectorySourceType.CSV, s => s.RemoteCSVPath = "wards");
            var ldap = NewSource(DirectorySourceType.LDAP, s =>
            {
                s.ConnectionString = "ldap://127.0.0.1:3389/ou=people,dc=valranix,dc=test";
                s.Username = "cn=admin,dc=valranix,dc=test";
                s.Password = EncryptProxy.Encrypt("admin");
                s.SearchFilter = "(objectClass=inetOrgPerson)";
                // The department field is read from each LDAP entry's departmentNumber.
                s.FieldMapping = "department=departmentNumber";
            });

            var page = Call(HttpMethod.Get, "api/config/departments/directorysource/" + csv.Id + "," + ldap.Id + "/configuration/" + ConfigId).Json();
            // The two sources are merged without duplicates, so Cardiology appears twice in the
            // CSV but only once here.
            Assert.Equal(new[] { "Admissions", "Cardiology", "Engineering", "Reception", "Sales" }, page["Items"].Select(d => (string)d["Name"]).OrderBy(n => n));
            // ExtraInfo holds the source names in request order, joined by commas.
            Assert.Equal(csv.Name + "," + ldap.Name, (string)page["ExtraInfo"]);
            Assert.Equal(new[] { "Nursing", "Reception", "Sales" }, Departments(NewSource(DirectorySourceType.CUCM).Id));
            Assert.Equal(new[] { "Nursing", "Reception", "Sales" }, Departments(NewSource(DirectorySourceType.UDS, s => s.UDSUrl = "http://127.0.0.1:18443/cucm-uds/users/").Id, "/query/x"));
            // A missing CSV file gives an empty list, not an error.
            Assert.Empty(Departments(NewSource(DirectorySourceType.CSV, s => s.RemoteCSVPath = "missing").Id));
        }
    }
}
