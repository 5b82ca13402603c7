/*
 * Serves the api/report endpoints, which build call, operator and login reports for the tenant
 * named in the caller's Token. Each action reads that Token from the request header and turns
 * route or body date strings into a UTC window. It then passes the work to a new ReportService or
 * to a singleton model obtained through GetInstance(). GetStartAndEnd is the shared helper that
 * turns a Range and two optional date strings into that window. GetCallsReportVS2 and
 * GetCallsByOperatorVS2 also combine records already stored in a model with data fetched through
 * ReportService. Bad enum route values, and several service failures, are logged through log4net
 * and returned as 400 with a short text.
 */
using System;
using valranix;
using System.Linq;
using System.Diagnostics;
using valranix.Entities;
using valranix.Entities.Reporting;
using ValraNix.API.Services;
using System.Collections.Generic;
using ValraNix.API.Entities;
using valranix.ServiceSoap.EAgent;
using ValraNix.API.Models;
using ValraNix.API.Services.security;
using log4net;
using Microsoft.AspNetCore.Http;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using ValraNix.API.Entities.Reporting;
using Range = ValraNix.API.Services.Range;

namespace ValraNix.API.Controllers {
    /// <summary>
    /// Every action first calls GetTokenFromHeader and scopes its query to token.TenantId. The
    /// super-administrator tenant may instead pass one literal tenantFilter value, which then
    /// replaces the tenant id.
    /// </summary>
    public class ReportController : BaseController {
        /// <summary>
        /// One logger, named after this type, is shared by all actions and by the static helpers
        /// below.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns how many clients use each client version in the caller's tenant. The count comes
        /// entirely from ClientVersionModel.
        /// </summary>
        [Route("api/report/clientversionamount")]
        [HttpGet]
        public IActionResult GetGroup() {
            log.Debug("obteniendo datos: Entro en api/report/callsbyhour/");
            Token token = GetTokenFromHeader();

            var clientVersionList = new List<ReportClientVersion>();

            // Any exception from the model is logged with its stack trace and returned as 400 with
            // the text "Internal Server Error", not as a 500.
            try {
                clientVersionList = ClientVersionModel.GetInstance().AmountClientVersionUsed(token.TenantId);
            } catch (Exception e) {
                log.Error("Error getting client version List: " + e.ToString());
                return BadRequest("Internal Server Error");
            }

            return Ok(clientVersionList);
        }


        /// <summary>
        /// Returns only a total count of logged-in users for the tenant, wrapped in
        /// ReportLoggedInUsers. The LoggedInOperators list is left unset on this route.
        /// </summary>
        [Route("api/report/totalamountloggedusers")]
        [HttpGet]
        public IActionResult GetLoggedUsers() {
            log.Debug("obteniendo datos: Entro en api/report/GetLoggedUsers/");
            Token token = GetTokenFromHeader();

            int amount = 0;

            try {
                amount = ConsoleEventModel.GetInstance().GetLoggedUsers(token.TenantId);
            } catch (Exception e) {
                log.Error("Error getting login users in console event model: " + e.ToString());
                return BadRequest("Internal Server Error");
            }

            var result = new ReportLoggedInUsers();

            result.TotalAmount = amount;

            return Ok(result);
        }


        /// <summary>
        /// Lists operators who logged in inside the body's date range. Each login is paired with
        /// its matching logout, if one exists, and a session duration in seconds is computed for
        /// it.
        /// </summary>
        [Route("api/report/loggedopeartors/{groupFilter}/{operatorFilter}")]
        [HttpPost]
        public IActionResult GetLoggedUsers(string groupFilter, string operatorFilter, [FromBody] ReportFilter reportFilter) {
            log.Debug("obteniendo datos: Entro en api/report/loggedopeartors/");
            Token tenant = GetTokenFromHeader();


            DateTime startTime = new DateTime() ;
            DateTime endTime = new DateTime();

            // Both body strings are parsed, shifted to UTC, and cut to whole days. For an end day
            // D, the search ends at D 23:59:00.
            startTime = Convert.ToDateTime(reportFilter.startTime);
            startTime = startTime.ToUniversalTime();

            endTime = Convert.ToDateTime(reportFilter.endTime);
            endTime = endTime.ToUniversalTime();

            startTime = startTime.Date;

            endTime = endTime.Date;
            endTime = endTime.AddHours(23);
            endTime = endTime.AddMinutes(59);

            // Each ConsoleEvent returned here is one login, and its StartTime is the login
            // instant.
            List<ConsoleEvent> loginUserConsoleEvent = ConsoleEventModel.GetInstance().GetLoginUsers(tenant.TenantId, groupFilter, operatorFilter, startTime, endTime);

            var loginUsers = new List<LoggedOperator>();
            var logoutUsers = new List<LoggedOperator>();

            foreach(ConsoleEvent ce in loginUserConsoleEvent) {
                var op = new Entities.OperatorView();
                try{
                    // If this lookup throws, op keeps the empty OperatorView created above, so the
                    // login is still reported. Only a null returned by the lookup skips the event.
                    op = OperatorModel.GetInstance().GetOperatorViewForReportGetLoggedUser(ce.OperatorId);
                }
                catch (Exception ex) {
                    log.Error("Error al obtener objeto operador con ID: " + ce.OperatorId + '\n' + ex.ToString());
                }

                if(op != null) {
                    var loginUser = new LoggedOperator();

                    loginUser.Operator = op;
                    loginUser.LastLoggedDate = ce.StartTime;
                    loginUser.Ip = ce.Ip;

                    // The logout is looked up by operator, login time and IP. A second session
                    // from another IP is therefore paired separately.
                    ConsoleEvent logOut = ConsoleEventModel.GetInstance().GetLogoutUsers(ce.OperatorId, ce.StartTime, ce.Ip);

                    if(logOut != null) {
                        // Logged-out sessions measure login to logout. For example, a login at
                        // 10:00:00 and a logout at 10:05:30.5 give 330.5 s, which rounds away from
                        // zero to 331.
                        loginUser.LastLogoutDate = logOut.StartTime;
                        logoutUsers.Add(loginUser);
                        // startTime is reused here only as scratch. The query window built from it
                        // has already been used above.
                        startTime = logOut.StartTime;
                        TimeSpan diff = startTime.Subtract(ce.StartTime);
                        Double sec = diff.TotalSeconds;
                        loginUser.IsLogout = true;
                        loginUser.Duration = Math.Round(sec, MidpointRounding.AwayFromZero);

                    } else {
                        // Sessions with no logout yet measure from login to the current local
                        // clock, so their Duration grows on every call.
                        DateTime date = DateTime.Now;
                        TimeSpan diff = date.Subtract(ce.StartTime);
                        Double sec = diff.TotalSeconds;
                        loginUser.LastLogoutDate = null;
                        loginUser.IsLogout = false;
                        loginUser.Duration = Math.Round(sec, MidpointRounding.AwayFromZero);

                        loginUsers.Add(loginUser);
                    }

                    // A missing origin is reported as "Web".
                    loginUser.Origin = ce.origin == null ? "Web" : ce.origin;

                }

            }
            
            var result = new ReportLoggedInUsers();
            
            // Each group is reversed on its own. Logged-out sessions then come first, followed by
            // sessions still open, so the two are never interleaved.
            logoutUsers.Reverse();
            loginUsers.Reverse();

            result.LoggedInOperators = logoutUsers.Concat(loginUsers).ToList();

            // The total counts sessions, not distinct operators. An operator who logged in twice
            // is counted twice.
            result.TotalAmount = logoutUsers.Count() + loginUsers.Count();

            return Ok(result);
        }

        /// <summary>
        /// GET variant of the calls trend report. Dates come from the route, and the literal "null"
        /// in both date segments makes GetStartAndEnd fall back to the current UTC time.
        /// </summary>
        [Route("api/report/calls/{type}/{granularity}/{range}/{operatorFilter}/{tenantFilter}/{groupFilter}/{startDate}/{endDate}")]
        [HttpGet]
        public IActionResult GetCallsReport(string type, string granularity, string range, string operatorFilter, string tenantFilter, string groupFilter, string startDate, string endDate) {
            log.Debug("Entro en api/report/calls/" + type + "/" + granularity);
            Token token = GetTokenFromHeader();
            DateTime toDate;
            DateTime fromDate;

            Range r;
            try {
                // Enum.Parse ignores case here. It also accepts a numeric string, which yields
                // that integer value even when no named member has it.
                r = (Range)Enum.Parse(typeof(Range), range, true);
            } catch (ArgumentException e) {
                log.Error("Error on GetCallsReport parameter ReportHelper.Range: " + e.ToString());
                return BadRequest("Parametros Incorrectos");
            }

            // The window is computed before type and granularity are checked. A bad date string
            // therefore raises from Convert.ToDateTime before those checks run, and this action
            // does not catch it.
            GetStartAndEnd(r, out fromDate, out toDate, startDate, endDate);

            CallType ct;
            try {
                ct = (CallType)Enum.Parse(typeof(CallType), type, true);
            }
            catch (ArgumentException e) {
                log.Error("Error on GetCallsReport parameter CallType: " + e.ToString());
                return BadRequest("Parametros Incorrectos");
            }

            ReportHelper.Granularity gra;
            try {
                gra = (ReportHelper.Granularity)Enum.Parse(typeof(ReportHelper.Granularity), granularity, true);
                
            }
            catch (ArgumentException e) {
                log.Error("Error on GetCallsReport parameter ReportHelper.GRanularity: " + e.ToString());
                return BadRequest("Parametros Incorrectos");
            }
			
            var rs = new ReportService();
            string tenantFilterLocal = token.TenantId;
            // Only the super-administrator tenant may pass the literal "default" through. Any
            // other caller is held to its own tenant id, whatever tenantFilter says.
            if (tenantFilter.Equals("default") && token.TenantId == TenantModel.SuperAdministradorTenantId){
                tenantFilterLocal = tenantFilter;
            }

            // AllInOne returns a summary across call types. Every other CallType gets a per-type
            // trend series.
            if(ct == CallType.AllInOne) {
                var result = rs.GetCallTrendsSummary(tenantFilterLocal, gra, fromDate, toDate, operatorFilter, groupFilter);
                return Ok(result);
            }

            var data = rs.GetCallTrendsByType(ct, tenantFilterLocal, gra, fromDate, toDate, operatorFilter, groupFilter);

            return Ok(data);
        }

        /// <summary>
        /// POST variant of the trend report. It splits the window at the latest NumberOfCallsDone
        /// record for the operator and merges stored buckets with buckets fetched through
        /// ReportService.
        /// </summary>
        [Route("api/report/calls/vs2/{type}/{granularity}/{range}/{operatorFilter}/{tenantFilter}/{groupFilter}")]
        [HttpPost]
        public IActionResult GetCallsReportVS2(string type, string granularity, string range, string operatorFilter, string tenantFilter, string groupFilter, [FromBody] ReportFilter dateFilter) {
            log.Debug("Entró en GetCallsReportVS2");
            Token token = GetTokenFromHeader();
            DateTime toDate;
            DateTime fromDate;

            log.Debug("dateFilter.StarTime = " + dateFilter.startTime);
            log.Debug("dateFilter.EndTime = " + dateFilter.endTime);

            Range r;
            try {
                r = (Range)Enum.Parse(typeof(Range), range, true);
            }
            catch (ArgumentException e) {
                log.Error("Error on GetCallsReportVS2 parameter ReportHelper.Range: " + e.ToString());
                return BadRequest("Parametros Incorrectos");
            }

            // Body strings go through the same GetStartAndEnd rules, including the "null"
            // fallback.
            GetStartAndEnd(r, out fromDate, out toDate, dateFilter.startTime, dateFilter.endTime);

            log.Debug("Fecha desde: " + fromDate.Date);
            log.Debug("Fecha hasta: " +toDate);

            ReportHelper.Granularity gra;
            try {
                gra = (ReportHelper.Granularity)Enum.Parse(typeof(ReportHelper.Granularity), granularity, true);

            }
            catch (ArgumentException e) {
                log.Error("Error on GetCallsReportVS2 parameter ReportHelper.Granularity: " + e.ToString());
                return BadRequest("Parametros Incorrectos");
            }

            // This record's Day, plus one hour, marks where stored per-operator counts end. The
            // branches below test the window against that point.
            var lastestNumberOfCallsDoneForThis = NumberOfCallsDoneModel.GetInstance().FindTheLastestOneForThisOperator(operatorFilter);
        
            // Unmatched on this path; further down this list collects the ReportService buckets
            // that were merged into a stored bucket.
            var dataWithoutRando = new List<NumberOfCallsByTime>();

            //No se importó stats, entonces mostrar informe tal cual estaba en la version mientras se sigue importanto datos
            if(lastestNumberOfCallsDoneForThis == null) {
                ReportService rs = new ReportService();

                // With no stored record, the whole window is fetched through ReportService. It is
                // sorted with y.CompareTo(x), which reverses the type's natural order.
                var dataHistory = rs.GetCallTrends(token.TenantId, gra, fromDate.Date, toDate, operatorFilter, groupFilter);

                dataWithoutRando = dataHistory.ReportCallTrendses;
                dataWithoutRando.Sort((x, y) => y.CompareTo(x));

                return Ok(dataWithoutRando);
            }

            //Entonces, si la fecha Startdate es menor que el la fecha de lastestNumberOfCallsDoneForThis.. hay que sacar informes de mongo
            //Si la fecha endDate es mayor que la fecha de lastestNumberOfCallsDoneForThis.. hay que sacar informes  de argus
            //Un informe si se cumplen 2 condiciones, uno con datos históricos, uno con datos nuevos y el tercero con todo.


            if(fromDate < lastestNumberOfCallsDoneForThis.Day.AddHours(1)) {
                // Taken only when the window straddles the cutoff, Day + 1h. For example, with Day
                // at midnight of day D and a request from D-3 to D+2, stored data covers D-3 to D
                // 01:00 and ReportService covers D 01:00 to D+2.
                if(lastestNumberOfCallsDoneForThis.Day.AddHours(1) < toDate) {  //Conjuntos Intercalados - Conjunto 1
                    var allDataMongo = GetCallsFromMongo(operatorFilter, groupFilter, gra, fromDate.Date, lastestNumberOfCallsDoneForThis.Day.AddHours(1));
                    var allDataArgus = new List<NumberOfCallsByTime>();

                    allDataArgus = GetAllCallsFromArgusInVS2(operatorFilter, groupFilter, token, gra, lastestNumberOfCallsDoneForThis.Day.AddHours(1), toDate);

                    foreach (NumberOfCallsByTime numberOfCallsByTime in allDataArgus)   //Sumo los dos ReportCallTrendes de mongo y argus
                    {
                        foreach(NumberOfCallsByTime ct in allDataMongo) {
                            // CompareTo == 0 means both buckets cover the same time slot. Counts
                            // are added into the stored bucket, and the ReportService bucket is
                            // recorded as merged.
                            if(numberOfCallsByTime.CompareTo(ct) == 0) {
                                ct.AmountOfCalls = ct.AmountOfCalls + numberOfCallsByTime.AmountOfCalls;
                                ct.AmountOfParked = ct.AmountOfParked + numberOfCallsByTime.AmountOfParked;
                                ct.AmountOfHold = ct.AmountOfHold + numberOfCallsByTime.AmountOfHold;
                                ct.AmountOfConsultTransferred = ct.AmountOfConsultTransferred + numberOfCallsByTime.AmountOfConsultTransferred;
                                // AvgHold takes the plain mean of the two averages, not a mean
                                // weighted by call counts. Averages of 40 and 20 give 30, whatever
                                // the number of calls behind each.
                                ct.AvgHold = (ct.AvgHold + numberOfCallsByTime.AvgHold) / 2;
                                ct.AmountOfTransferred = ct.AmountOfTransferred + numberOfCallsByTime.AmountOfTransferred;
                                dataWithoutRando.Add(numberOfCallsByTime);
                            }
                        }
                    }

                    // Except drops the merged ReportService buckets using the type's equality and
                    // returns distinct items. Only slots missing from the stored side are
                    // appended.
                    allDataMongo.AddRange(allDataArgus.Except(dataWithoutRando)); //Concateno los que tienen el mismo ReportCallTrendse


                    allDataMongo.Sort((x, y) => y.CompareTo(x));
                    return Ok(allDataMongo);
                }
            }

            // Reached when the window lies after the cutoff, or when it ends between Day and Day +
            // 1h. In both cases the whole window is read through ReportService.
            if(toDate > lastestNumberOfCallsDoneForThis.Day) {  //Conjuntos Intercalados - Conjunto 2
                var allData = GetAllCallsFromArgusInVS2(operatorFilter, groupFilter, token, gra, fromDate.Date, toDate);
                allData.Sort((x, y) => y.CompareTo(x));
                return Ok(allData);
            }

            // A window ending on or before Day is served only from stored counts.
            if(toDate <= lastestNumberOfCallsDoneForThis.Day && fromDate <= lastestNumberOfCallsDoneForThis.Day) {
                var data = GetCallsFromMongo(operatorFilter, groupFilter, gra, fromDate.Date, toDate);
                data.Sort((x, y) => y.CompareTo(x));
                return Ok(data);
            }

            // Reached only when the earlier branches all fail, for example a fromDate after Day
            // with a toDate on or before it.
            return BadRequest();

        }

        /// <summary>
        /// Chooses the NumberOfCallsDoneModel grouping that matches the granularity. For any
        /// granularity other than the four handled here, the result is null.
        /// </summary>
        private static List<NumberOfCallsByTime> GetCallsFromMongo(string operatorFilter, string groupFilter, ReportHelper.Granularity granularity, DateTime startDate, DateTime endDate)
        {
            List<NumberOfCallsByTime> numberOfCallsByTime = null;
            switch(granularity) {
                case ReportHelper.Granularity.Day:
                    numberOfCallsByTime = NumberOfCallsDoneModel.GetInstance().GetCallsGroupByOperatorAndDay(operatorFilter, groupFilter, startDate, endDate);
                    break;

                case ReportHelper.Granularity.Hour:
                    numberOfCallsByTime = NumberOfCallsDoneModel.GetInstance().GetCallsGroupByOperatorAndHour(operatorFilter, groupFilter, startDate, endDate);
                    break;

                case ReportHelper.Granularity.Week:
                    numberOfCallsByTime = NumberOfCallsDoneModel.GetInstance().GetCallsGroupByOperatorAndWeek(operatorFilter, groupFilter, startDate, endDate);
                    break;

                case ReportHelper.Granularity.Month:
                    numberOfCallsByTime = NumberOfCallsDoneModel.GetInstance().GetCallsGroupByOperatorAndMonth(operatorFilter, groupFilter, startDate, endDate);
                    break;
            }

            return numberOfCallsByTime;
        }

        /// <summary>
        /// Fetches call trends through ReportService for the caller's own tenant and returns only
        /// its ReportCallTrendses list. The tenantFilter route value plays no part here.
        /// </summary>
        private static List<NumberOfCallsByTime> GetAllCallsFromArgusInVS2(string operatorFilter, string groupFilter, Token token, ReportHelper.Granularity granularity, DateTime startDate, DateTime endDate)
        {
            ReportService rs = new ReportService();

            var dataHistory = rs.GetCallTrends(token.TenantId, granularity, startDate, endDate, operatorFilter, groupFilter);

            var allCallsFromArgus = dataHistory.ReportCallTrendses;

            return allCallsFromArgus;
        }

        /// <summary>
        /// Returns at most 20 transfer results, ranked by GetTopMostTransferred. The dates are cut
        /// to whole UTC days, with the end at 23:59:00.
        /// </summary>
        [Route("api/report/calls/CmdTransferCallTop20/{operatorFilter}/{tenantFilter}/{groupFilter}")]
        [HttpPost]
        public IActionResult GetTopMostTransferredReport(string operatorFilter, string tenantFilter, string groupFilter, [FromBody] ReportFilter reportFilter) {
            log.Debug("obteniendo datos: Entro en api/report/calls/MostTransferedCall");   
            Token token = GetTokenFromHeader();
            DateTime startTime = new DateTime() ;
            DateTime endTime = new DateTime();

            startTime = Convert.ToDateTime(reportFilter.startTime);
            startTime = startTime.ToUniversalTime();

            endTime = Convert.ToDateTime(reportFilter.endTime);
            endTime = endTime.ToUniversalTime();

            startTime = startTime.Date;

            endTime = endTime.Date;
            endTime = endTime.AddHours(23);
            endTime = endTime.AddMinutes(59);
            var tenantFilterToTop20 = token.TenantId;
            
            var rs = new ReportService();
            // As elsewhere, "default" passes through only for the super-administrator tenant.
            if (tenantFilter.Equals("default") && token.TenantId == TenantModel.SuperAdministradorTenantId)
            {
                tenantFilterToTop20 = tenantFilter;

            }

            
            List<ReportTopTransferredCalls> data = null;
            try {
                // Service failures are logged with the operator and group filters and answered
                // with 400.
                data = rs.GetTopMostTransferred(CallType.EvtTransferResult, tenantFilterToTop20, startTime, endTime, operatorFilter, groupFilter, 20);
            } catch (Exception e) {
                log.Error("Error on GetTopMostTransferredReport: " + operatorFilter + "" +groupFilter + " : " +e.ToString());
                return BadRequest("Internal Server Error");
            }

            return Ok(data);
        }

        /// <summary>
        /// Average time between two call events. The type segment is matched case-sensitively
        /// against "held" and "active".
        /// </summary>
        [Route("api/report/avg/{type}/{range}/{operatorFilter}/{tenantFilter}/{groupFilter}/{startDate}/{endDate}")]
        [HttpGet]
        public IActionResult GetCallByTypeAvg(string type, string range, string operatorFilter, string tenantFilter, string groupFilter, string startDate, string endDate) {
            log.Debug("Entro a GetCallByTypeAvg");
            Token token = GetTokenFromHeader();
            var r = new ReportService();
            DateTime toDate;
            DateTime fromDate;

            Range rg;
            try {
                rg = (Range)Enum.Parse(typeof(Range), range, true);
            } catch (ArgumentException e) {
                log.Error("Error on GetCallsReport parameter ReportHelper.CallType: " + e.ToString());
                return BadRequest("Parametros Incorrectos");
            }

            GetStartAndEnd(rg, out fromDate, out toDate, startDate, endDate);

            var result = 0.0;
            var data = new SortedDictionary<string, double>();

            var tenantFilterLocal = token.TenantId;
            if (tenantFilter.Equals("default") && token.TenantId == TenantModel.SuperAdministradorTenantId)
            {
                tenantFilterLocal = "default";
            }

            var listState = new List<CallType>();

            if(type == "held") {
                listState.Add(CallType.EvtCallHeld);
                // "held" measures from EvtCallHeld to EvtConnTalking and stores the value under
                // the key "activo".
                result = r.GetCallTypeAvg(tenantFilterLocal, listState, CallType.EvtConnTalking, fromDate, toDate, operatorFilter, groupFilter);
                data.Add("activo", result);

                return Ok(data);
            }

            if(type == "active") {
                listState.Add(CallType.EvtCallActive);
                // "active" measures from EvtCallActive to EvtCallEnded and stores the value under
                // the key "finalizado".
                result = r.GetCallTypeAvg(tenantFilterLocal, listState, CallType.EvtCallEnded, fromDate, toDate, operatorFilter, groupFilter);
                data.Add("finalizado", result);

                return Ok(data);
            }

            // Any other type returns a bare 0.0, not a keyed dictionary.
            return Ok(result);
        }

        /// <summary>
        /// Per-operator call list. It keeps OperatorCallModel topped up from ReportService and then
        /// pages or exports what is stored.
        /// </summary>
        [Route("api/report/callsbyoperator/vs2/{operatorId}/{offset}/{max}/{groupFilter}/{isCsvExport}")]
        [HttpPost]
        public IActionResult GetCallsByOperatorVS2(string operatorId, int offset, int max, [FromBody] ReportFilter reportFilter, string groupFilter, bool isCsvExport) {
            log.Debug("Entro en GetCallsByOperatorVS2 - [POST]");
            Token token = GetTokenFromHeader();

            // Body dates become whole UTC days, with toDate at 23:59:00 of the end day.
            DateTime fromDate = Convert.ToDateTime(reportFilter.startTime);
            fromDate = fromDate.ToUniversalTime();

            DateTime toDate = Convert.ToDateTime(reportFilter.endTime);
            toDate = toDate.ToUniversalTime();

            fromDate = fromDate.Date;

            toDate = toDate.Date;
            toDate = toDate.AddHours(23);
            toDate = toDate.AddMinutes(59);

            try {


                var json = new List<ReportCallByOperator>();       
                var lastStoredCall = OperatorCallModel.GetInstance().FindTheLastestOne(operatorId);

                if (lastStoredCall != null)
                {
                    DateTime dateLastOneRegister = lastStoredCall.StartAtTime;
                    // The store is refreshed only when its newest call started more than ten
                    // minutes ago. A newest call at 09:55 checked at 10:00 is not older than
                    // 09:50, so nothing is fetched.
                    if (dateLastOneRegister < DateTime.Now.AddMinutes(-10))
                    {
                        ReportService rs = new ReportService();
                        // The fetch starts one second after the newest stored call, so that call
                        // is not requested again. Each returned call is then added to the store.
                        json = rs.GetCallsByOperatorId(token.TenantId, lastStoredCall.StartAtTime.AddSeconds(1), toDate, operatorId, groupFilter);
                        foreach (var item in json)
                        {
                            OperatorCallModel.GetInstance().Add(item);
                        }
                    }
                }

                
                // With nothing stored for this operator, the result comes straight from
                // ReportService for the requested window, and nothing is written to the store.
                if (lastStoredCall == null)
                {
                    ReportService rs = new ReportService();
                    json = rs.GetCallsByOperatorId(token.TenantId, fromDate, toDate, operatorId, groupFilter);
                    if (isCsvExport)
                    {
                        // A CSV export returns every item in a Page with only Items set, ignoring
                        // offset and max.
                        var pageToCSV = new Entities.Page<ReportCallByOperator>();
                        pageToCSV.Items = json;
                        return Ok(pageToCSV);
                    }
                    else
                    {
                        return Ok(ReportHelper.Paginate(offset, max, json));
                    }
                }

                // Once the store has data, the response is read only from it. Calls newer than the
                // last refresh appear only after a later refresh.
                var list = OperatorCallModel.GetInstance().FindByOperatorIdAndStartAndEnd(operatorId, fromDate, toDate);
                if (isCsvExport)
                {   var pageToCSV = new Entities.Page<ReportCallByOperator>();
                    pageToCSV.Items = list;
                    return Ok(pageToCSV);
                }
                return Ok(ReportHelper.Paginate(offset, max, list));
             
            } catch (Exception ex) {
                log.Error("Error al conseguir listado de llamadas para el operador id " + operatorId + " filtro operador: " + groupFilter + " " + ex.ToString());
                return BadRequest("Internal Server Error");
            }
        }


        /// <summary>
        /// Call history over the last six months, measured from the local clock, for one operator.
        /// It is paged through ReversePagination.
        /// </summary>
        [Route("api/report/callhistory/{operatorId}/{offset}/{max}/{groupFilter}")]
        [HttpPost]
        public IActionResult GetCallHistoryByOperator(string operatorId, int offset, int max, string groupFilter) {
            log.Debug("entro en get call history by operator [POST]");
            Token token = GetTokenFromHeader();
            var rs = new ReportService();
            Page<ReportCallByOperator> pag = null;

            var dateToDate = DateTime.Now;

            var dateFromDate = dateToDate.AddMonths(-6);

            try {
                var json = rs.GetCallsByOperatorId(token.TenantId, dateFromDate, dateToDate, operatorId, groupFilter);
                pag = ReportHelper.ReversePagination(offset, max, json);

            } catch(Exception ex) {
                log.Error("Error al conseguir el historial de llamadas para el operador id " + operatorId + " filtro operador: " + groupFilter + " " + ex.ToString());
                return BadRequest("Internal Server Error");
            }

            return Ok(pag);
        }

        /// <summary>
        /// Emergency calls for a group over the last month, from the local clock. The skill is
        /// selected by the name of RegisteredSkillType.Emergency.
        /// </summary>
        [Route("api/report/emergencycallhistory/{offset}/{max}/{groupId}")]
        [HttpPost]
        public IActionResult GetCallHistoryByOperator(int offset, int max, string groupId)
        {
            log.Debug("entro en get emergency call history by operator [POST]");
            Token token = GetTokenFromHeader();
            var rs = new ReportService();
            Page<ReportEmergencyCallByGroup> pag = null;

            var dateToDate = DateTime.Now;

            var dateFromDate = dateToDate.AddMonths(-1);

            try
            {
                var json = rs.GetEmergencyCallsByOperatorId(token.TenantId, dateFromDate, dateToDate, RegisteredSkillType.Emergency.ToString(), groupId);
                pag = ReportHelper.ReversePagination(offset, max, json);

            }
            catch (Exception ex)
            {
                log.Error("Error al conseguir el historial de llamadas de emergencia para el grupo " + groupId + ". " + ex.ToString());
                return BadRequest("Internal Server Error");
            }

            return Ok(pag);
        }

        /// <summary>
        /// Builds a semicolon-separated CSV file of call summaries for the window. offset and max
        /// are passed on to the service.
        /// </summary>
        [Route("api/report/dump/{operatorId}/{offset}/{max}/{groupFilter}")]
        [HttpPost]
        public IActionResult Dump(string operatorId, int offset, int max, [FromBody] ReportFilter reportFilter, string groupFilter) {

            log.Debug("Entro en Dump");

            Token token = GetTokenFromHeader();
            var rs = new ReportService();

            DateTime fromDate = Convert.ToDateTime(reportFilter.startTime);
            fromDate = fromDate.ToUniversalTime();

            DateTime toDate = Convert.ToDateTime(reportFilter.endTime);
            toDate = toDate.ToUniversalTime();

            fromDate = fromDate.Date;

            toDate = toDate.Date;
            toDate = toDate.AddHours(23);
            toDate = toDate.AddMinutes(59);

            var data = rs.GetDumpCallSummary(token.TenantId, fromDate, toDate, operatorId, groupFilter, offset, max);

            var csv = "Caller;Receiver;StartTime;EndTime;WasHeld;HoldStartTime;WasTransferred;TransferredStartTime\n";

            foreach (var r in data) {

                // Rows lacking a caller or a receiver are left out of the file, not written with
                // empty fields.
                if (r.Caller != null && r.Receiver != null) {
                    // Hold and transfer times are written only when the matching flag is true.
                    // Otherwise their column stays empty.
                    var holdDate = r.WasHeld ? r.HoldStartTime.ToString() : "";
                    var transDate = r.WasTransferred ? r.TransferredStartTime.ToString() : "";
                    // Values are written through their default ToString, so the date and boolean
                    // text follows the server's current culture.
                    csv = csv + r.Caller + ";" + r.Receiver + ";" + r.StartTime + ";" + r.EndTime + ";" + r.WasHeld + ";" + holdDate + ";" + r.WasTransferred + ";" + transDate + "\n";
                }

            }

            Stream stream = new MemoryStream();

            StreamWriter writer = new StreamWriter(stream);
            writer.Write(csv);
            // Flush moves the writer's buffered text into the stream. Without it the stream can be
            // shorter than the CSV.
            writer.Flush();

            // The write left the position at the end, so it is rewound before reading the bytes
            // back.
            stream.Position = 0;

            var csvBytes = new byte[stream.Length];
            var countBytes = 0;

            // Read may return fewer bytes than asked, so the loop runs until every byte of the
            // stream is copied.
            while (countBytes < stream.Length) {
                countBytes += stream.Read(csvBytes, countBytes, Convert.ToInt32(stream.Length) - countBytes);
            }

            // The download name holds both window days, for example dump_<from>_<to>.csv in
            // yyyy-MM-dd form.
            var fileName = "dump_" + fromDate.ToString("yyyy-MM-dd") + "_" + toDate.ToString("yyyy-MM-dd");
            var result = new FileContentResult(csvBytes, "text/csv");
            result.FileDownloadName = fileName + ".csv";

            return result;
        }

        /// <summary>
        /// Answered-versus-abandoned performance report. It is returned together with the
        /// configured AbandonedSummaryWastedTime setting.
        /// </summary>
        [Route("api/report/overall/{range}/{granularity}/{operatorFilter}/{tenantFilter}/{groupFilter}")]
        [HttpPost]
        public IActionResult GetOverallAnswdVsAband(string range, string granularity, string operatorFilter, string tenantFilter, string groupFilter, [FromBody] ReportFilter dateFilter) {
            log.Debug("Entro en GetOverallAnswdVsAband");
            var data = new List<ReportOverallAnsweredVsAbandoned>();

            Token token = GetTokenFromHeader();
            var rs = new ReportService();
            DateTime toDate;
            DateTime fromDate;

            Range r;
            try {
                r = (Range)Enum.Parse(typeof(Range), range, true);
            } catch (ArgumentException e) {
                log.Error("Error on GetOverallAnswdVsAband parameter ReportHelper.Range: " + e.ToString());
                // Unlike the other actions, a bad range or granularity here answers 400 with the
                // text "Internal Server Error".
                return BadRequest("Internal Server Error");
            }

            GetStartAndEnd(r, out fromDate, out toDate, dateFilter.startTime, dateFilter.endTime);

            ReportHelper.Granularity gra;
            try {
                gra = (ReportHelper.Granularity)Enum.Parse(typeof(ReportHelper.Granularity), granularity, true);

            } catch (ArgumentException e) {
                log.Error("Error on GetOverallAnswdVsAband parameter ReportHelper.GRanularity: " + e.ToString());
                return BadRequest("Internal Server Error");
            }

            var tenant = (tenantFilter.Equals("default") && token.TenantId == TenantModel.SuperAdministradorTenantId) ? tenantFilter : token.TenantId;

            data = rs.GetPerformance(fromDate, toDate, operatorFilter, tenant, groupFilter, gra);
            // AbandonedAfter is read from AppSettings as a raw string on every request.
            var opPerformance = new ReportOperatorPerformance() {
                AbandonedAfter = System.Configuration.ConfigurationManager.AppSettings["AbandonedSummaryWastedTime"],
                ReportOverallAnsweredVsAbandoned = data
            };

            return Ok(opPerformance);
        }

        /// <summary>
        /// Traffic analysis for the window derived from range and the body dates.
        /// </summary>
        [Route("api/report/trafficAnalysis/{range}/{operatorFilter}/{tenantFilter}/{groupFilter}")]
        [HttpPost]
        public IActionResult TrafficAnalysis(string range, string operatorFilter, string tenantFilter, string groupFilter, [FromBody] ReportFilter dateFilter) {
            log.Debug("Entro en TrafficAnalysis");
            ReportTrafficAnalysis data = null;

            Token token = GetTokenFromHeader();
            var rs = new ReportService();
            ReportHelper.Granularity gran = ReportHelper.Granularity.Day;
            DateTime toDate;
            DateTime fromDate;

            Range r;
            try {
                r = (Range)Enum.Parse(typeof(Range), range, true);
                if (Range.Last24Hours.Equals(r)) {
                    gran = ReportHelper.Granularity.Hour;

                } else if (Range.Last30Days.Equals(r)) {
                    gran = ReportHelper.Granularity.Day;

                } else if (Range.Last4Weeks.Equals(r)) {
                    gran = ReportHelper.Granularity.Week;

                } else if (Range.Last3Month.Equals(r)) {
                    gran = ReportHelper.Granularity.Month;
                } 
            } catch (ArgumentException e) {
                log.Error("Error on TrafficAnalysis parameter ReportHelper.Range: " + e.ToString());
                // A range that does not parse answers 400.
                return BadRequest("Parámetro incorrecto");
            }

            GetStartAndEnd(r, out fromDate, out toDate, dateFilter.startTime, dateFilter.endTime);

            string tenant = token.TenantId;
            // Here the super-administrator tenant may pass only the literal "September" through,
            // not "default".
            if (tenantFilter.Equals("September") && token.TenantId == TenantModel.SuperAdministradorTenantId) {
                tenant = "September";
            }
            data = rs.GetTrafficAnalysis(fromDate, toDate, operatorFilter, tenant, groupFilter, ReportHelper.Granularity.Day);

            return Ok(data);
        }

        /// <summary>
        /// Abandoned-call report. Its AbandonedCalls list is reversed in place before it is
        /// returned.
        /// </summary>
        [Route("api/report/abandonedCall/{range}/{granularity}/{operatorFilter}/{tenantFilter}/{groupFilter}")]
        [HttpPost]
        public IActionResult AbbandonedCall(string range, string granularity, string operatorFilter, string tenantFilter, string groupFilter, [FromBody] ReportFilter dateFilter) {
            log.Debug("Entro en AbbandonedCall");
            ReportAbandonedCall data = null;
            Token token = GetTokenFromHeader();
            var rs = new ReportService();
            DateTime toDate;
            DateTime fromDate;

            Range r;
            try {
                r = (Range)Enum.Parse(typeof(Range), range, true);
            } catch (ArgumentException e) {
                log.Error("Error on AbbandonedCall parameter ReportHelper.Range: " + e.ToString());
                return BadRequest("Parametros Incorrectos");
            }

            GetStartAndEnd(r, out fromDate, out toDate, dateFilter.startTime, dateFilter.endTime);

            ReportHelper.Granularity gra;
            try {
                gra = (ReportHelper.Granularity)Enum.Parse(typeof(ReportHelper.Granularity), granularity, true);

            } catch (ArgumentException e) {
                log.Error("Error on AbbandonedCall parameter ReportHelper.GRanularity: " + e.ToString());
                return BadRequest("Parametros Incorrectos");
            }

            // The same "September" literal rule decides whether tenantFilter replaces the caller's
            // tenant.
            var tenant = (tenantFilter.Equals("September") && token.TenantId == TenantModel.SuperAdministradorTenantId) ? tenantFilter : token.TenantId;

            data = rs.GetAbbandonedCall(fromDate, toDate, operatorFilter, tenant, groupFilter, gra);

            data.AbandonedCalls.Reverse();

            return Ok(data);
        }
        
        /// <summary>
        /// Per-user call summary for the window.
        /// </summary>
        [Route("api/report/callsummarybyuser/{range}/{operatorFilter}/{tenantFilter}/{groupFilter}")]
        [HttpPost]
        public IActionResult SummaryByUser(string range, string operatorFilter, string tenantFilter, string groupFilter, [FromBody] ReportFilter dateFilter) {
            log.Debug("Entro en SummaryByUser");
            Token token = GetTokenFromHeader();
            var rs = new ReportService();
            DateTime toDate;
            DateTime fromDate;

            Range r;
            try {
                r = (Range)Enum.Parse(typeof(Range), range, true);
            } catch (ArgumentException e) {
                log.Error("Error on SummaryByUser parameter ReportHelper.Range: " + e.ToString());
                return BadRequest("Parametros Incorrectos");
            }

            GetStartAndEnd(r, out fromDate, out toDate, dateFilter.startTime, dateFilter.endTime);

            // The super-administrator tenant may pass only the literal "108" through. Any other
            // value falls back to the caller's tenant.
            var tenant = (tenantFilter.Equals("108") && token.TenantId == TenantModel.SuperAdministradorTenantId) ? tenantFilter : token.TenantId;

            List<ReportSummaryByUser> data = rs.GetCallSummaryReportByUser(fromDate, toDate, operatorFilter, tenant, groupFilter);

            return Ok(data);
        }

        /// <summary>
        /// Per-number outbound summary. The parsed Range is passed on to the service along with the
        /// window.
        /// </summary>
        [Route("api/report/callsummarybynumber/{range}/{operatorFilter}/{tenantFilter}/{groupFilter}")]
        [HttpPost]
        [RequestFormLimits()]
        public IActionResult SummaryByNumber(string range, string operatorFilter, string tenantFilter, string groupFilter, [FromBody] ReportFilter dateFilter) {
            log.Debug("Entro en SummaryByNumber");
            Token token = GetTokenFromHeader();
            var rs = new ReportService();
            DateTime toDate;
            DateTime fromDate;

            Range r;
            try {
                r = (Range)Enum.Parse(typeof(Range), range, true);
            } catch (ArgumentException e) {
                log.Error("Error on SummaryByNumber parameter ReportHelper.Range: " + e.ToString());
                return BadRequest("Parametros Incorrectos");
            }

            GetStartAndEnd(r, out fromDate, out toDate, dateFilter.startTime, dateFilter.endTime);

            var tenant = (tenantFilter.Equals("September") && token.TenantId == TenantModel.SuperAdministradorTenantId) ? tenantFilter : token.TenantId;

            List<ReportSummaryByNumberOutbound> data = rs.GetSummaryReportByNumber(fromDate, toDate, operatorFilter, tenant, groupFilter, r);

            return Ok(data);
        }

        /// <summary>
        /// Builds the query window from a Range. If either date string is the literal "null", both
        /// bounds start from the current UTC time instead of a parsed day.
        /// </summary>
        private static void GetStartAndEnd(Range r, out DateTime fromDate, out DateTime toDate, string startDate, string endDate) {
            ReportHelper.StartEnd startEnd;

            // Both strings must differ from "null". Each is then parsed, shifted to UTC, and cut
            // to midnight of its day.
            if (startDate != "null" && endDate != "null") {
                var startSearch = Convert.ToDateTime(startDate);
                startSearch = startSearch.ToUniversalTime();
                fromDate = startSearch.Date;

                var toSearch = Convert.ToDateTime(endDate);
                toSearch = toSearch.ToUniversalTime();
                toDate = toSearch.Date;
            } else {
                var now = DateTime.Now;
                toDate = now.ToUniversalTime();
                fromDate = toDate;
            }

            var fromDay = fromDate.Date;
            // The Day granularity start for fromDate's day is taken from ReportHelper, and End is
            // then set to midnight 24 hours after it.
            startEnd = ReportHelper.StartEndFromGranularity(ReportHelper.Granularity.Day, fromDay.Year.ToString(), fromDay.Month.ToString(), fromDay.Day.ToString(), "null", "");
            startEnd.End = startEnd.Start.Date.AddHours(24);

            switch (r) {
                // Last24Hours gives exactly the one day of fromDate, from its midnight to the next
                // midnight.
                case Range.Last24Hours:
                    startEnd.Start = fromDate.Date;
                    startEnd.End = fromDate.Date.AddHours(24);
                    break;

                // Last30Days runs from the start day's midnight to midnight after the end day, so
                // the end day is included. A start on day X and an end on day Y give X 00:00 to
                // Y+1 00:00.
                case Range.Last30Days:
                    startEnd.Start = fromDate.Date;
                    startEnd.End = toDate.AddDays(1).Date;
                    break;

                // Last4Weeks ignores endDate. It ends 24 hours after the End set above and starts
                // 28 days before that End.
                case Range.Last4Weeks:
                    startEnd.Start = startEnd.End.Date.AddDays(-28);
                    startEnd.End = startEnd.End.AddHours(24);
                    break;

                // Last3Month works the same way, but starts three calendar months before End.
                case Range.Last3Month:
                    startEnd.Start = startEnd.End.Date.AddMonths(-3);
                    startEnd.End = startEnd.End.AddHours(24);
                    break;

                default:
                    log.Debug("Range no valido");
                    fromDate = fromDate.AddHours(-24);
                    break;
            }
            // The out values always come from startEnd, whichever case ran.
            fromDate = startEnd.Start;
            toDate = startEnd.End;
        }
    }
}
