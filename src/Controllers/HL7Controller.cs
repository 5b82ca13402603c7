/*
 * Serves the HTTP endpoints for HL7 facilities and their rooms, handing storage and lookups to
 * model singletons reached through GetInstance. It reports whether HL7 is enabled from a license
 * entry, lists, pages, searches, adds, updates and deletes facilities, and writes a downloadable
 * CSV template. It also deletes CSV files that no directory source references, and replaces a
 * facility's rooms from uploaded CSV files. When a facility's name or hospital changes, its rooms
 * are given the new values and its linked groups are flagged for processing. CSV rows go through
 * CsvHelper, then processCSV, then HL7RoomComparer before a single save.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using valranix.Entities;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using ValraNix.API.Services;
using System.Reflection;
using CsvHelper;
using CsvHelper.Configuration;
using static ValraNix.API.Models.HL7FacilityModel;

namespace ValraNix.API.Controllers
{
    public class HL7Controller : BaseController
    {
        /// <summary>
        /// One static logger for every controller instance, named after the declaring type.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Logged by processCSV when a row matches an accepted row on Bed, PhoneNumber and
        /// RoomNumber; the message returned to the caller is built from Keys.Duplicated instead.
        /// </summary>
        public const string DUPLICATED = "Duplicated room in list, Hospital, Bed, PhoneNumber and RoomNumber are unique";
        /// <summary>
        /// Set by processCSV as the row message when Bed, PhoneNumber or RoomNumber is null.
        /// </summary>
        public const string REQUIRED = "Hospital, Bed, PhoneNumber and RoomNumber are required";
        public const string COLUMN_NUMBER = "Unexpected number of columns.";
        public const string OK = "csv row added";

        /// <summary>
        /// The response is always 200: it carries the license's Value token when present, and false
        /// when Value is missing or anything throws.
        /// </summary>
        [HttpGet("api/hl7/isEnable")]
        public IActionResult isEnable()
        {
            IActionResult result;
            try{
                string license = LicenseService.Current().GetValueFor(Keys.HL7IsEnable);
                // A license string that is not a JSON object makes Parse throw, and the catch
                // below answers false.
                JObject licObj = JObject.Parse(license);
                if(licObj[Keys.Value] == null){
                    log.Debug(Keys.licenseHasError2+license);
                    result=  Ok(false);
                }else{
                    // Value<bool>() throws if the stored token cannot become a bool, so such a
                    // license also ends in the catch and answers false.
                    log.Debug(Keys.licenseHasError2 + Keys.Value + licObj[Keys.Value].Value<bool>());
                    // The JToken itself is returned, not the converted bool, so the client gets
                    // the JSON value as stored.
                    result= Ok(licObj[Keys.Value]);
                }
            }catch(Exception ex){
                log.Debug(Keys.licenseHasError + ex);
                result= Ok(false);
            }
            return result;
        }

        [HttpGet("api/hl7/facilities")]
        public IActionResult Get()
        {
            List<HL7Facility> facilities = null;
            Token token = GetTokenFromHeader();
            User u = UserModel.GetInstance().GetUserByEmail(token.LoginId);
            // GetFacilities is called without a tenant, unlike the paged overload below that takes
            // token.TenantId.
            facilities = HL7FacilityModel.GetInstance().GetFacilities();
            log.Debug(Keys.UserNotFound);
            return Ok(facilities);
        }

        [HttpGet("api/hl7/facility/{id}")]
        public IActionResult GetFacility(string id)
        {
            log.Debug(Keys.GetFacility +id);
            HL7Facility facility = HL7FacilityModel.GetInstance().GetFacility(id);
            return Ok(facility);
        }
        
        [Route("api/hl7/facility/{offset}/{max}")]
        [HttpGet]
        public IActionResult Get(int offset, int max)
        {
            Token token = GetTokenFromHeader();
            // The page is limited to the caller's tenant; offset and max come straight from the
            // route.
            Page<HL7Facility> page = HL7FacilityModel.GetInstance().GetFacilities(offset, max, token.TenantId);
            return Ok(page);
        }

        [Route("api/hl7/facility/search/{offset}/{max}")]
        [HttpPost]
        public IActionResult SearchFacility([FromBody] string query, int offset, int max)
        {
            // The query arrives as a JSON string body, and this search takes no tenant argument.
            Page<HL7Facility> facilities = HL7FacilityModel.GetInstance().Search(query, offset, max);
            return Ok(facilities);
        }
        
        [Route("api/hl7/facility/search/")]
        [HttpPost]
        public IActionResult SearchFacilityNoPage([FromBody] string query)
        {
            List<HL7Facility> facilities = HL7FacilityModel.GetInstance().SearchNoPage(query);
            return Ok(facilities);
        }

        [HttpPut("api/hl7/facility/{id}")]
        public IActionResult UpdateFacility(string id, [FromBody] HL7Facility facility)
        {
            log.Debug(Keys.UpdateFacilityEmpty + id);
            HL7Facility storedFacility = HL7FacilityModel.GetInstance().GetFacility(id);
            // The name check runs only when the stored facility exists and the name differs; a
            // true result from ValidateFacilityName means the name is taken, so the update is
            // refused.
            if(storedFacility != null && facility.Name!=storedFacility.Name){
                if(HL7FacilityModel.GetInstance().ValidateFacilityName(facility.Name)){
                    log.Debug(Keys.ValidateFacilityEmpty + facility.Name);
                    return BadRequest(Keys.ValidateFacilityNameEmpty);
                }
            }
            bool facilityChange = false;
            // Example: stored Name "A", Hospital "H1"; incoming Name "A", Hospital "H2". The
            // hospital differs, so every incoming room gets FacilityCode "A" and Hospital "H2",
            // and facilityChange becomes true.
            if(  ( storedFacility != null )
                && ( facility != null )
                && ( ( !storedFacility.Name.Equals(facility.Name) )
                    || ( !storedFacility.Hospital.Equals(facility.Hospital) ) ) )
            {
                // The null-conditional count treats a missing room list as zero rooms, so no loop
                // runs.
                for(int i = 0;i < (facility.Rooms?.Count ?? 0);i++)
                {
                    facility.Rooms[i].FacilityCode = facility.Name;
                    facility.Rooms[i].Hospital = facility.Hospital;
                }
                facilityChange = true;
            }
            //always update rooms to avoid null
            if(false == HL7FacilityModel.GetInstance().UpdateFacility(id, facility))
            {
                return BadRequest(Keys.UpdateRoomsEmpty);
            }
            if (facilityChange)
            {
                // Groups are looked up by the id in the body, not the route id, so the two must
                // match for linked groups to be found.
                var groups = GroupModel.GetInstance().GetGroupsFromFacilityId(facility.Id);
                foreach (var group in groups)
                {
                    // Each linked group gets a fresh timestamp and the processing status, then is
                    // saved under its own TenantId.
                    group.LastModified = DateTime.Now;
                    group.SyncStatus = Keys.processing;
                    GroupModel.GetInstance().UpdateGroup(group.Id, group, group.TenantId);
                }
            }
            return Ok(facility);
        }

        [HttpPost("api/hl7/facility")]
        public IActionResult AddFacility([FromBody] HL7Facility facility)
        {
            log.Debug(Keys.AddFacilityEmpty);
            Token token = GetTokenFromHeader();
            // A taken name gives 400 before anything is stored.
            if(HL7FacilityModel.GetInstance().ValidateFacilityName(facility.Name)){
                log.Error(Keys.ValidateFacilityEmpty + facility.Name);
                return BadRequest(Keys.ValidateFacilityNameEmpty);
            }

            List<HL7Room> rooms = facility.Rooms;
            // Each room is stamped with the facility's name and hospital so it carries the same
            // values the update path keeps in sync.
            if(rooms != null)
            {
                for(int i = 0;i < facility.Rooms.Count;i++)
                {
                    facility.Rooms[i].FacilityCode = facility.Name;
                    facility.Rooms[i].Hospital = facility.Hospital;
                }
            }
            // The facility is saved under the caller's tenant from the token, and the model's
            // returned entity is sent back.
            HL7Facility result = HL7FacilityModel.GetInstance().AddFacility(facility, token.TenantId);
            return Ok(result);
        }

        [HttpDelete("api/hl7/facility/{id}")]
        public IActionResult DeleteFacility(string id)
        {
            log.Debug(Keys.RemoveFacilityEmpty + id);
            var groups = GroupModel.GetInstance().GetGroupsFromFacilityId(id);
            // A null group list counts as no groups; any linked group blocks the delete with 409.
            if(groups != null){
                if(groups.Count > 0){
                    log.Error(Keys.RemoveErrorEmpty + id +Keys.thereIsNoFacilityWithId);
                    return StatusCode(409); //CONFLICT
                }
            }
            // A false result from RemoveFacility is answered as 404, with the status enum value as
            // the body.
            if(false == HL7FacilityModel.GetInstance().RemoveFacility(id)){
                return NotFound(HttpStatusCode.NotFound);
            }
            return Ok();
        }

        [Route("api/hl7/cleanCSV")]
        [HttpDelete]
        public IActionResult CleanCsv()
        {
            log.Debug(Keys.StartingCSVCleanup);
            // The folder comes from ConfigurationManager.AppSettings, not from ASP.NET Core
            // configuration.
            var webRoot = System.Configuration.ConfigurationManager.AppSettings[Keys.ConfigCsvClean];
            DirectoryInfo directory = new DirectoryInfo(webRoot);
            int count=0;
            // Only files matching the pattern in Keys.ConfigCsvParameter are considered.
            FileInfo[] files = directory.GetFiles(Keys.ConfigCsvParameter);
            for (int i = 0; i < files.Length; i++)
            {
                FileInfo file = files[i];
                // A file is kept only while a directory source is tied to its base name. Example:
                // a.csv and b.csv with only "a" referenced gives one deletion and a count of 1.
                if (!DirectorySourceModel.GetInstance().ExistDirectorySourceByCSV(Path.GetFileNameWithoutExtension(file.Name)))
                {
                    log.Debug(Keys.CSVNotDeleted);
                    file.Delete();
                    count++;
                }
            }
            return Ok(Keys.ConfigCsvCount + count.ToString());
        }

        [Route("api/hl7/facility/template")]
        [HttpGet]
        [Produces("application/csv")]
        public IActionResult GetTemplate()
        {
            string path = null;
            string filename = null;
            log.Debug(Keys.ConfigCsvGetTemplateLog);
            // The template is written to the same folder that CleanCsv scans.
            var webRoot = System.Configuration.ConfigurationManager.AppSettings[Keys.ConfigCsvClean];
            filename = Keys.ConfigCsvGetTemplateName;
            // Plain concatenation, so the configured folder must end with a path separator for the
            // file to land inside it.
            path = webRoot + filename;
            // Append is false, so each request overwrites the previous template with the header
            // line and the example line.
            using (StreamWriter writer = new StreamWriter(path, false))
            {
                writer.WriteLine(Keys.ConfigCsvHeaders);
                writer.WriteLine(Keys.ConfigCsvExample);
                writer.Close();
            }

            log.Debug(Keys.ConfigCsvOrder);
            log.Debug(Keys.ConfigCsvTemplate);
            FileStream fs = null;
            try
            {
                fs = new FileStream(path, FileMode.Open);
            }
            catch (FileNotFoundException ex)
            {
                log.Debug(ex);
                // If the file cannot be found when reopened, the action returns null instead of an
                // error result.
                return null;
            }
            fs.Position = 0;
            byte[] buff = new byte[fs.Length];
            int offset = 0;

            // Read may return fewer bytes than requested, so the loop advances offset until the
            // whole file is buffered.
            while (offset < fs.Length)
            {
                offset += fs.Read(buff, offset, Convert.ToInt32(fs.Length) - offset);
            }
            fs.Close();
            // The bytes are served from memory under the template's file name, with the content
            // type from Keys.ConfigCsvFileResult.
            var result = new FileContentResult(buff, Keys.ConfigCsvFileResult);
            result.FileDownloadName = filename;
            return result;
        }

        [Route("api/hl7/facility/import/{id}")]
        [HttpPost]
        public async Task<IActionResult> importDataFromCsv(string id)
        {
            Token token = GetTokenFromHeader();
            string user = "";
            Microsoft.AspNetCore.Http.HttpRequest request = this.HttpContext.Request;
            bool isInvalid = false;
            string responseMsg = "";
            ResponseData<HL7Facility> responseData = new ResponseData<HL7Facility>();
            responseData.Message = "";
            HL7Facility hL7Facility = HL7FacilityModel.GetInstance().GetFacility(id);
            // An unknown facility id gives 400 before the form is read, and a request with no
            // files gives 400 just after.
            if (!(hL7Facility != null))
                return BadRequest("empty facility");
            if (request.Form.Files.Count == 0)
                return StatusCode(400, Keys.fileIsValid);
            // The room list is reset, so a successful import replaces all stored rooms with the
            // uploaded rows rather than adding to them.
            hL7Facility.Rooms = new List<HL7Room>();
            if (request.Form.Files.Count > 0)
            {
                log.Debug("Files exist");

                // Every file adds to the same Rooms list, so processCSV also catches duplicates
                // across files. The first file that fails ends the request with 400, and nothing
                // is saved.
                foreach (var file in request.Form.Files)
                {
                    responseData = new ResponseData<HL7Facility>();
                    isInvalid = false;
                    responseMsg = "";
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(file.OpenReadStream()))
                    {
                        ProcessCsvResponse headerResult = new ProcessCsvResponse();
                        var csv = new CsvReader(sr);
                        // Header validation is turned off, and HL7RoomCSVClassMap decides how
                        // columns map to HL7Room properties.
                        csv.Configuration.HeaderValidated = null;
                        csv.Configuration.RegisterClassMap<HL7RoomCSVClassMap>();
                        // This callback replaces CsvHelper's default handling of missing fields.
                        // It flags a header count other than 10, or headers that contain none of
                        // Bed, PhoneNumber and RoomNumber, and it also writes the joined header
                        // names into responseMsg.
                        csv.Configuration.MissingFieldFound = (headerNames, index, context) =>
                        {
                            if(headerNames.Count() != 10)
                            {
                                log.Debug(Keys.lenghtNotMatch);
                                headerResult.message = Keys.thereIsNoMatchingRow;
                                headerResult.isValid=false;
                            }
                            if(!(headerNames.Contains(Keys.Bed)
                            || headerNames.Contains(Keys.PhoneNumber)
                            || headerNames.Contains(Keys.RoomNumber)))
                            {
                                log.Debug(Keys.fileIsValid);
                                string joinedHeaders = string.Join(Keys.semicolon, headerNames);
                                responseMsg = joinedHeaders + Keys.thereIsNoMatchingRow + index.ToString() + ")";
                                headerResult.message = Keys.thereIsNoMatchingRow;
                                headerResult.isValid=false;
                            }
                        };
                        // GetRecords is lazy, so parsing happens during the foreach below, inside
                        // the try, and parse errors reach the catch blocks.
                        var records = csv.GetRecords<HL7Room>();
                        try{
                            // A 1-based record index used in row errors. Example: the third data
                            // row failing gives a message ending in " (registro 3".
                            int count = 1;
                            foreach (HL7Room record in records)
                            {
                                // A rejected row marks the file invalid but does not stop the
                                // loop, so the message reported is that of the last rejected row.
                                ProcessCsvResponse rowResult = processCSV(record, hL7Facility.Rooms);

                                if (rowResult.room != null)
                                {
                                    rowResult.room.FacilityCode = hL7Facility.Name;
                                    hL7Facility.Rooms.Add(rowResult.room);
                                    // The hospital is set after Add and still applies, because the
                                    // list holds the same object.
                                    rowResult.room.Hospital = hL7Facility.Hospital;
                                }
                                else
                                {
                                    isInvalid=true;
                                    responseMsg = rowResult.message+" (registro "+count.ToString();
                                    log.Debug(responseMsg);
                                }

                                count++;
                            }
                        }catch(CsvHelper.MissingFieldException ex){
                            log.Debug(ex);
                            isInvalid = true;
                        }catch(Exception ex){
                            log.Debug(ex);
                            isInvalid = true;
                        }
                    }

                    if(isInvalid)
                    {
                        if(responseMsg != "")
                        {
                            responseData.Message = responseMsg;
                        }else
                        {
                            responseData.Message = Keys.fileIsValid;
                        }
                        responseData.code = 400;
                    }else{
                        responseData.Message = Keys.completeCSVImport;
                        responseData.code = 200;
                    }

                    // Returns at the first invalid file, so later files are never read.
                    if(responseData.code!=200)
                    {
                        return StatusCode(400, responseData.Message);
                    }
                }
            }
            log.Debug(Keys.noCSVFiles + user);
            // processCSV compares raw values with rooms whose quotes are already stripped. A row
            // with Bed "\"1\"" therefore passes that check next to an accepted Bed "1", becomes
            // "1", and is removed here.
            hL7Facility.Rooms = hL7Facility.Rooms.Distinct(new HL7RoomComparer()).ToList<ValraNix.API.Entities.HL7Room>();
            // The facility, now carrying only the imported rooms, is saved under the route id.
            HL7FacilityModel.GetInstance().UpdateFacility(id, hL7Facility);
            return Ok();
        }

        /// <summary>
        /// One CSV row's outcome: room is null when the row was rejected, and message then explains
        /// why.
        /// </summary>
        public class ProcessCsvResponse{
            private ValraNix.API.Entities.HL7Room _room;
            private string _message;
            private bool _isValid;
            public ValraNix.API.Entities.HL7Room room {
                get => _room;
                set => _room = value;
            }
            
            public string message {
                get => _message;
                set => _message = value;
            }
            
            public bool isValid {
                get => _isValid;
                set => _isValid = value;
            }
        }

        /// <summary>
        /// Empty strings pass because only null is checked. The duplicate scan uses ordinal string
        /// equality against rooms already accepted from this request, and only accepted rows are
        /// stripped of quotes.
        /// </summary>
        private ProcessCsvResponse processCSV(HL7Room room, List<HL7Room> rooms) {
            HL7Controller.ProcessCsvResponse rowResult= new HL7Controller.ProcessCsvResponse();
            if (room.Bed == null || room.PhoneNumber == null || room.RoomNumber == null) {
                log.Debug(REQUIRED);
                rowResult.room = null;
                rowResult.message=REQUIRED;
                return rowResult;
            }else{
                // The scan walks every accepted room, so the cost grows with the number of rows
                // already imported.
                foreach (HL7Room r in rooms) {
                    if(r.Bed == room.Bed && r.PhoneNumber == room.PhoneNumber && r.RoomNumber == room.RoomNumber)
                    {
                        log.Debug(DUPLICATED + Keys.Comma + Keys.Bed +room.Bed +']'+ Keys.Comma + Keys.PhoneNumber +room.PhoneNumber +']'+ Keys.Comma + Keys.RoomNumber +room.RoomNumber+']');
                        rowResult.room = null;
                        rowResult.message=Keys.Duplicated + Keys.Comma + Keys.Bed +room.Bed +']'+ Keys.Comma + Keys.PhoneNumber +room.PhoneNumber +']'+ Keys.Comma + Keys.RoomNumber +room.RoomNumber+']';
                        return rowResult;
                    }
                }
            }
            // Double-quote characters are removed anywhere in the value, for example "\"12\""
            // becomes "12".
            room.Bed = room.Bed.Replace("\"","");
            room.PhoneNumber = room.PhoneNumber.Replace("\"","");
            room.RoomNumber = room.RoomNumber.Replace("\"","");
            rowResult.message=Keys.completeCSVImport;
            rowResult.room = room;
            return rowResult; //Ok
        }

        /// <summary>
        /// Two rooms are equal when Bed, RoomNumber and PhoneNumber all match ordinally. It expects
        /// non-null fields, which processCSV ensures for imported rooms.
        /// </summary>
        public class HL7RoomComparer : IEqualityComparer<HL7Room>
        {
            public bool Equals(ValraNix.API.Entities.HL7Room x, ValraNix.API.Entities.HL7Room y)
            {
                if(x.Bed.Equals(y.Bed))
                {
                    if(x.RoomNumber.Equals(y.RoomNumber))
                        return x.PhoneNumber.Equals(y.PhoneNumber);
                }
                return false;
            }
            public int GetHashCode(ValraNix.API.Entities.HL7Room obj)
            {
                // The sum of the three field hashes wraps in the default unchecked context. Equal
                // rooms always hash alike; rooms with swapped values may collide, and Equals still
                // tells them apart.
                return obj.PhoneNumber.GetHashCode()+ obj.RoomNumber.GetHashCode()+obj.Bed.GetHashCode();
            }
        }
    }
}
