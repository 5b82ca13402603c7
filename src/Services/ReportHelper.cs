/*
 * Builds the MongoDB filters, time windows, period keys and aggregate figures for call reports
 * from two event collections, ConsoleEvent and ConsoleEventWeb. Both collections are reached
 * through one MongoContext, created in the static constructor and shared by the query methods.
 * Period keys made by CallDateBaseOnGranularity are parsed back into a start and an exclusive end
 * by StartEndFromNonProcessedGranularity, which relies on StartEndFromGranularity and
 * GetFirstDayOfWeek, so the key formats on both sides must stay in step. The duration and count
 * helpers load start and end events for a ReportServiceBase filter and pair them in memory by call
 * and operator or monitored number. They query the database again only for start events left
 * unpaired. The Fill methods upsert one entry per period key into a caller-owned report, so a
 * second call for the same key replaces the entry instead of duplicating it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using valranix.Entities;
using valranix.Entities.Reporting;
using ValraNix.API.Entities;
using ValraNix.API.Entities.Reporting;
using ValraNix.API.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ValraNix.API.Services
{
    public class ReportHelper
    {
        /// <summary>
        /// Single database context used by all static query methods; it is created once in the
        /// static constructor, so every report query reuses the same context instance.
        /// </summary>
        private static MongoContext db = null;
        /// <summary>
        /// Reporting period size; it selects both the window length in StartEndFromGranularity and
        /// the key format in CallDateBaseOnGranularity and its Web variant.
        /// </summary>
        public enum Granularity
        {
            Hour,
            Day,
            Week,
            Month
        }

        /// <summary>
        /// Holds one reporting window; the filters in this class compare with &gt;= Start and &lt;
        /// End, so End acts as an exclusive bound, and StartEndFromGranularity sets End to Start
        /// plus one whole period.
        /// </summary>
        public class StartEnd
        {
            private DateTime start;

            public DateTime Start
            {
                get => start;
                set => start = value;
            }

            private DateTime end;

            public DateTime End
            {
                get => end;
                set => end = value;
            }
        }

        private static IOptions<Settings> settings;
        /// <summary>
        /// Runs once before first use of any static member, so db is ready for every query method;
        /// if it throws, the type fails with TypeInitializationException on every later use in the
        /// process.
        /// </summary>
        static ReportHelper()
        {
            db = new MongoContext();
        }
        /// <summary>
        /// Builds the tenant and operator filters for ConsoleEvent queries. The fixed id string
        /// compared below stands for "no restriction": for the tenant it leaves a filter that
        /// matches any document whose TenantId is a BSON string. All three string arguments must be
        /// non-null because Equals is called on them.
        /// </summary>
        public static void CalculateBaseQueries(out FilterDefinition<ConsoleEvent> tenantQuery, out FilterDefinition<ConsoleEvent> operatorQuery, string groupFilter, string operatorFilter, string tenantId)
        {
            var builder = Builders<ConsoleEvent>.Filter;
            // Default that matches every string TenantId; it is replaced by an exact match unless
            // tenantId is the fixed id.
            tenantQuery = builder.Type(x => x.TenantId, BsonType.String);
            if (!tenantId.Equals("5d2b72fc51f794168414db1d"))
            {
                tenantQuery = builder.Eq(x => x.TenantId, tenantId);
            }

            // Exact operator match is the default and is kept when the group is the fixed id but
            // the operator is a real id.
            operatorQuery = builder.Eq(x => x.OperatorId, operatorFilter);
            // With no group chosen the operator filter is final: either the exact operator or,
            // when the operator is also the fixed id, any string OperatorId.
            if (groupFilter.Equals("5d2b72fc51f794168414db1d"))
            {
                if (operatorFilter.Equals("5d2b72fc51f794168414db1d"))
                {
                    operatorQuery = builder.Type(x => x.OperatorId, BsonType.String);
                }

                return;
            }

            // A real group overrides operatorFilter entirely: the filter becomes OperatorId in the
            // ids of the group's operators, so a group with no operators yields an empty $in list
            // that matches nothing.
            var operators = GroupModel.GetInstance().GetOperatorsInGroupId(groupFilter);

            var ids = new BsonArray();
            foreach (Operator @operator in operators)
            {
                ids.Add(@operator.Id);
            }

            // The field is named by string here, unlike the lambda forms above, so a rename of
            // OperatorId on ConsoleEvent must be mirrored in this literal.
            operatorQuery = builder.In<BsonValue>("OperatorId", ids);
        }

        /// <summary>
        /// Sets the performance counters to their starting values; the maxima start at 0, so they
        /// work as running maxima only for non-negative durations.
        /// </summary>
        public static void InitializeCountersForPerformanceReport(
            out int amountAnswered,
            out int amountAbandoned,
            out int amountAbandonedAfter12,
            out double callDuration,
            out double abandonedWaitDuration,
            out double waitTimeToBeAnswered,
            out double abandWaitMax,
            out double answdWaitMax,
            out double talkOnCallMax)
        {
            amountAnswered = 0;
            amountAbandoned = 0;
            amountAbandonedAfter12 = 0;
            callDuration = 0.0;
            abandonedWaitDuration = 0.0;
            waitTimeToBeAnswered = 0.0;
            abandWaitMax = 0.0;
            answdWaitMax = 0.0;
            talkOnCallMax = 0.0;
        }

        /// <summary>
        /// Sets the traffic counters to their starting values for a new period.
        /// </summary>
        public static void InitializeCountersForTrafficAnalysis(out int incomingCalls,
            out double incomingCallsAvg, out string incomingPeakHour, out int incomingCallsInPeak,
            out double incomingCallDurationAvg, out double incomingCallDurationMin,
            out double incomingCallDurationMax, out double incomingCallsTotalDuration)
        {
            incomingCalls = 0;
            incomingCallsAvg = 0.0;
            incomingPeakHour = "";
            incomingCallsInPeak = 0;
            incomingCallDurationAvg = 0.0;
            // Starts the running minimum at a very large value so the first real call duration,
            // being smaller, replaces it.
            incomingCallDurationMin = 10000000000.0;
            incomingCallDurationMax = 0.0;
            incomingCallsTotalDuration = 0.0;
        }

        /// <summary>
        /// Adds or updates the traffic row for one period key; a period with no incoming calls
        /// writes nothing, which also keeps the averages below from dividing by zero.
        /// </summary>
        public static void FillReportTrafficAnalysis(string callGranularityBefore, int incomingCalls,
            double incomingCallDuration, double incomingCallDurationMax, double incomingCallDurationMin,
            Tuple<string, int> peakPeakHour, ReportTrafficAnalysis finalReport)
        {
            if (incomingCalls == 0)
                return;

            // IncomingCallsAvg divides by 24 whatever the granularity, e.g. 48 calls give 2.0; the
            // duration average is the total duration over the call count, e.g. 300 s over 4 calls
            // gives 75 s.
            var trafficAnalysis = new TrafficAnalysis
            {
                Date = callGranularityBefore,
                IncomingCalls = incomingCalls,
                IncomingCallsAvg = ((double)incomingCalls / 24),
                IncomingCallDurationAvg = (incomingCallDuration / incomingCalls),
                IncomingCallDurationMax = incomingCallDurationMax,
                IncomingCallDurationMin = incomingCallDurationMin,
                IncomingCallsInPeak = peakPeakHour.Item2,
                IncomingPeakHour = peakPeakHour.Item1
            };

            // Rows are keyed by the Date string; an existing row gets every field overwritten with
            // the new values, not summed, so the last fill for a key wins.
            if (finalReport.TrafficAnalysis.Any(d => d.Date.Equals(trafficAnalysis.Date)))
            {
                var existing = finalReport.TrafficAnalysis.Find(c => c.Date.Equals(trafficAnalysis.Date));
                existing.IncomingCalls = trafficAnalysis.IncomingCalls;
                existing.IncomingPeakHour = trafficAnalysis.IncomingPeakHour;
                existing.IncomingCallDurationAvg = trafficAnalysis.IncomingCallDurationAvg;
                existing.IncomingCallsAvg = trafficAnalysis.IncomingCallsAvg;
                existing.IncomingCallDurationMax = trafficAnalysis.IncomingCallDurationMax;
                existing.IncomingCallDurationMin = trafficAnalysis.IncomingCallDurationMin;
                existing.IncomingCallsInPeak = trafficAnalysis.IncomingCallsInPeak;
            }
            else
            {
                finalReport.TrafficAnalysis.Add(trafficAnalysis);
            }
        }

        /// <summary>
        /// Adds or replaces the answered-versus-abandoned summary for one period key in the
        /// caller's list. Totals passed in become averages: abandonedWaitDuration is divided by
        /// amountAbandoned, and callDuration and waitTimeToBeAnswered by amountAnswered, e.g. 600 s
        /// of talk over 4 answered calls gives 150.
        /// </summary>
        public static void FillReportOverall(DateTime start, DateTime endTime,
            string callGranularityBefore,
            double abandWaitMax,
            double abandonedWaitDuration,
            int amountAbandoned,
            int amountAbandonedAfter12,
            int amountAnswered,
            double answdWaitMax,
            double talkOnCallMax,
            double callDuration,
            double waitTimeToBeAnswered,
            List<ReportOverallAnsweredVsAbandoned> finalReport)
        {
            // A period with neither answered nor abandoned calls adds no entry.
            if (amountAnswered == 0 && amountAbandoned == 0)
                return;
            ReportOverallAnsweredVsAbandoned periodAnswerdVsAbandoned =
                new ReportOverallAnsweredVsAbandoned() { Date = callGranularityBefore };

            SummaryAnswdVsAband summaryAnswdVsAband = new SummaryAnswdVsAband()
            {
                StartTime = start,
                EndTime = endTime,
                AbandWaitMax = abandWaitMax,
                AbandonedWaitDuration = abandonedWaitDuration / amountAbandoned,
                AmountAbandoned = amountAbandoned,
                AmountAbandonedAfter12 = amountAbandonedAfter12,
                AmountAnswered = amountAnswered,
                AnswdWaitMax = answdWaitMax,
                TalkOnCallMax = talkOnCallMax,
                CallDuration = callDuration / amountAnswered,
                WaitTimeToBeAnswered = waitTimeToBeAnswered / amountAnswered
            };
            periodAnswerdVsAbandoned.SummaryAnswdVsAband = summaryAnswdVsAband;

            // Matching is by the Date string; an existing period only has its summary object
            // swapped, keeping the same list entry.
            if (finalReport.Any(c => c.Date.Equals(periodAnswerdVsAbandoned.Date)))
            {
                var period = finalReport.Find(c => c.Date.Equals(periodAnswerdVsAbandoned.Date));
                period.SummaryAnswdVsAband = periodAnswerdVsAbandoned.SummaryAnswdVsAband;
            }
            else
            {
                finalReport.Add(periodAnswerdVsAbandoned);
            }
        }

        /// <summary>
        /// Turns period parts into a window whose End is Start plus one period. Text is parsed with
        /// Convert.ToDateTime, i.e. by the current culture, from "year-month-day hour:00:00" style
        /// strings; parts a granularity ignores may be passed as empty strings.
        /// </summary>
        public static StartEnd StartEndFromGranularity(
            ReportHelper.Granularity granularity,
            string year,
            string month,
            string day,
            string hour,
            string week)
        {
            // These values are placeholders; every branch below assigns both.
            DateTime end = DateTime.Now;
            DateTime start = DateTime.Now;
            if (granularity.Equals(ReportHelper.Granularity.Hour))
            {
                // Hour: for hour "14" the window runs from 14:00 to 15:00 of that day.
                start = Convert.ToDateTime(year + "-" + month + "-" + day + " " + hour + ":00:00");
                end = start.AddHours(1);
            }
            else if (granularity.Equals(ReportHelper.Granularity.Day))
            {
                start = Convert.ToDateTime(year + "-" + month + "-" + day);
                end = start.AddHours(24);
            }
            else if (granularity.Equals(ReportHelper.Granularity.Week))
            {
                // Week: the window starts on the Monday that GetFirstDayOfWeek computes from the
                // year and week number and lasts seven days.
                start = GetFirstDayOfWeek(int.Parse(year), int.Parse(week));
                end = start.AddDays(7);
            }
            else if (granularity.Equals(ReportHelper.Granularity.Month))
            {
                // Month: starts at day 01, midnight; AddMonths(1) lands on the first day of the
                // next month, so DateTime handles the differing month lengths.
                start = Convert.ToDateTime(year + "-" + month + "-01" + " " + "00:00:00");
                start = Convert.ToDateTime(start);
                end = start.AddMonths(1);
            }
            else
            {
                // Any other value falls back to an hour-based start with a 24-hour window, which
                // needs all of year, month, day and hour.
                start = Convert.ToDateTime(year + "-" + month + "-" + day + " " + hour + ":00:00");
                end = start.AddHours(24);
            }

            return new StartEnd() {Start = start, End = end};
        }
        /// <summary>
        /// Returns the items from offset to offset+max-1 in list order. GetRange throws when that
        /// range runs past the end, and the catch then returns everything from offset onward, e.g.
        /// 7 items with offset 5 and max 5 yield items 5 and 6. TotalItems is the full list count.
        /// </summary>
        public static Page<ReportCallByOperator> Paginate(int offset, int max, List<ReportCallByOperator> callByOperators)
        {
            Page<ReportCallByOperator> page = new Page<ReportCallByOperator>();

            int count = callByOperators.Count;

            if (count > 0)
            {
                try
                {
                    page.Items = callByOperators.GetRange(offset, max);
                }
                catch (Exception)
                {
                    page.Items = callByOperators.Skip(offset).ToList();
                }
            }
            else
            {
                // An empty list is assigned as the page's item list itself, not a copy.
                page.Items = callByOperators;
            }
            page.TotalItems = callByOperators.Count;
            return page;
        }
        /// <summary>
        /// Pages from the end of the list, so offset 0 gives the last max items in their original
        /// order. With 10 items and max 3: offset 0 skips 7 and takes 3 (items 7 to 9); offset 3
        /// skips 4 and takes 3 (items 4 to 6); offset 9 skips 0 and takes min(3,1)=1 (item 0).
        /// </summary>
        public static Page<ReportCallByOperator> ReversePagination(int offset, int max, List<ReportCallByOperator> callByOperators)
        {
            Page<ReportCallByOperator> page;
            var skipped = callByOperators.Skip(Math.Max(0, callByOperators.Count - offset - max)).Take(Math.Min(max, callByOperators.Count - offset));
            page = new Page<ReportCallByOperator>();
            page.Items = skipped.ToList();
            page.TotalItems = callByOperators.Count;

            return page;
        }

        /// <summary>
        /// Same end-first paging as the ReportCallByOperator overload, applied to group emergency
        /// rows.
        /// </summary>
        public static Page<ReportEmergencyCallByGroup> ReversePagination(int offset, int max, List<ReportEmergencyCallByGroup> emergencyCallByGroups)
        {
            Page<ReportEmergencyCallByGroup> page;
            var skipped = emergencyCallByGroups.Skip(Math.Max(0, emergencyCallByGroups.Count - offset - max)).Take(Math.Min(max, emergencyCallByGroups.Count - offset));
            page = new Page<ReportEmergencyCallByGroup>();
            page.Items = skipped.ToList();
            page.TotalItems = emergencyCallByGroups.Count;

            return page;
        }

        /// <summary>
        /// Classifies one call from its events and sets Direction and, except for missed calls,
        /// Duration in seconds from the call's start to the call-ended event. No ringing event
        /// means outgoing; ringing without talking means missed. evtCallEnded and call must be
        /// non-null whenever the ringing event exists with a talking event, or is absent.
        /// </summary>
        public static void CalculateStatus(ConsoleEvent evtLineRinging, ConsoleEvent evtConnTalking,
            ReportCallByOperator callByOperator, ConsoleEvent evtCallEnded, ConsoleEvent call)
        {
            if (evtLineRinging == null)
            {
                callByOperator.Direction = CallDirection.Outgoing.ToString();
                callByOperator.Duration = evtCallEnded.StartTime.Subtract(call.StartTime).TotalSeconds;
            }
            else if (evtConnTalking == null)
            {
                callByOperator.Direction = CallDirection.Missed.ToString();
            }
            else
            {
                // With both events present, ringing at or after talking counts as outgoing,
                // otherwise incoming; equal ticks go to outgoing.
                callByOperator.Direction = (evtLineRinging.StartTime.Ticks >= evtConnTalking.StartTime.Ticks)
                    ? CallDirection.Outgoing.ToString()
                    : CallDirection.Incoming.ToString();
                callByOperator.Duration = evtCallEnded.StartTime.Subtract(call.StartTime).TotalSeconds;
            }

            if (callByOperator.Duration < 0)
            {
                Console.Write("error");
            }
        }

        /// <summary>
        /// Returns the Monday that starts the given week number, counting from the Thursday found
        /// from January 1. daysOffset ranges from -2 to 4, since Thursday is 4 and DayOfWeek runs
        /// from 0 to 6.
        /// </summary>
        private static DateTime GetFirstDayOfWeek(int year, int weekOfYear)
        {
            DateTime jan1 = new DateTime(year, 1, 1);
            int daysOffset = DayOfWeek.Thursday - jan1.DayOfWeek;

            // Use first Thursday in January to get first week of the year as
            // it will never be in Week 52/53
            DateTime firstThursday = jan1.AddDays(daysOffset);
            var cal = CultureInfo.CurrentCulture.Calendar;
            int firstWeek = cal.GetWeekOfYear(firstThursday, System.Globalization.CalendarWeekRule.FirstFourDayWeek,
                DayOfWeek.Monday);

            int weekNum = weekOfYear;
            // When the current culture's calendar, asked with FirstFourDayWeek and Monday, puts
            // that Thursday in week 1, week 1 must map to a zero offset, so the number drops by
            // one; e.g. week 3 becomes 2 and adds 14 days.
            if (firstWeek <= 1)
            {
                weekNum -= 1;
            }

            // Subtracting 3 days moves from the Thursday back to the Monday of the same week.
            var result = firstThursday.AddDays(weekNum * 7);
            return result.AddDays(-3);
        }

        /// <summary>
        /// Builds the period key for a ConsoleEvent without zero padding: Month "Y-M", Day "Y-M-D",
        /// Hour "Y-M-D:Hh", Week "Y-M-weekN". StartEndFromNonProcessedGranularity parses these
        /// exact shapes back, so a format change must be made in both. "Error" remains only for an
        /// enum value outside the four named ones.
        /// </summary>
        public static string CallDateBaseOnGranularity(ReportHelper.Granularity granularity,
            ConsoleEvent call)
        {
            string date = "Error";
            if (granularity.Equals(ReportHelper.Granularity.Month))
            {
                date = call.StartTime.Year + "-" + call.StartTime.Month;
            }

            if (granularity.Equals(ReportHelper.Granularity.Day))
            {
                date = call.StartTime.Year + "-" + call.StartTime.Month + "-" + call.StartTime.Day;
            }

            if (granularity.Equals(ReportHelper.Granularity.Hour))
            {
                date = call.StartTime.Year + "-" + call.StartTime.Month + "-" + call.StartTime.Day + ":" +
                       call.StartTime.Hour + "h";
            }

            if (!granularity.Equals(ReportHelper.Granularity.Week))
                return date;
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The week number comes from the current culture's CalendarWeekRule and
            // FirstDayOfWeek.
            int weekNum = culture.Calendar.GetWeekOfYear(call.StartTime, culture.DateTimeFormat.CalendarWeekRule,
                culture.DateTimeFormat.FirstDayOfWeek);
            // The month in a week key is the call's own month, so the days of one week that span
            // two months produce two keys with the same week number.
            date = call.StartTime.Year + "-" + call.StartTime.Month + "-" + "week" + weekNum;
            return date;
        }

        /// <summary>
        /// Same key scheme for ConsoleEventWeb using its Start, but with "/" separators and a space
        /// before the hour ("Y/M/D Hh", "Y/M/weekN"); these strings never equal the ConsoleEvent
        /// keys, so the two kinds do not match by Date.
        /// </summary>
        public static string CallDateBaseOnGranularityWeb(ReportHelper.Granularity granularity,
            ConsoleEventWeb call)
        {
            string date = "Error";
            if (granularity.Equals(ReportHelper.Granularity.Month))
            {
                date = call.Start.Year + "/" + call.Start.Month;
            }

            if (granularity.Equals(ReportHelper.Granularity.Day))
            {
                date = call.Start.Year + "/" + call.Start.Month + "/" + call.Start.Day;
            }

            if (granularity.Equals(ReportHelper.Granularity.Hour))
            {
                date = call.Start.Year + "/" + call.Start.Month + "/" + call.Start.Day + " " +
                       call.Start.Hour + "h";
            }

            if (!granularity.Equals(ReportHelper.Granularity.Week))
                return date;
            CultureInfo culture = CultureInfo.CurrentCulture;
            int weekNum = culture.Calendar.GetWeekOfYear(call.Start, culture.DateTimeFormat.CalendarWeekRule,
                culture.DateTimeFormat.FirstDayOfWeek);
            date = call.Start.Year + "/" + call.Start.Month + "/" + "week" + weekNum;
            return date;
        }


        /// <summary>
        /// Builds one call-trend row for a period key. The start_ and end_ arguments are
        /// overwritten from callGranularityBefore before use. Average hold runs from EvtCallHeld to
        /// the following EvtConnTalking; the parked count combines ORIGINATED console events in the
        /// window with web ROBIN_CONNECTION calls; the other amounts are copied through unchanged.
        /// </summary>
        public static NumberOfCallsByTime GenerateCallTrendsReportElement(ReportServiceBase reportServiceBase,
            Granularity granularity, DateTime start_, DateTime end_, string callGranularityBefore,
            string tenantId, string operatorFilter, string groupFilter,
            int amountOfCalls, int amountOfHold, int amountOfTransferred,
            int amountOfConsultTransferred)
        {
            List<CallType> callTypeTransfereds =
                new List<CallType>();
            callTypeTransfereds.Add(CallType.EvtCallHeld);

            // Recomputes the window from the key, so the hold average and both event queries use
            // the period the key names.
            StartEndFromNonProcessedGranularity(granularity, out start_, out end_, callGranularityBefore);

            var callHold = GetCallTypeAvgByStartEndEvent(tenantId, callTypeTransfereds,
                CallType.EvtConnTalking, start_, end_,
                operatorFilter, groupFilter);

            var builder = Builders<ConsoleEvent>.Filter;
            FilterDefinition<ConsoleEvent> filter = reportServiceBase.baseFilter &
                                                    builder.Eq(x => x.EventType, "ORIGINATED");
            // Loads every ORIGINATED event matching the base filter, sorted, then keeps only those
            // in [start_, end_) in memory.
            var queryEvents = db.ConsoleEvent.Find(filter)
                .SortBy(e => e.StartTime).ToList()
                .FindAll(c => (c.StartTime >= start_ && c.StartTime < end_));

            var bsonArray = new BsonArray();
            foreach (var auxConsoleEvent in queryEvents)
            {
                bsonArray.Add(auxConsoleEvent.Id);
            }

            var builderWeb = Builders<ConsoleEventWeb>.Filter;
            // Web connection events whose Id equals an ORIGINATED event's Id are excluded, so an
            // event already counted from ConsoleEvent by Id is not counted again.
            FilterDefinition<ConsoleEventWeb> filterWeb = reportServiceBase.baseFilterWeb &
                                                          builderWeb.Eq(x => x.EventType, "ROBIN_CONNECTION") &
                                                          !builderWeb.In<BsonValue>("Id", bsonArray);
            var queryEventsWeb = db.ConsoleEventWeb.Find(filterWeb)
                .SortBy(e => e.Start).ToList().FindAll(c =>
                    (c.Start >= start_ && c.Start < end_));
            // Several web events can share a CiscoCallId; keeping the first per id counts one per
            // call, e.g. 5 events over 2 ids count as 2.
            var queryEventsByGroup =
                queryEventsWeb.GroupBy(c => c.CiscoCallId).Select(sequence => sequence.First()).ToList();

            var amountOfParked = queryEvents.Count + queryEventsByGroup.Count;

            return new NumberOfCallsByTime()
            {
                AmountOfCalls = amountOfCalls,
                AmountOfHold = amountOfHold,
                AmountOfParked = amountOfParked,
                AmountOfTransferred = amountOfTransferred,
                AmountOfConsultTransferred =
                    amountOfConsultTransferred,
                AvgHold = callHold,
                Time = callGranularityBefore
            };
        }


        /// <summary>
        /// Parses a period key from CallDateBaseOnGranularity into start_ and an exclusive end_.
        /// Day and Hour keys are parsed directly; Week and Month keys are split and passed to
        /// StartEndFromGranularity. Any granularity other than Day, Week or Month is read as an
        /// Hour key.
        /// </summary>
        public static void StartEndFromNonProcessedGranularity(Granularity granularity, out DateTime start_,
            out DateTime end_,
            string callGranularityBefore)
        {
            string[] yearAndMonth;
            string year;
            DateTime end;
            DateTime start;
            if (granularity.Equals(ReportHelper.Granularity.Day))
            {
                start = System.DateTime.Parse(callGranularityBefore);
                // Date drops any time part, so the window runs from midnight for 24 hours.
                start = start.Date;
                start_ = start;
                end = System.DateTime.Parse(callGranularityBefore);
                end = end.Date;
                end_ = end.AddHours(24);
                return;
            }

            if (granularity.Equals(ReportHelper.Granularity.Week))
            {
                // "Y-M-weekN" splits into "Y-M-" and "N"; only the year and the week number are
                // used, and the month is discarded.
                string[] week_aux = callGranularityBefore.Split("week");
                string[] yearOfWeek = week_aux[0].Split('-');
                year = yearOfWeek[0];
                var startEnd_ = StartEndFromGranularity(granularity, year, "", "", "", week_aux[1]);
                start_ = startEnd_.Start;
                end_ = startEnd_.End;
                return;
            }

            if (!granularity.Equals(ReportHelper.Granularity.Month))
            {
                // Turns "Y-M-D:Hh" into "Y-M-D H:00", e.g. hour 14 becomes "14:00", and opens a
                // one-hour window from there.
                start = System.DateTime.Parse(callGranularityBefore.Replace(":", " ").Replace("h", ":00"));
                start_ = start;
                end_ = start.AddHours(1);
                return;
            }

            // "Y-M" splits into year and month; StartEndFromGranularity supplies day 01.
            yearAndMonth = callGranularityBefore.Split('-');
            var startEnd = StartEndFromGranularity(granularity, yearAndMonth[0], yearAndMonth[1], "", "", "");
            start_ = startEnd.Start;
            end_ = startEnd.End;
        }

        /// <summary>
        /// Counts start events of startEvent that have a matching end event and divides the count
        /// by a fixed number per granularity: 24 for Hour, 30 for Day and Month, 12 for Week, e.g.
        /// 60 matched starts at Day give 2. ConsoleEvent data is used unless eventType is
        /// "ROBIN_CONNECTION", which switches to ConsoleEventWeb. The count is a float, widened to
        /// double on return.
        /// </summary>
        public static double GetTotalAvgByType(CallType startEvent, CallType endEvent,
            DateTime start, DateTime end,
            Granularity granularity,
            string operatorFilter, string groupFilter,
            string tenantId,
            string eventType, IOptions<Settings> settings)
        {
            var reportServiceBase = new ReportServiceBase(tenantId, operatorFilter, groupFilter, start, end);
            var builder = Builders<ConsoleEvent>.Filter;
            FilterDefinition<ConsoleEvent> robinConnection;
            // For EvtCallActive starts, StartRobinConnectionId must be non-null; for other types
            // it must be stored as a BSON string. The same rule is applied to the end events.
            robinConnection = startEvent.ToString().Equals(CallType.EvtCallActive.ToString())
                ? builder.Ne<BsonNull>("StartRobinConnectionId",
                    MongoDB.Bson.BsonNull.Value)
                : builder.Type(x => x.StartRobinConnectionId, BsonType.String);
            FilterDefinition<ConsoleEvent> eventTypeFilter;
            eventTypeFilter = builder.Eq(x => x.EventType, startEvent.ToString());
            float avg = 0;
            float avgByDay = 0;
            if (!("ROBIN_CONNECTION").Equals(eventType))
            {
                var filter1 = reportServiceBase.baseFilter & eventTypeFilter & robinConnection;
                var filter2EventType = builder.Eq(x => x.EventType, endEvent.ToString());

                // Both event lists are loaded once and paired in memory; the database is queried
                // again only for a start with no later end event of the same CallId and
                // MonitoredNumber.
                var queryEvt1 = db.ConsoleEvent.Find(filter1).SortBy(e => e.StartTime).ToList();

                var queryEvt2 = db.ConsoleEvent.Find(reportServiceBase.baseFilter & filter2EventType & robinConnection)
                    .SortBy(e => e.StartTime).ToList();

                foreach (var c1 in queryEvt1)
                {
                    List<ConsoleEvent> result =
                        queryEvt2.FindAll(c =>
                            c.CallId == c1.CallId && c.MonitoredNumber == c1.MonitoredNumber &&
                            c.StartTime > c1.StartTime);
                    // For an unpaired start, a removed, disconnected or invalid event for the same
                    // call and operator between the start and end leaves result empty, so the
                    // start is not counted; only when none exists does an ended or invalid event
                    // make it count.
                    if (result.Count == 0)
                    {
                        var query =
                            db.ConsoleEvent.Find(builder.And(builder.Gte(x => x.StartTime, c1.StartTime),
                                builder.Lt(x => x.StartTime, end),
                                builder.Eq(x => x.CallId, c1.CallId),
                                builder.Eq(x => x.OperatorId, c1.OperatorId),
                                builder.Or(
                                    builder.Eq(x => x.EventType, CallType.EvtConnRemoved.ToString()),
                                    builder.Eq(x => x.EventType, CallType.EvtConnDisconnected.ToString()),
                                    builder.Eq(x => x.EventType, CallType.EvtCallInvalid.ToString())
                                ))).SortBy(e => e.StartTime).ToList();
                        if (query.Count == 0)
                        {
                            result = db.ConsoleEvent.Find(builder.And(builder.Gte(x => x.StartTime, c1.StartTime),
                                builder.Lt(x => x.StartTime, end),
                                builder.Eq(x => x.CallId, c1.CallId),
                                builder.Eq(x => x.OperatorId, c1.OperatorId),
                                builder.Or(
                                    builder.Eq(x => x.EventType, CallType.EvtCallEnded.ToString()),
                                    builder.Eq(x => x.EventType, CallType.EvtCallInvalid.ToString())
                                ))).SortBy(e => e.StartTime).ToList();
                        }
                    }

                    if (result.Count != 0)
                    {
                        avg = avg + 1;
                    }
                }


                // The divisor depends only on the granularity, not on the actual length of the
                // window.
                if (granularity.Equals(Granularity.Hour))
                {
                    avgByDay = avg / 24;
                }
                else if (granularity.Equals(Granularity.Day))
                {
                    avgByDay = avg / 30;
                }
                else if (granularity.Equals(Granularity.Week))
                {
                    avgByDay = avg / 12;
                }
                else if (granularity.Equals(Granularity.Month))
                {
                    avgByDay = avg / 30;
                }

                return avgByDay;
            }


            var builderWeb = Builders<ConsoleEventWeb>.Filter;
            var filter_ = builderWeb.Eq(x => x.EventType, startEvent.ToString());
            var queryWeb = db.ConsoleEventWeb.Find(reportServiceBase.baseFilterWeb & filter_).SortBy(e => e.Start)
                .ToList();
            var filter2 = builderWeb.Eq(x => x.EventType, endEvent.ToString());

            var queryWeb2 = db.ConsoleEventWeb.Find(reportServiceBase.baseFilterWeb & filter2).SortBy(e => e.Start)
                .ToList();
            // Web events are paired by CiscoCallId and OperatorId instead of CallId and
            // MonitoredNumber.
            foreach (var c1 in queryWeb)
            {
                List<ConsoleEventWeb> result =
                    queryWeb2.FindAll(c =>
                        c.CiscoCallId == c1.CiscoCallId &&
                        c.OperatorId == c1.OperatorId && c.Start > c1.Start);
                if (result.Count == 0)
                {
                    // The fallback lookups for an unpaired web start search only CALL_ENDED events
                    // of the same call and operator between that start and end.
                    var query3 =
                        db.ConsoleEventWeb.Find(builderWeb.And(builderWeb.Gte(x => x.Start, c1.Start),
                            builderWeb.Lt(x => x.Start, end),
                            builderWeb.Eq(x => x.CiscoCallId, c1.CiscoCallId),
                            builderWeb.Eq(x => x.EventType, CallType.CALL_ENDED.ToString()),
                            builderWeb.Eq(x => x.OperatorId, c1.OperatorId))).SortBy(e => e.Start).ToList();
                    if (query3.Count == 0)
                    {
                        result = db.ConsoleEventWeb.Find(builderWeb.And(builderWeb.Gte(x => x.Start, c1.Start),
                            builderWeb.Lt(x => x.Start, end),
                            builderWeb.Eq(x => x.EventType, CallType.CALL_ENDED.ToString()),
                            builderWeb.Eq(x => x.CiscoCallId, c1.CiscoCallId),
                            builderWeb.Eq(x => x.OperatorId, c1.OperatorId))).SortBy(e => e.Start).ToList();
                    }
                }

                if (result.Count != 0)
                {
                    avg = avg + 1;
                }
            }

            // Same divisors as the ConsoleEvent branch.
            if (granularity.Equals(Granularity.Hour))
            {
                avgByDay = avg / 24;
            }
            else if (granularity.Equals(Granularity.Day))
            {
                avgByDay = avg / 30;
            }
            else if (granularity.Equals(Granularity.Week))
            {
                avgByDay = avg / 12;
            }
            else if (granularity.Equals(Granularity.Month))
            {
                avgByDay = avg / 30;
            }

            return avgByDay;
        }

        /// <summary>
        /// Average seconds from each start event to its matching end events. Only the first two
        /// entries of startEvents are used, and the list must hold at least one. Each later end
        /// event with the same CallId and MonitoredNumber adds one sample, so a start with ends 10
        /// s and 30 s later adds two samples averaging 20. Returns 0 when no pair is found.
        /// </summary>
        public static double GetCallTypeAvgByStartEndEvent(string tenantId, List<CallType> startEvents,
            CallType endEvent, DateTime start, DateTime end,
            string operatorFilter, string groupFilter)
        {
            var builder = Builders<ConsoleEvent>.Filter;
            FilterDefinition<ConsoleEvent> eventTypeFilter;
            if (startEvents.Count > 1)
            {
                eventTypeFilter = builder.Or(builder.Eq(x => x.EventType, startEvents[0].ToString()),
                    builder.Eq(x => x.EventType, startEvents[1].ToString()));
            }
            else
            {
                eventTypeFilter = builder.Eq(x => x.EventType, startEvents[0].ToString());
            }

            FilterDefinition<ConsoleEvent> robinConnection;

            var reportServiceBase = new ReportServiceBase(tenantId, operatorFilter, groupFilter, start, end);

            // Only the first start type decides the StartRobinConnectionId rule: non-null for
            // EvtCallActive, else a BSON string value.
            robinConnection = startEvents[0].ToString().Equals(CallType.EvtCallActive.ToString())
                ? builder.Ne<string>("StartRobinConnectionId", null)
                : builder.Type(x => x.StartRobinConnectionId, BsonType.String);

            var result = db.ConsoleEvent.Find(
                    builder.And(
                        reportServiceBase.baseFilter,
                        eventTypeFilter,
                        robinConnection))
                .SortBy(e => e.StartTime).ToList();
            var resultEnd = db.ConsoleEvent.Find(
                    builder.And(
                        reportServiceBase.baseFilter,
                        builder.Eq(x => x.EventType, endEvent.ToString())))
                .SortBy(e => e.StartTime).ToList();
            List<double> times = new List<double>();
            double avg = 0;
            foreach (var startedEvent in result)
            {
                var endedEvents = resultEnd.FindAll(c =>
                    c.CallId == startedEvent.CallId && c.MonitoredNumber == startedEvent.MonitoredNumber &&
                    c.StartTime > startedEvent.StartTime);
                // For an unpaired start, a removed, disconnected or invalid event for the same
                // call and operator before end leaves it with no samples; only when none exists is
                // an ended or invalid event used as its end.
                if (endedEvents.Count == 0)
                {
                    var resultRemoved = db.ConsoleEvent
                        .Find(builder.And(
                            builder.Gte(x => x.StartTime, startedEvent.StartTime),
                            builder.Lt(x => x.StartTime, end),
                            builder.Eq(x => x.CallId, startedEvent.CallId),
                            builder.Eq(x => x.OperatorId, startedEvent.OperatorId),
                            builder.Or(builder.Eq(x => x.EventType, CallType.EvtConnRemoved.ToString()),
                                builder.Eq(x => x.EventType, CallType.EvtConnDisconnected.ToString()),
                                builder.Eq(x => x.EventType, CallType.EvtCallInvalid.ToString())
                            ))).SortBy(e => e.StartTime).ToList();
                    if (resultRemoved.Count == 0)
                    {
                        endedEvents = db.ConsoleEvent
                            .Find(builder.And(
                                builder.Gte(x => x.StartTime, startedEvent.StartTime),
                                builder.Lt(x => x.StartTime, end),
                                builder.Eq(x => x.CallId, startedEvent.CallId),
                                builder.Eq(x => x.OperatorId, startedEvent.OperatorId),
                                builder.Or(builder.Eq(x => x.EventType, CallType.EvtCallEnded.ToString()),
                                    builder.Eq(x => x.EventType, CallType.EvtCallInvalid.ToString())
                                ))).SortBy(e => e.StartTime).ToList();
                    }
                }

                foreach (var endedEvent in endedEvents)
                {
                    // The fallback query uses Gte, so it can return an event at the very same
                    // instant; this check keeps such zero gaps out of the samples.
                    if (endedEvent.StartTime > startedEvent.StartTime)
                    {
                        DateTime startTime = endedEvent.StartTime;
                        TimeSpan timeSpan = startTime - startedEvent.StartTime;
                        double holdingsecs = timeSpan.TotalSeconds;
                        times.Add(holdingsecs);
                        avg += holdingsecs;
                    }
                }
            }

            // Dividing only when samples exist keeps the result at 0 instead of NaN.
            if (times.Count > 0)
            {
                avg = avg / times.Count;
            }

            return avg;
        }

        /// <summary>
        /// Average seconds from each CALL_HELD web event to later CALL_ENDED events of the same
        /// CiscoCallId and operator within the base web filter; each pair adds one sample, and the
        /// result is 0 without samples. The end argument bounds only the fallback lookups.
        /// </summary>
        public static double GetCallHoldAvgByStartEndEventWeb(DateTime start, DateTime end,
            ReportServiceBase reportServiceBase)
        {
            var builder = Builders<ConsoleEventWeb>.Filter;
            var result = db.ConsoleEventWeb
                .Find(
                    reportServiceBase.baseFilterWeb & builder.Eq(x => x.EventType,
                        CallType.CALL_HELD.ToString()))
                .SortBy(e => e.Start).ToList();
            var resultEnd = db.ConsoleEventWeb
                .Find(
                    reportServiceBase.baseFilterWeb & builder.Eq(x => x.EventType,
                        CallType.CALL_ENDED.ToString()))
                .SortBy(e => e.Start).ToList();
            List<double> times = new List<double>();
            double avg = 0;
            foreach (var startedEvent in result)
            {
                var endedEvents = resultEnd.FindAll(c => c.CiscoCallId == startedEvent.CiscoCallId &&
                                                        c.OperatorId == startedEvent.OperatorId &&
                                                        c.Start > startedEvent.Start);
                // For an unpaired held event, CALL_HELD events of the same call and operator from
                // this start up to end are looked up first, and CALL_ENDED events are queried
                // directly only when none is found.
                if (endedEvents.Count == 0)
                {
                    var resultHeld = db.ConsoleEventWeb
                        .Find(builder.And(
                            builder.Gte(x => x.Start, startedEvent.Start),
                            builder.Lt(x => x.Start, end),
                            builder.Eq(x => x.CiscoCallId, startedEvent.CiscoCallId),
                            builder.Eq(x => x.EventType, CallType.CALL_HELD.ToString()),
                            builder.Eq(x => x.OperatorId, startedEvent.OperatorId))).SortBy(e => e.Start).ToList();
                    if (resultHeld.Count == 0)
                    {
                        endedEvents = db.ConsoleEventWeb
                            .Find(builder.And(
                                builder.Gte(x => x.Start, startedEvent.Start),
                                builder.Lt(x => x.Start, end),
                                builder.Eq(x => x.EventType, CallType.CALL_ENDED.ToString()),
                                builder.Eq(x => x.CiscoCallId, startedEvent.CiscoCallId),
                                builder.Eq(x => x.OperatorId, startedEvent.OperatorId))).SortBy(e => e.Start).ToList();
                    }
                }

                foreach (var endedEvent in endedEvents)
                {
                    if (endedEvent.Start > startedEvent.Start)
                    {
                        DateTime startTime = endedEvent.Start;
                        TimeSpan timeSpan = startTime - startedEvent.Start;
                        var holdingsecs = timeSpan.TotalSeconds;
                        times.Add(holdingsecs);
                        avg += holdingsecs;
                    }
                }
            }

            if (times.Count > 0)
            {
                avg = avg / times.Count;
            }

            return avg;
        }

        /// <summary>
        /// Adds to amountOfTransferred for one call. When transTransResult has events, its count is
        /// divided by its number of distinct monitored numbers, e.g. 6 events over 3 numbers add 2,
        /// and the method returns at once. Otherwise a non-empty transTermConnSelectChanged adds
        /// exactly 1.
        /// </summary>
        public static void AmountOfTransferred(List<ConsoleEvent> transTransResult, ref int amountOfTransferred,
            List<ConsoleEvent> consultTrans, List<ConsoleEvent> transTermConnSelectChanged,
            List<ConsoleEvent> transferredByTermConnSelectChanged, List<ConsoleEvent> hold,
            ref int amountOfConsultTransferred, ref int amountOfHold)
        {
            int operatorSize;
            int size = transTransResult.Count;
            if (size > 0)
            {
                var monitoredNumbers = transTransResult.Select(c => c.MonitoredNumber).Distinct();
                operatorSize = transTransResult.Count / monitoredNumbers.Count();
                amountOfTransferred = amountOfTransferred + operatorSize;
                return;
            }

            if (transTermConnSelectChanged.Count > 0)
            {
                var distinctTrans =
                    transferredByTermConnSelectChanged.Select(c => c.MonitoredNumber).Distinct();
                int amountOfTransferredRepeatedByOperator =
                    transferredByTermConnSelectChanged.Count / distinctTrans.Count();
                amountOfTransferred = amountOfTransferred + 1;
            }
        }
        /// <summary>
        /// True when any processed entry's Id equals callId; an empty list gives false.
        /// </summary>
        public static bool CallAlreadyProcessedByWeb(List<CallTypeInGranularity> processedCalls, int callId)
        {
            return processedCalls.Any(c => c.Id.Equals(callId));
        }
    }
}
