using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Mirovik.HL7FeedService.Controllers;
using MongoDB.Driver;
using ValraNix.API.Entities;
using Xunit;

namespace ValraNix.API.Tests.HL7
{
    public class HL7FeedTests
    {
        // An ADT message of the "medicarefeed" control id for facility host code `facility` (EVN-6), patient `pid`.
        private static string Adt(string trigger, string pid, string facility, string controlId = "medicarefeed")
        {
            // A segment is its name followed by count fields; field i holds the value paired with
            // i, or is empty. For example Segment("EVN", 6, (1, "A08"), (6, "WF1")) gives
            // "EVN|A08|||||WF1".
            string Segment(string name, int count, params (int n, string v)[] values) =>
                name + string.Concat(Enumerable.Range(1, count).Select(i => "|" + values.FirstOrDefault(x => x.n == i).v));
            // Segments are joined with carriage returns, as HL7 v2 uses, and one more follows the
            // last.
            return string.Join("\r",
                "MSH|^~\\&|ADT|HOSP|VALRANIX|HOSP|20240517103000||ADT^" + trigger + "|" + controlId + "|P|2.3",
                Segment("EVN", 6, (1, trigger), (6, facility)),
                Segment("PID", 5, (3, pid), (5, "Doe^John")),
                Segment("PV1", 39, (2, "I"), (3, "201^^2"), (6, "101^^1^General^WF0"), (39, "General")),
                Segment("PV2", 36, (36, "N"))) + "\r";
        }

        // The work behind the licence check of POST api/Hl7Feed, as the action runs it once licensed.
        private static IActionResult Feed(string message)
        {
            // ValidFeed is private and is reached by its name through reflection, so renaming it
            // makes GetMethod return null.
            var controller = new Hl7FeedController();
            controller.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() };
            // The message is the raw request body, with no content type.
            controller.HttpContext.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(message));
            var validFeed = typeof(Hl7FeedController).GetMethod("ValidFeed", BindingFlags.NonPublic | BindingFlags.Instance);
            return ((Task<IActionResult>)validFeed.Invoke(controller, null)).Result;
        }

        [Fact]
        public void TheFeedRouteAnswersAsTheCodeDoesUnlicensed()
        {
            TestHost.Start();
            var request = TestHost.Request(HttpMethod.Post, "api/Hl7Feed");
            request.Content = new StringContent(Adt("A08", "P1", "WF1"));

            // the action returns null when the licence has no HL7 feed product, which ASP.NET Core refuses
            Assert.Equal(HttpStatusCode.InternalServerError, TestHost.Client.Send(request).StatusCode);
        }

        [Fact]
        public void AnA08UpdatesThePatientLogsTheFeedAndTellsTheConsolePeer()
        {
            TestHost.Db.HL7Facility.InsertOne(new HL7Facility { Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(), Name = "Ward Feed", HostCode = "WF1" });
            TestHost.Db.HL7Patient.InsertOne(new HL7Patient { Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(), ExternalId = "P100", FacilityCode = "WF1", LastName = "Old" });
            IActionResult result = Feed(Adt("A08", "P100", "WF1"));

            Assert.IsType<OkResult>(result);
            // The console peer receives a line holding the facility host code and the patient id.
            Assert.Contains("USEDHFRE@WF1@REFERRING_MEMBER_CONTROL_NUM^P100^", ValraNix.API.Tests.Cucm.CucmSetup.PeerReceived());
            HL7Patient patient = TestHost.Db.HL7Patient.Find(p => p.ExternalId == "P100").Single();
            // PID-5 "Doe^John" gives the last and first names, PV1-3 "201^^2" gives room 201 and
            // bed 2, and PV1-39 gives the hospital.
            Assert.Equal(("Doe", "John", "201", "2", "General"), (patient.LastName, patient.FirstName, patient.RoomNumber, patient.Bed, patient.Hospital));
            HL7FeedLog log = TestHost.Db.HL7FeedLog.Find(l => l.pid == "P100").Single();
            Assert.Equal(("WF1", "A08"), (log.facility, log.type));
        }

        [Fact]
        public void AnA11RemovesThePatient()
        {
            TestHost.Db.HL7Facility.InsertOne(new HL7Facility { Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(), Name = "Ward Cancel", HostCode = "WF2" });
            TestHost.Db.HL7Patient.InsertOne(new HL7Patient { Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(), ExternalId = "P200", FacilityCode = "WF2" });

            Assert.IsType<OkResult>(Feed(Adt("A11", "P200", "WF2")));
            Assert.Equal(0, TestHost.Db.HL7Patient.CountDocuments(p => p.ExternalId == "P200"));
        }

        [Fact]
        public void AMessageForAnUnknownFacilityIsNotFound()
        {
            // An unknown host code answers NotFound with that code, and no feed log is written.
            var result = Assert.IsType<NotFoundObjectResult>(Feed(Adt("A08", "P300", "NOPE")));

            Assert.Equal("FACILITY NOT FOUND", ((valranix.Entities.FeedResponse)result.Value).code);
            Assert.Equal(0, TestHost.Db.HL7FeedLog.CountDocuments(l => l.pid == "P300"));
        }

        [Fact]
        public void NotHL7AnotherControlIdOrAnotherEventIsABadRequest()
        {
            // All three are refused: text that is not HL7, a control id other than "medicarefeed",
            // and an A01 trigger.
            Assert.IsType<BadRequestResult>(Feed("not an HL7 message"));
            Assert.IsType<BadRequestResult>(Feed(Adt("A08", "P400", "WF1", "otherfeed")));
            Assert.IsType<BadRequestResult>(Feed(Adt("A01", "P400", "WF1")));
        }
    }
}
