using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;
using static ValraNix.API.Tests.Directory.DirectoryApi;

namespace ValraNix.API.Tests.Directory
{
    public class DirectoryCsvTests
    {
        private static (HttpStatusCode Status, string Body) Upload(string sourceId, string fileName, string text)
        {
            var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "file", fileName);
            return Send(HttpMethod.Post, "api/uploadCSV/" + sourceId, form);
        }

        /// <summary>
        /// Creates a CSV source with a random name, so it never clashes with one from an earlier
        /// run, and returns its id.
        /// </summary>
        private static string NewCsvSource() =>
            (string)JObject.Parse(Send(HttpMethod.Post, "api/directorySource/", new { name = "CSV " + Guid.NewGuid(), directorySourceType = "CSV" }).Body)["Id"];

        [Fact]
        public void UploadedCsvIsTheSourcesAndDownloadsUnchanged()
        {
            string csv = "firstname,lastname,title,mailid,department,homephone,mobile,telephonenumber\r\nAna,Lopez,Receptionist,ana@valranix.test,Reception,,,2001\r\n";
            string folder = ConfigurationManager.AppSettings["CSVPath"];
            // The upload must delete leftover "_Temp.csv" files like this one from the folder.
            File.WriteAllText(folder + "stale_Temp.csv", "x");
            string id = NewCsvSource();

            var uploaded = Upload(id, "staff.csv", csv);

            Assert.Equal(HttpStatusCode.OK, uploaded.Status);
            // The answer is the name the file is stored under, which starts with the uploaded name
            // followed by "_".
            Assert.StartsWith("staff_", uploaded.Body);
            Assert.Equal(uploaded.Body, TestHost.Db.DirectorySource.Find(d => d.Id == id).Single().RemoteCSVPath);
            Assert.False(File.Exists(folder + "stale_Temp.csv"));
            // Downloads by the stored name with "false" for the template flag. The text must match
            // byte for byte, line endings included.
            Assert.Equal((HttpStatusCode.OK, csv), Send(HttpMethod.Get, "api/getDirectoryCSV/" + uploaded.Body + "/false"));
            // the template, uploaded back to the source, is accepted
            Assert.Equal(HttpStatusCode.OK, Upload(id, "template.csv", Send(HttpMethod.Get, "api/getDirectoryCSV/" + id + "/true").Body).Status);
        }

        [Fact]
        public void CsvWithABadHeaderIsRefused()
        {
            string id = NewCsvSource();
            // The header lacks the required columns.
            var refused = Upload(id, "bad.csv", "name,phone\r\nAna,2001\r\n");

            Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
            Assert.StartsWith("The CSV file lacks the column(s): firstname, lastname,", refused.Body);
            // A refused upload leaves the source with no file.
            Assert.Null(TestHost.Db.DirectorySource.Find(d => d.Id == id).Single().RemoteCSVPath);
        }
    }
}
