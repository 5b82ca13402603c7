using System;
using ValraNix.API.Entities;

namespace ValraNix.API.Tests.Reports
{
    // A tenant whose group "Front desk" has two operators, Ana (line 1001) and Ben (line 1002), and the calls they made
    // two days ago (Day1) and yesterday (Day2), posted once through api/consoleEvent (desktop) and api/V2/consoleEvent (web):
    //   Day1 desktop: 1 Ana incoming, answered, held (no resume, ended 60 s later), transferred to 2001; 2 minutes from start to end
    //                 3 Ana incoming, rang, hung up 30 s after it was put through (abandoned)
    //   Day1 web:     11 Ben incoming, answered, held 5 s, parked, transferred to 2002, 2 minutes
    //                 12 Ana incoming, rang, hung up after 38 s (abandoned; the web abandoned report takes calls put through, EvtCallTransferred)
    //   Day2 desktop: 2 Ben outgoing, answered, 3 minutes;  4 Ben incoming, answered, 126 s;  5 Ben incoming at 10:05, abandoned after 5 s
    //   Day2 web:     13 Ana outgoing, answered, 65 s;  14 Ana emergency call (EC)
    // and, today, Ana's login and logout and Ben's login from the same PC. Desktop callers are 55501nn (nn: the call).
    // Status: 1 call starts, 5 (desktop) or 4 (web) rings, 2 put through, 3 answered, 6 ended.
    public class ReportCalls : TenantCaller
    {
        /// <summary>
        /// Day1 and Day2 are UTC midnights two days and one day back, and Filter spans both by
        /// date.
        /// </summary>
        public static readonly DateTime Day1 = DateTime.UtcNow.Date.AddDays(-2);
        public static readonly DateTime Day2 = DateTime.UtcNow.Date.AddDays(-1);
        /// <summary>
        /// Group and Ben are fresh for every instance; Ana, Tenant and Base come from TenantCaller.
        /// </summary>
        public readonly string Group = NewId(), Ben = NewId();

        public ReportCalls()
        {
            TestHost.Db.Groups.InsertOne(new Group { Id = Group, TenantId = Tenant, Name = "Front desk" });
            TestHost.Db.Operators.InsertOne(new Operator { Id = Ana, firstName = "Ana", lastName = "Lopez", userId = "ana" + Ana, GroupId = Group, TenantId = Tenant });
            TestHost.Db.Operators.InsertOne(new Operator { Id = Ben, firstName = "Ben", lastName = "Moreau", userId = "ben" + Ben, GroupId = Group, TenantId = Tenant });

            // ("EvtCallHeld", 0, 60, "r1") is the hold at 60 s, carrying the robin id r1 of the
            // call's start.
            Desktop(1, Ana, "1001", Day1.AddHours(9), ("EvtCallActive", 1, 0, "r1"), ("EvtLineRinging", 5, 2, null), ("EvtConnEstablished", 2, 5, null),
                ("EvtConnTalking", 3, 10, null), ("EvtCallHeld", 0, 60, "r1"), ("EvtTransferResult", 0, 90, null), ("EvtCallEnded", 6, 120, null));
            // Put through at 2 s and ended at 32 s, which is the 30 s of the summary.
            Desktop(3, Ana, "1001", Day1.AddHours(11), ("EvtCallActive", 1, 0, null), ("EvtLineRinging", 5, 1, null), ("EvtConnEstablished", 2, 2, null), ("EvtCallEnded", 6, 32, null));
            // The hold at 60 s and the resume at 65 s give the 5 s hold.
            Web(11, Ben, 1, "5550111", "1002", Day1.AddHours(14), ("StartRealtimeCdrEvent", 1, 0, 0), ("EvtConnEstablished", 4, 3, 0), ("EvtConnTalking", 3, 6, 0),
                ("EvtCallHeld", 0, 60, 1), ("EvtCallResumed", 3, 65, 0), ("CallParked", 0, 70, 2), ("EvtTransferResult", 0, 80, 4), ("EvtCallEnded", 6, 120, 0));
            // Put through at 2 s and ended at 40 s, which is the 38 s of the summary.
            Web(12, Ana, 1, "5550112", "1001", Day1.AddHours(15), ("StartRealtimeCdrEvent", 1, 0, 0), ("EvtCallTransferred", 0, 1, 0), ("EvtConnEstablished", 4, 2, 0), ("EvtCallEnded", 6, 40, 0));
            // Call 2 is the outgoing one: Desktop swaps it so the line calls the remote. It ends
            // at 180 s, 3 minutes.
            Desktop(2, Ben, "1002", Day2.AddHours(8), ("EvtCallActive", 1, 0, null), ("EvtConnEstablished", 2, 3, null), ("EvtConnTalking", 3, 8, null), ("EvtCallEnded", 6, 180, null));
            Desktop(4, Ben, "1002", Day2.AddHours(9), ("EvtCallActive", 1, 0, "r4"), ("EvtLineRinging", 5, 3, null), ("EvtConnEstablished", 2, 4, null),
                ("EvtConnTalking", 3, 6, null), ("EvtCallEnded", 6, 126, null));
            // Put through at 2 s and ended at 7 s, which is the 5 s of the summary.
            Desktop(5, Ben, "1002", Day2.AddHours(10).AddMinutes(5), ("EvtCallActive", 1, 0, null), ("EvtLineRinging", 5, 1, null), ("EvtConnEstablished", 2, 2, null), ("EvtCallEnded", 6, 7, null));
            // Direction 2 with 1001 calling marks it outgoing; it ends at 65 s.
            Web(13, Ana, 2, "1001", "5550505", Day2.AddHours(11), ("StartRealtimeCdrEvent", 1, 0, 0), ("EvtConnEstablished", 4, 2, 0), ("EvtConnTalking", 3, 5, 0), ("EvtCallEnded", 6, 65, 0));
            // Call 14 is a single start event with EC set.
            Post("api/V2/consoleEvent", new { CiscoCallId = Base + 14, CiscoConnectionId = Base + 14, OperatorId = Ana, EventName = "StartRealtimeCdrEvent", Status = 1,
                Direction = 1, CallingAddress = "5550112", CalledAddress = "1001", EC = true, Start = Day2.AddHours(12), StartTime = Day2.AddHours(12) });

            // Local midnight in UTC, so the logins fall on the local today.
            DateTime today = DateTime.Today.ToUniversalTime();
            Post("api/consoleEvent", new { EventName = "LOGIN", OperatorId = Ana, Ip = "10.0.0.1", origin = "Desktop", StartTime = today.AddMinutes(1) });
            Post("api/consoleEvent", new { EventName = "LOGOUT", OperatorId = Ana, Ip = "10.0.0.1", origin = "Desktop", StartTime = today.AddMinutes(31) });
            Post("api/consoleEvent", new { EventName = "LOGIN", OperatorId = Ben, Ip = "10.0.0.1", origin = "Desktop", StartTime = today.AddMinutes(46) });
        }

        /// <summary>
        /// Remote(3) is "5550103".
        /// </summary>
        public static string Remote(int call) => "55501" + call.ToString("00");

        public static string Date(DateTime day) => day.ToString("yyyy-MM-dd");

        public static object Filter => new { startTime = Date(Day1), endTime = Date(Day2) };

        // Desktop call: events (name, status, seconds after start, StartRobinConnectionId) with EventType = EventName.
        private void Desktop(int call, string op, string line, DateTime start, params (string name, int status, int at, string robin)[] events)
        {
            foreach (var e in events)
            {
                // Base + call keeps the call ids apart per caller, and the desktop TransferNumber
                // is always 2001.
                Post("api/consoleEvent", new { CallId = Base + call, OperatorId = op, MonitoredNumber = line, EventName = e.name, EventType = e.name, Status = e.status,
                    StartTime = start.AddSeconds(e.at), StartRobinConnectionId = e.robin, RemoteNumber = Remote(call), TransferNumber = "2001",
                    CallingNumber = call == 2 ? line : Remote(call), CalledNumber = call == 2 ? Remote(call) : line });
            }
        }

        // Web call: events (name, status, seconds after start, CallEventType) of a call in the given direction.
        private void Web(int call, string op, int direction, string calling, string called, DateTime start, params (string name, int status, int at, int state)[] events)
        {
            foreach (var e in events)
            {
                // Start and StartTime carry the same time.
                Post("api/V2/consoleEvent", new { CiscoCallId = Base + call, CiscoConnectionId = Base + call, OperatorId = op, EventName = e.name, Status = e.status,
                    CallEventType = e.state, Direction = direction, CallingAddress = calling, CalledAddress = called, TransferNumber = "2002",
                    Start = start.AddSeconds(e.at), StartTime = start.AddSeconds(e.at) });
            }
        }
    }
}
