using System;
using System.Linq;
using System.Net.Http;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValraNix.API.Tests.Events
{
    /// <summary>
    /// Every test uses a fresh TenantCaller, so lists filtered by tenant hold only that test's
    /// events.
    /// </summary>
    public class ConsoleEventTests
    {
        private static TenantCaller NewCaller() => new TenantCaller();

        [Fact]
        public void EventsAreRecordedListedUpdatedAndDeletedForTheCallersTenant()
        {
            var c = NewCaller();
            // Desktop events (CallId, StartTime) and web events (CiscoCallId, Start) go to
            // separate collections. The web one uses Base + 1, so it is a different call.
            JToken desktop = c.Post("api/consoleEvent", new { CallId = c.Base, OperatorId = c.Ana, MonitoredNumber = "1001", EventName = "EvtCallActive", Status = 1, StartTime = DateTime.UtcNow });
            JToken web = c.Post("api/V2/consoleEvent", new { CiscoCallId = c.Base + 1, OperatorId = c.Ana, EventName = "StartRealtimeCdrEvent", Status = 1, Start = DateTime.UtcNow });
            string id = (string)desktop["Id"];

            Assert.Equal(c.Tenant, (string)desktop["TenantId"]);
            Assert.Equal(c.Tenant, TestHost.Db.ConsoleEventWeb.Find(e => e.Id == (string)web["Id"]).Single().TenantId);
            // Both list routes return only the desktop event; neither lists the web event.
            Assert.Equal(new[] { id }, c.Get("api/consoleEvent").Select(e => (string)e["Id"]));
            Assert.Equal(new[] { id }, c.Get("api/V2/consoleEvent").Select(e => (string)e["Id"]));
            Assert.Equal("EvtCallActive", (string)c.Get("api/V2/consoleEvent/" + id)["EventName"]);

            // PUT replaces the event named in the path, whether or not the body repeats its id
            c.Send(HttpMethod.Put, "api/consoleEvent/" + id, new { TenantId = c.Tenant, CallId = c.Base, EventName = "EvtCallEnded", Status = 6 });
            Assert.Equal(6, (int)c.Get("api/consoleEvent/" + id)["Status"]);

            // a caller of another tenant neither reads, replaces nor deletes it
            var other = NewCaller();
            foreach (string route in new[] { "api/consoleEvent/", "api/V2/consoleEvent/" })
            {
                // A foreign tenant's read answers with an empty body.
                Assert.Equal("", other.Call(HttpMethod.Get, route + id, null, out int otherStatus));
                other.Call(HttpMethod.Put, route + id, new { CallId = c.Base, EventName = "EvtCallHeld", Status = 0 }, out otherStatus);
                Assert.Equal(400, otherStatus);
                // Another tenant's delete gets the same message as an event that does not exist.
                Assert.Equal("Cannot find console event.", other.Call(HttpMethod.Delete, route + id, null, out otherStatus));
            }
            // The foreign PUT left the owner's event untouched.
            Assert.Equal(6, (int)c.Get("api/consoleEvent/" + id)["Status"]);

            Assert.Equal("Delete console event successful.", (string)c.Send(HttpMethod.Delete, "api/V2/consoleEvent/" + id, null));
            // The delete through V2 also removed the event for the desktop route.
            Assert.Equal("Cannot find console event.", c.Call(HttpMethod.Delete, "api/consoleEvent/" + id, null, out int status));
            Assert.Equal(400, status);
            Assert.Empty(c.Get("api/consoleEvent"));
        }

        [Fact]
        public void EventsAlreadyRecordedForTheCallAreSkipped()
        {
            var c = NewCaller();
            object Desktop(int call, string name) => new { CallId = call, OperatorId = c.Ana, MonitoredNumber = "1001", EventName = name, StartTime = DateTime.UtcNow };
            object Web(int call, string name) => new { CiscoCallId = call, OperatorId = c.Ana, EventName = name, Start = DateTime.UtcNow };

            foreach (var name in new[] { "EvtCallActive", "EvtCallActive", "BUTTON_PRESS", "BUTTON_PRESS" }) c.Post("api/consoleEvent", Desktop(c.Base, name));
            foreach (var name in new[] { "EvtConnTalking", "EvtConnTalking" }) c.Post("api/V2/consoleEvent", Web(c.Base + 1, name));
            // a call seen by one console is not recorded again from the other
            c.Post("api/consoleEvent", Desktop(c.Base + 1, "EvtCallEnded"));
            c.Post("api/V2/consoleEvent", Web(c.Base, "EvtCallEnded"));
            // logins and logouts belong to no call (call id 0): each one is recorded
            foreach (var name in new[] { "LOGIN", "LOGOUT", "LOGIN" })
            {
                c.Post("api/consoleEvent", Desktop(0, name));
                c.Post("api/V2/consoleEvent", Web(0, name));
            }

            // Desktop keeps EvtCallActive once, since the repeat is skipped, but keeps
            // BUTTON_PRESS both times. EvtCallEnded of Base+1 is dropped because the web side
            // already has that call. Every LOGIN and LOGOUT of call 0 is kept.
            Assert.Equal(new[] { "BUTTON_PRESS", "BUTTON_PRESS", "EvtCallActive", "LOGIN", "LOGIN", "LOGOUT" }, TestHost.Db.ConsoleEvent.Find(e => e.TenantId == c.Tenant).ToList().Select(e => e.EventName).OrderBy(n => n));
            // Web keeps EvtConnTalking once and drops EvtCallEnded of Base, which the desktop side
            // already recorded.
            Assert.Equal(new[] { "EvtConnTalking", "LOGIN", "LOGIN", "LOGOUT" }, TestHost.Db.ConsoleEventWeb.Find(e => e.TenantId == c.Tenant).ToList().Select(e => e.EventName).OrderBy(n => n));
        }
    }
}
