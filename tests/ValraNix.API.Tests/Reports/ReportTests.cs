using System;
using System.Linq;
using System.Net.Http;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using ValraNix.API.Jobs;
using Xunit;
using static ValraNix.API.Tests.Reports.ReportCalls;

namespace ValraNix.API.Tests.Reports
{
    /// <summary>
    /// IClassFixture gives every test here the same ReportCalls instance, so all the counts below
    /// read the same stored calls.
    /// </summary>
    public class ReportTests : IClassFixture<ReportCalls>
    {
        private readonly ReportCalls r;
        /// <summary>
        /// Closes each GET path so the reports cover Day1 through Day2.
        /// </summary>
        private readonly string window = Date(Day1) + "/" + Date(Day2);

        public ReportTests(ReportCalls calls)
        {
            r = calls;
        }

        /// <summary>
        /// Month and day are not zero-padded: year Y, month 3, day 5 gives "Y/3/5".
        /// </summary>
        private static string Key(DateTime day) => day.Year + "/" + day.Month + "/" + day.Day;

        /// <summary>
        /// Adds a field over all rows, for reports where only the total is stable.
        /// </summary>
        private static int Sum(JToken rows, string field) => rows.Sum(row => (int)row[field]);

        [Fact]
        public void CallsReportCountsEachDaysCallsHoldsParkedAndTransfers()
        {
            JToken days = r.Get($"api/report/calls/EvtCallActive/Day/Last30Days/-1/x/{r.Group}/{window}");

            // Day rows come newest first.
            Assert.Equal(new[] { Key(Day2), Key(Day1) }, days.Select(d => (string)d["Time"]));
            JToken day1 = days[1];
            // Day1's counts, in the order of the field names.
            Assert.Equal(new[] { 4, 2, 1, 2, 0 }, new[] { "AmountOfCalls", "AmountOfHold", "AmountOfParked", "AmountOfTransferred", "AmountOfConsultTransferred" }.Select(f => (int)day1[f]));
            Assert.Equal(4, (int)days[0]["AmountOfCalls"]);
            Assert.Equal(0, (int)days[0]["AmountOfHold"]);
            // The AllInOne report must match this report text for text, so row order and every
            // value must agree.
            Assert.Equal(days.ToString(), r.Get($"api/report/calls/AllInOne/Day/Last30Days/-1/x/{r.Group}/{window}")["All"].ToString());
            // the tenant value "default" in the path does not replace the caller's tenant
            Assert.Equal(days.ToString(), r.Get($"api/report/calls/EvtCallActive/Day/Last30Days/-1/default/{r.Group}/{window}").ToString());

            // a web call still on hold, neither answered nor ended, counts its hold
            var held = new TenantCaller();
            // Each tuple is (EventName, Status, CallEventType).
            foreach (var e in new[] { ("StartRealtimeCdrEvent", 1, 0), ("EvtCallHeld", 0, 1) })
            {
                // A new tenant holds only this call, so the report below has a single row.
                held.Post("api/V2/consoleEvent", new { CiscoCallId = held.Base, CiscoConnectionId = held.Base, OperatorId = held.Ana, EventName = e.Item1, Status = e.Item2,
                    CallEventType = e.Item3, Direction = 1, Start = Day2.AddHours(9), StartTime = Day2.AddHours(9) });
            }
            Assert.Equal(1, (int)held.Get($"api/report/calls/EvtCallActive/Day/Last30Days/-1/x/-1/{window}").Single()["AmountOfHold"]);
        }

        [Fact]
        public void CallsReportBucketsCallsByHourWeekAndMonth()
        {
            JToken hours = r.Get($"api/report/calls/EvtCallActive/Hour/Last30Days/{r.Ana}/x/-1/{window}");
            // Hour keys come newest first, and the pinned formats differ: "Y/M/D Hh" for the first
            // two rows, "Y-M-D:Hh" for the last two.
            Assert.Equal(new[] { Key(Day2) + " 11h", Key(Day1) + " 15h", $"{Day1.Year}-{Day1.Month}-{Day1.Day}:11h", $"{Day1.Year}-{Day1.Month}-{Day1.Day}:9h" },
                hours.Select(h => (string)h["Time"]));
            // hours[3] is Day1 at 9h.
            Assert.Equal(60, (double)hours[3]["AvgHold"]);
            Assert.Equal(new[] { 1, 1, 1, 1 }, hours.Select(h => (int)h["AmountOfCalls"]));

            // Week and month boundaries may split the two days differently, so only the totals are
            // checked: 8 calls and 2 holds, the same as the day rows (4 + 4 and 2 + 0).
            foreach (string granularity in new[] { "Week", "Month" })
            {
                JToken periods = r.Get($"api/report/calls/EvtCallActive/{granularity}/Last30Days/-1/x/{r.Group}/{window}");
                Assert.Equal(8, Sum(periods, "AmountOfCalls"));
                Assert.Equal(2, Sum(periods, "AmountOfHold"));
            }
        }

        [Fact]
        public void CallsReportsRefuseAnUnknownTypeRangeOrGranularity()
        {
            // The paths have an unknown type, the LastYear range and the Minute granularity. Each
            // gets 400 with the same message.
            foreach (string path in new[] { $"api/report/calls/Bogus/Day/Last30Days/-1/x/-1/{window}", $"api/report/calls/EvtCallActive/Day/LastYear/-1/x/-1/{window}",
                $"api/report/calls/EvtCallActive/Minute/Last30Days/-1/x/-1/{window}" })
            {
                Assert.Equal("Parametros Incorrectos", r.Call(HttpMethod.Get, path, null, out int status));
                Assert.Equal(400, status);
            }
            // The vs2 route also refuses LastYear. Only the status is checked.
            r.Call(HttpMethod.Post, $"api/report/calls/vs2/x/Day/LastYear/{r.Ana}/x/-1", Filter, out int vs2Status);
            Assert.Equal(400, vs2Status);
        }

        [Fact]
        public void AveragesAndTopTransferredComeFromTheHoldAndTransferEvents()
        {
            Assert.Equal(60, (double)r.Get($"api/report/avg/held/Last30Days/-1/x/{r.Group}/{window}")["activo"]);
            // only the calls whose EvtCallActive names a StartRobinConnectionId (1 and 4): (120 + 126) / 2
            Assert.Equal(123, (double)r.Get($"api/report/avg/active/Last30Days/-1/x/{r.Group}/{window}")["finalizado"]);
            JToken top = r.Post($"api/report/calls/CmdTransferCallTop20/-1/x/{r.Group}", Filter);
            // Sorted, so the order the server returns does not matter.
            Assert.Equal(new[] { "2001:1", "2002:1" }, top.Select(t => t["TransferredNumber"] + ":" + t["Amount"]).OrderBy(t => t));
        }

        [Fact]
        public void CallsByOperatorAndCallHistoryListEachOperatorsCalls()
        {
            JToken page = r.Post($"api/report/callsbyoperator/vs2/{r.Ana}/0/10/-1/false", Filter);
            Assert.Equal(4, (int)page["TotalItems"]);
            Assert.Equal(new[] { "Incoming:120", "Missed:0", "Outgoing:65", "Ringing:0" }, page["Items"].Select(c => c["Direction"] + ":" + c["Duration"]).OrderBy(c => c));
            Assert.All(page["Items"], c => Assert.Equal(r.Ana, (string)c["OperatorId"]));
            // With the last flag true, a page size of 2 still returns all four calls.
            Assert.Equal(4, r.Post($"api/report/callsbyoperator/vs2/{r.Ana}/0/2/-1/true", Filter)["Items"].Count());
            // a page past the end is empty
            Assert.Empty(r.Post($"api/report/callsbyoperator/vs2/{r.Ana}/10/10/-1/false", Filter)["Items"]);

            JToken history = r.Post($"api/report/callhistory/{r.Ben}/0/10/-1", null);
            Assert.Equal(new[] { "Incoming:120", "Incoming:126", "Missed:0", "Outgoing:180" }, history["Items"].Select(c => c["Direction"] + ":" + c["Duration"]).OrderBy(c => c));
            // pages of one call each hold his four calls
            Assert.Equal(new[] { "Incoming:120", "Incoming:126", "Missed:0", "Outgoing:180" }, Enumerable.Range(0, 4)
                .Select(p => r.Post($"api/report/callhistory/{r.Ben}/{p}/1/-1", null)["Items"].Single()).Select(c => c["Direction"] + ":" + c["Duration"]).OrderBy(c => c));
        }

        [Fact]
        public void CalculatorsStoreEachOperatorsCallsOnceForTheVs2Reports()
        {
            // Two runs must leave the same rows, so a rerun of the jobs must not store a call
            // twice.
            for (int run = 0; run < 2; run++)
            {
                new OperatorCallsCalculatorJob().Execute(null).Wait();
                new NumberOfCallsDoneCalculatorJob().Execute(null).Wait();

                Assert.Equal(4, TestHost.Db.ReportCallByOperator.CountDocuments(c => c.OperatorId == r.Ana));
                var hours = TestHost.Db.NumberOfCallsDone.Find(n => n.OperatorId == r.Ben).ToList();
                Assert.Equal(4, hours.Sum(n => n.Calls));
                // Ben's only held call is stored in the Day1 14:00 hour.
                Assert.Equal(Day1.AddHours(14), hours.Single(n => n.Hold == 1).Day);
            }

            Assert.Equal(4, (int)r.Post($"api/report/callsbyoperator/vs2/{r.Ben}/0/10/-1/false", Filter)["TotalItems"]);
            // Ben's stored rows only, with no group filter ("-1"); call 5, at minute 5 of his latest stored hour, counts once
            JToken days = r.Post($"api/report/calls/vs2/x/Day/Last30Days/{r.Ben}/x/-1", Filter);
            // vs2 day keys use "D.M.Y", not the Key format.
            Assert.Equal(new[] { $"{Day2.Day}.{Day2.Month}.{Day2.Year}:3", $"{Day1.Day}.{Day1.Month}.{Day1.Year}:1" }, days.Select(d => d["Time"] + ":" + d["AmountOfCalls"]));
            Assert.Equal(new[] { 1, 1, 1, 1 }, r.Post($"api/report/calls/vs2/x/Hour/Last30Days/{r.Ben}/x/-1", Filter).Select(h => (int)h["AmountOfCalls"]));
        }

        [Fact]
        public void EmergencyHistoryAndDumpListTheGroupsCalls()
        {
            JToken emergency = r.Post($"api/report/emergencycallhistory/0/10/{r.Group}", null);
            Assert.Equal("5550112 Incoming", (string)emergency["Items"].Single()["Calling"] + " " + emergency["Items"].Single()["Direction"]);

            // RemoveEmptyEntries drops the trailing newline, so 9 lines are the header plus 8
            // calls.
            string[] dump = r.Call(HttpMethod.Post, $"api/report/dump/-1/0/10/{r.Group}", Filter, out int status).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("Caller;Receiver;StartTime;EndTime;WasHeld;HoldStartTime;WasTransferred;TransferredStartTime", dump[0]);
            Assert.Equal(9, dump.Length);
            Assert.StartsWith("5550101;Ana Lopez;", dump[1]);
            // Fields 4 and 6 are WasHeld and WasTransferred.
            Assert.Equal(new[] { "True", "True" }, new[] { dump[1].Split(';')[4], dump[1].Split(';')[6] });
        }

        [Fact]
        public void OverallTrafficAndAbandonedReportsSeparateAnsweredFromAbandonedCalls()
        {
            JToken overall = r.Post($"api/report/overall/Last30Days/Day/-1/x/{r.Group}", Filter);
            var summaries = overall["ReportOverallAnsweredVsAbandoned"].Select(p => p["SummaryAnswdVsAband"]).ToList();
            // The threshold comes back as a string.
            Assert.Equal("12", (string)overall["AbandonedAfter"]);
            Assert.Equal(3, summaries.Sum(s => (int)s["AmountAnswered"]));
            Assert.Equal(3, summaries.Sum(s => (int)s["AmountAbandoned"]));
            // waits of 32 s, 40 s and 7 s: two are past the 12 s of minimumTimeToAnswer
            Assert.Equal(2, summaries.Sum(s => (int)s["AmountAbandonedAfter12"]));

            JToken traffic = r.Post($"api/report/trafficAnalysis/Last30Days/-1/x/{r.Group}", Filter)["TrafficAnalysis"];
            Assert.Equal(3, Sum(traffic, "IncomingCalls"));
            // The peak row has no fixed position, so Contains is used.
            Assert.Contains(traffic, t => (string)t["IncomingPeakHour"] == Key(Day1) + " 14h" && (double)t["IncomingCallDurationAvg"] == 114);

            JToken abandoned = r.Post($"api/report/abandonedCall/Last30Days/Day/-1/x/{r.Group}", Filter)["AbandonedCalls"];
            // Sorted before comparing, since the row order is not fixed.
            Assert.Equal(new[] { 5.0, 30, 38 }, abandoned.Select(a => (double)a["CallTimeToAbandonAvg"]).OrderBy(a => a));
        }

        [Fact]
        public void SummariesByUserAndByNumberAddUpEachOperatorsCalls()
        {
            JToken users = r.Post($"api/report/callsummarybyuser/Last30Days/-1/x/{r.Group}", Filter);
            JToken ben = users.Single(u => (string)u["UserName"] == "Ben Moreau");
            Assert.Equal(new[] { 1, 1 }, new[] { (int)ben["Hold"], (int)ben["TransferOut"] });
            Assert.Equal(5, (double)ben["HoldAvg"]);
            Assert.Equal(1, (int)ben["InboundSummary"].Single(s => (string)s["Extension"] == "1002")["TotalCalls"]);
            // his desktop incoming call 4, under its caller's number, talked from 4 s to 126 s
            Assert.DoesNotContain("", ben["Extensions"].Select(e => (string)e));
            Assert.Equal(122, (double)ben["InboundSummary"].Single(s => (string)s["Extension"] == Remote(4))["TotalAvgTalkTime"]);
            JToken ana = users.Single(u => (string)u["UserName"] == "Ana Lopez");
            Assert.Equal(new[] { 1, 0 }, new[] { (int)ana["TransferOut"], (int)ana["Hold"] });
            Assert.Equal(65 - 5, (double)ana["OutboundSummary"].Single(s => (string)s["Extension"] == "1001")["TotalAvgTalkTime"]);

            JToken numbers = r.Post($"api/report/callsummarybynumber/Last30Days/-1/x/{r.Group}", Filter);
            // Ordinal sort keeps the order of "Manqué" and mixed-case labels the same under any
            // culture. The call types are mixed English and French labels.
            Assert.Equal(new[] { "1001 Inbound 1", "1001 Manqué 1", "1002 Entrant 1", "1002 Inbound 1", "5550102 Outbound 1", "5550505 Sortant 1" },
                numbers.Select(n => n["CalledNumber"] + " " + n["CallType"] + " " + n["TotalCalls"]).OrderBy(n => n, StringComparer.Ordinal));
            // one call a number in the 30 days: 1/30 of a call a day
            Assert.All(numbers, n => Assert.Equal(1.0 / 30, (double)n["AvgCallsPerRange"], 6));

            // a web call that rang from the client (status 5) and was not answered is missed
            var other = new TenantCaller();
            // Each tuple is (EventName, Status).
            foreach (var e in new[] { ("StartRealtimeCdrEvent", 1), ("EvtConnEstablished", 5), ("EvtCallEnded", 6) })
            {
                other.Post("api/V2/consoleEvent", new { CiscoCallId = other.Base, CiscoConnectionId = other.Base, OperatorId = other.Ana, EventName = e.Item1, Status = e.Item2,
                    Direction = 1, CallingAddress = "5550199", CalledAddress = "1009", Start = Day1.AddHours(9), StartTime = Day1.AddHours(9) });
            }
            // The other tenant has only this call, so even with no group filter there is a single
            // row.
            Assert.Equal("1009 Manqué 1", other.Post("api/report/callsummarybynumber/Last30Days/-1/x/-1", Filter).Select(n => n["CalledNumber"] + " " + n["CallType"] + " " + n["TotalCalls"]).Single());
        }

        [Fact]
        public void LoggedUsersCountOperatorsStillLoggedInToday()
        {
            // The tenant-wide total (1) differs from today's list for the group (2).
            Assert.Equal(1, (int)r.Get("api/report/totalamountloggedusers")["TotalAmount"]);

            // The same date as start and end selects today only.
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            JToken logged = r.Post($"api/report/loggedopeartors/{r.Group}/-1", new { startTime = today, endTime = today });
            Assert.Equal(2, (int)logged["TotalAmount"]);
            JToken ana = logged["LoggedInOperators"].Single(o => (string)o["Operator"]["firstName"] == "Ana");
            // Ana's entry is closed (IsLogout true) with a duration of 1800 from the desktop.
            Assert.Equal(new[] { "True", "1800", "Desktop" }, new[] { (string)ana["IsLogout"], (string)ana["Duration"], (string)ana["Origin"] });
            Assert.False((bool)logged["LoggedInOperators"].Single(o => (string)o["Operator"]["firstName"] == "Ben")["IsLogout"]);
        }

        [Fact]
        public void ClientVersionAmountsCountTheVersionsInUse()
        {
            // r.Base makes the version unique, so counts from other runs or tenants cannot add to
            // it.
            string version = "9." + r.Base;
            // a client of another tenant on the same version is not counted
            new TenantCaller().Post("api/clientversion/", new { Hid = "pc3" + r.Base, OperatorId = TenantCaller.NewId(), Version = version });
            foreach (string hid in new[] { "pc1", "pc2" })
            {
                r.Post("api/clientversion/", new { Hid = hid + r.Base, OperatorId = r.Ana, Version = version });
            }

            // Only this tenant's two machines count.
            Assert.Equal(2, (int)r.Get("api/report/clientversionamount").Single(v => (string)v["version"] == version)["count"]);
        }
    }
}
