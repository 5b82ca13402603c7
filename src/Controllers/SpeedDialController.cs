/*
 * Exposes HTTP endpoints for a tenant's speed dial lists and their directory entries: reading,
 * searching, creating, renaming, deleting, editing single entries, replacing the entry list and
 * bulk import from uploaded CSV files. Each endpoint reads the caller's token for its tenant id
 * and delegates storage to the SpeedDialModel singleton, so most edits load a speed dial, change
 * its SpeedDialDirectoryUsers list in memory and write the whole object back with UpdateSpeedDial.
 * Name uniqueness is enforced per tenant for public lists and per owner for private ones, through
 * CheckVariables on create and inline checks on update. CSV import filters rows with
 * processCsvLine, removes Name-and-Number duplicates with CometaSpeedDialComparer, marks groups
 * that use the list for synchronization and replies with a CSV log of the rejected rows.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Net;
using System.Collections.Generic;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using System.Configuration;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using valranix.Entities;
using System.Linq;
using CsvHelper;
using ValraNix.API.Services.security;

namespace ValraNix.API.Controllers
{
	/// <summary>
	/// Routes are declared on each action, so every endpoint path is listed in full on its own
	/// method.
	/// </summary>
	public class SpeedDialController : BaseController
    {
        /// <summary>
        /// Messages for rejected CSV rows; processCsvLine puts REQUIRED or OK into its response,
        /// and DUPLICATED is written to the debug log only.
        /// </summary>
        public const string DUPLICATED = "Duplicated user in list, Display Name, Number and Mail are unique";
        public const string REQUIRED = "Name, Display Name and number are required";
        public const string COLUMN_NUMBER = "Unexpected number of columns.";
        public const string OK = "csv row added";

        /// <summary>
        /// One logger shared by all requests, named after the controller type.
        /// </summary>
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Result of checking one CSV row: speedDialDirectoryUser holds the accepted row, or null
        /// when the row was rejected, and message holds the reason.
        /// </summary>
        public class ProcessCsvResponse
        {
            private SpeedDialDirectoryUser speedDialDirectoryUserResult;
            private string messageData;

            public SpeedDialDirectoryUser speedDialDirectoryUser { get => speedDialDirectoryUserResult; set => speedDialDirectoryUserResult=value; }
            public string message { get => messageData; set => messageData=value; }

            public ProcessCsvResponse() { }
        }

        /// <summary>
        /// Request body for deleteEntry; an entry is removed only when both its Name and Number
        /// match these values.
        /// </summary>
        public class RemoverSpeedDialEntry
        {
            private string speedDialNameData;
            private string speedDialNumberData;

            public string Name { get => speedDialNameData; set => speedDialNameData=value; }
            public string Number { get => speedDialNumberData; set => speedDialNumberData=value; }

            public RemoverSpeedDialEntry() { }
        }


        /// <summary>
        /// Returns one page of the tenant's public speed dials; offset and max go to the model
        /// unchanged.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/{offset}/{max}")]
        [Microsoft.AspNetCore.Mvc.HttpGet]
        public IActionResult Get(int offset, int max)
        {
            Token token = GetTokenFromHeader();

            logger.Debug("SpeedDialController.Get()");
            Page<SpeedDialView> speedDialPage = null;

            try
            {
                speedDialPage = SpeedDialModel.GetInstance().GetPublicSpeedDial(offset, max, token.TenantId);
            }
            catch (Exception ex)
            {
                // The exception is only logged, so a failed read still answers 200 with a null
                // body.
                logger.Error("[GET] Error adding data - " + ex.ToString());
            }

            return Ok(speedDialPage);
        }

        /// <summary>
        /// The search text is the raw JSON string body; as in Get, a failure is logged and the
        /// reply is 200 with a null page.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/search/{offset}/{max}")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public IActionResult Search([Microsoft.AspNetCore.Mvc.FromBody] string query, int offset, int max)
        {
            logger.Debug("SpeedDialController.Search()");

            Token token = GetTokenFromHeader();
            Page<SpeedDialView> speedDialList = null;

            try
            {
                speedDialList = SpeedDialModel.GetInstance().Search(query,offset, max, token.TenantId);
            }
            catch (Exception ex)
            {
                logger.Error("Error searching into spedDial list - query =" + query + " - Detail: " + ex.ToString());
            }

            return Ok(speedDialList);
        }
        

        /// <summary>
        /// Returns one speed dial by id, with no tenant check in this action.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/{id}")]
        public IActionResult GetSpeedDial(string id)
        {
			logger.Debug("SpeedDialController.GetSpeedDial() " + id);
            SpeedDial speedDialResult = SpeedDialModel.GetInstance().GetSpeedDial(id);
            int i;
            // Entries without an Id get one made from the list's Id and their index, e.g. the
            // third entry of list "abc" becomes "abc_2"; this happens only in the response and is
            // not saved.
            if (!(speedDialResult.SpeedDialDirectoryUsers is null))
                for (i = 0; i < speedDialResult.SpeedDialDirectoryUsers.Count; i++)
                {
		    if (speedDialResult.SpeedDialDirectoryUsers[i].Id is null)
			    speedDialResult.SpeedDialDirectoryUsers[i].Id = speedDialResult.Id + "_" + i.ToString();
                }
	    return Ok(speedDialResult);
        }

        /// <summary>
        /// Combines the group's speed dials with those of the operator whose email matches the
        /// token's LoginId, group lists first.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("api/vs2/speedDial/group/{id}")]
        // Versão 1.8, retorna o speed dial de grupo antigo e do operador quando informado o id do grupo.
        public IActionResult GetSpeedDialByGroupVs2(string id)
        {
            logger.Debug("SpeedDialController.GetSpeedDialByGroup()" + id);
            Token token = GetTokenFromHeader();
            List<SpeedDial> speedDialListResult = null;
            try
            {
                // If no operator matches, reading its Id throws and the action answers 400.
                Operator operatorResult = OperatorModel.GetInstance().GetOperatorByEmail(token.LoginId);
                List<SpeedDial> speedGroup = SpeedDialModel.GetInstance().GetSpeedDialByGroup(id);
                List<SpeedDial> speedOperator = SpeedDialModel.GetInstance().GetSpeedDialByOperator(operatorResult.Id);
                // A null group result is treated as "no group lists", so only the operator's lists
                // are returned.
                if (speedGroup != null)
                {
                    speedDialListResult = speedGroup.Concat(speedOperator).ToList();
                }
                else
                {
                    speedDialListResult = speedOperator.ToList();
                }
                return Ok(speedDialListResult);
            }
            catch (Exception ex)
            {
                logger.Error("Error getting speedDialByOperator id=" + id + "\n Detail: " + ex.ToString());
                return BadRequest("Error in get call");
            }
        }



        /// <summary>
        /// Returns the speed dials linked to a group id; any model exception becomes a 400 with a
        /// generic message.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/group/{id}")]
	public IActionResult GetSpeedDialByGroup(string id)
        {
	 logger.Debug("SpeedDialController.GetSpeedDialByGroup()" + id);
            List<SpeedDial> speedDialResult = null;
            try
            {
                speedDialResult = SpeedDialModel.GetInstance().GetSpeedDialByGroup(id);
            }
            catch (Exception ex)
            {
                logger.Error("Error getting speedDialByGroup id=" + id + "\n Detail: " + ex.ToString());
                return BadRequest("Error in get call");
            }

            return Ok(speedDialResult);
	}

        /// <summary>
        /// Same as the group lookup, keyed by operator id.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/operator/{id}")]
        public IActionResult GetSpeedDialByOperator(string id)
        {
	    logger.Debug("SpeedDialController.GetSpeedDialByOperator()" + id);
            List<SpeedDial> speedDialResult = null;
            try
            {
                speedDialResult = SpeedDialModel.GetInstance().GetSpeedDialByOperator(id);
            }
            catch (Exception ex)
            {
                logger.Error("Error getting speedDialByOperator id=" + id + "\n Detail: " + ex.ToString());
                return BadRequest("Error in get call");
            }

            return Ok(speedDialResult);
	}

        // POST api/SpeedDial a pessoa tem que criar uma lista de numero que quer que fica no AD pessoal e manda pro banco..
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public IActionResult Post([Microsoft.AspNetCore.Mvc.FromBody]SpeedDial value)
        {
            // Creates a speed dial in the caller's tenant after the name-uniqueness check in
            // CheckVariables.
            logger.Debug("SpeedDialController.Post()");

            Token token = GetTokenFromHeader();

            SpeedDial speedDialresult = null;


            // A false result covers both a name clash and a private list with no Owner.
            if (!CheckVariables(value, token))
            {
                return BadRequest("Unable to create duplicated name");
            }


	    // A public list is owned by the user found by the email in UserInfo(); if no user matches,
	    // Owner keeps whatever the request sent.
	    if (!value.IsPrivate)
	    {
	    	Token userToken = UserInfo();
            	User userResult = UserModel.GetInstance().GetUserByEmail(userToken.LoginId);
		if (userResult != null)
		    value.Owner = userResult.Id;
	    }



            try
            {
                speedDialresult = SpeedDialModel.GetInstance().AddSpeedDial(value, token.TenantId);
            }
            catch (Exception ex)
            {
                logger.Error("Error adding speedDial - " + ex.ToString());
                // Every exception from AddSpeedDial gets this same reply, whatever its cause.
                return BadRequest("Name, Display Name and number are required");
            }


	    return Ok(speedDialresult);
        }

	
        /// <summary>
        /// Like Post, but without reassigning the owner of public lists, and with the name check
        /// inside the try block so its exceptions also become 400.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/list/")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public IActionResult PostList([Microsoft.AspNetCore.Mvc.FromBody]SpeedDial value)
        {
            try
            {
                logger.Debug("SpeedDialController.PostList()"); Token token = GetTokenFromHeader();

                if (!CheckVariables(value, token))
                {
                    return BadRequest("Unable to create duplicated name, ou type correto de parametros");
                }
                SpeedDial speedDialresult = SpeedDialModel.GetInstance().AddSpeedDial(value, token.TenantId);
                return Ok(speedDialresult);
            }
            catch (Exception ex)
            {
                logger.Error("Error adding speedDial - " + ex.ToString());
                return BadRequest("Name, Display Name and number are required");
            }
	}

        /// <summary>
        /// Returns true when the name is free: public lists need a unique Name among the tenant's
        /// public lists, private lists need a non-empty Owner and a Name unique among that owner's
        /// lists in the tenant.
        /// </summary>
        private Boolean CheckVariables(SpeedDial value, Token token)
        {
            if (!value.IsPrivate)
            {
                SpeedDial speedDialResult = SpeedDialModel.GetInstance().GetSpeedDialByNameAndTenantIdAndPublic(value.Name, token.TenantId);
                if (speedDialResult != null)
                {
                    return false;
                }
            }
            else
            {
                if (String.IsNullOrEmpty(value.Owner))
                    return false;
                SpeedDial speedDialResult = SpeedDialModel.GetInstance().GetSpeedDialByNameAndOwnerTenantId(value.Name, token.TenantId, value.Owner);
                if (speedDialResult != null)
                {
                    return false;
                }
            }
            return true;
        }


	    // Adiconar uma nova entrada na lista telefonica todas (hosted)
        [Microsoft.AspNetCore.Mvc.HttpPut]
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/addEntry/{id}")]
        public IActionResult AddEntryIntoSpeedDial(string id, [Microsoft.AspNetCore.Mvc.FromBody]SpeedDialDirectoryUser speedDialEntry)
        {
            // Appends one entry after rejecting it when an entry with the same Name and Number
            // already exists (exact, case-sensitive string match), then saves the whole list.
            logger.Debug("SpeedDialController.AddEntryIntoSpeedDial() " + id);

            Token token = GetTokenFromHeader();
            Boolean result = false;
            try
            {
                SpeedDial speedDialResult = SpeedDialModel.GetInstance().GetSpeedDial(id);
                // A speed dial that doesn't exist, or has a null entry list, throws here and is
                // answered with the generic 400.
                if(speedDialResult.SpeedDialDirectoryUsers.Find(sDirectoryUser => sDirectoryUser.Name == speedDialEntry.Name && sDirectoryUser.Number == speedDialEntry.Number)!=null)
                {
                    return BadRequest("Error updating speedDial sd");
                }
                speedDialResult.SpeedDialDirectoryUsers.Add(speedDialEntry);
                result = SpeedDialModel.GetInstance().UpdateSpeedDial(id, speedDialResult, token.TenantId);
            }
            catch (Exception ex)
            {
                logger.Error("Error updating speedDial id =" + id +" - " + ex.ToString());
                return BadRequest("Error updating speedDial");
            }

            return Ok(result);
        }

	    // Updatar uma nova entrada na lista telefonica todas (hosted)
        [Microsoft.AspNetCore.Mvc.HttpPut]
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/updateEntry/{id}")]
        public IActionResult UpdateEntryIntoSpeedDial(string id, [Microsoft.AspNetCore.Mvc.FromBody]SpeedDialUpdater speedDialEntry)
        {
            // Replaces the entry found by OldName and OldNumber with a new entry built from the
            // body's other fields.
            logger.Debug("SpeedDialController.AddEntryIntoSpeedDial() " + id);

            Token token = GetTokenFromHeader();
            Boolean result = false;
            try
            {
                SpeedDial speedDialResult = SpeedDialModel.GetInstance().GetSpeedDial(id);
                SpeedDialDirectoryUser speedDialEntryToRemove = speedDialResult.SpeedDialDirectoryUsers.Find(sDirectoryUser => sDirectoryUser.Name == speedDialEntry.OldName && sDirectoryUser.Number == speedDialEntry.OldNumber);
                if (speedDialEntryToRemove is null)
                {
                    return BadRequest("Error updating speedDial me");
                }
                // The replacement is appended at the end, so an edited entry moves to the last
                // position in the list.
                speedDialResult.SpeedDialDirectoryUsers.Remove(speedDialEntryToRemove);
                // Only the fields copied here survive the edit; an entry's Id, for instance, is
                // not carried over.
                SpeedDialDirectoryUser updatedEntry = new SpeedDialDirectoryUser()
                {
                    Name = speedDialEntry.Name,
                    Number = speedDialEntry.Number,
                    NumberView = speedDialEntry.NumberView,
                    DisplayName = speedDialEntry.DisplayName,
                    Department = speedDialEntry.Department,
                    Email = speedDialEntry.Email,
                    Partition = speedDialEntry.Partition,
                    ExchangeStatus = speedDialEntry.ExchangeStatus
                };
                speedDialResult.SpeedDialDirectoryUsers.Add(updatedEntry);
                result = SpeedDialModel.GetInstance().UpdateSpeedDial(id, speedDialResult, token.TenantId);
            }
            catch (Exception ex)
            {
                logger.Error("Error updating speedDial id =" + id + " _ " +ex.ToString());
                return BadRequest("Error updating speedDial");
            }


            return Ok(result);
        }


        // Adiconar uma nova lista na lista telefonica todas (hosted)
        [Microsoft.AspNetCore.Mvc.HttpPost]
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/addEntryList/{id}")]
        public IActionResult AddEntryListIntoSpeedDial(string id, [Microsoft.AspNetCore.Mvc.FromBody]SpeedDialDirectoryUserList speedDialList)
        {
            // Replaces the whole entry list with the posted one, after removing Name-and-Number
            // duplicates; existing entries are not merged in.
            logger.Debug("SpeedDialController.AddEntryListIntoSpeedDial() " + id);

	    Token token = GetTokenFromHeader();
            Boolean result = false;
            try
            {
                SpeedDial speedDialResult = SpeedDialModel.GetInstance().GetSpeedDial(id);
                if (!(speedDialResult is null))
                {
                    // Distinct keeps the first of each group of duplicates, so the earliest posted
                    // copy wins.
                    speedDialList = removeDuplicatedFromList(speedDialList);
                    speedDialResult.SpeedDialDirectoryUsers = speedDialList.SpeedDialList;
                    result = SpeedDialModel.GetInstance().UpdateSpeedDial(id, speedDialResult, token.TenantId);
                    return Ok(result);
                }
                return BadRequest("Error updating speedDial, speeddial is null");
            }
            catch (Exception ex)
            {
                logger.Error("Error importing list into speedDial id und error =" + id + "-" + ex.ToString());
                return BadRequest("Error updating speedDial");
            }
        }


        /// <summary>
        /// Removes every entry whose Name and Number both equal the body's values, then saves the
        /// list, even if nothing matched.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpPut]
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/deleteEntry/{id}")]
        public IActionResult DeleteEntryFromSpeedDial(string id, [Microsoft.AspNetCore.Mvc.FromBody]RemoverSpeedDialEntry value)
        {
            logger.Debug("SpeedDialController.DeleteEntryFromSpeedDial() " + id);

            Token token = GetTokenFromHeader();
            Boolean result = false;
            try
            {
                SpeedDial speedDialResult = SpeedDialModel.GetInstance().GetSpeedDial(id);
                // A null Name or Number in the body throws here and is answered with 400.
                speedDialResult.SpeedDialDirectoryUsers.RemoveAll(directoryUser => value.Name.Equals(directoryUser.Name) && value.Number.Equals(directoryUser.Number));
                result = SpeedDialModel.GetInstance().UpdateSpeedDial(id, speedDialResult, token.TenantId);

            }
            catch (Exception ex)
            {
                logger.Error("Error Deleting entry speedDial id und error =" + id + "-" + ex.ToString());
                return BadRequest("Error updating speedDial");
            }
            return Ok(result);
        }


        /// <summary>
        /// Saves the posted speed dial over the stored one, rejecting a rename that would clash
        /// with an existing list name.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpPut]
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/{id}")]
        public IActionResult Put(string id, [Microsoft.AspNetCore.Mvc.FromBody]SpeedDial value)
        {
            logger.Debug("SpeedDialController.Put() " + id);

            Token token = GetTokenFromHeader();

            try
            {
                SpeedDial speedDialResult = SpeedDialModel.GetInstance().GetSpeedDial(id);
                // The public lookup runs for every request, but its result is only used when the
                // posted list is public.
                SpeedDial publicNamesake = SpeedDialModel.GetInstance().GetSpeedDialByNameAndTenantIdAndPublic(value.Name, token.TenantId);
       
                if (!value.IsPrivate)
                {
                    // A clash only matters on a rename: keeping the same name never fails here,
                    // e.g. renaming "Sales" to "Support" fails only if a public "Support" already
                    // exists.
                    if (speedDialResult.Name != value.Name && publicNamesake != null)
                    {
                        logger.Error("Error updating speedDial " + value.Name);
                        return BadRequest("Error updating speedDial");
                    }
                }

                SpeedDial privateNamesake = null;
                // The private-name check applies to any posted list that carries an Owner, public
                // or private.
                if (value.Owner != null)
                {
                    privateNamesake = SpeedDialModel.GetInstance().GetSpeedDialByNameAndOwnerTenantId(value.Name, token.TenantId, value.Owner);
                }

                if (speedDialResult.Name != value.Name && privateNamesake != null)
                {
                    logger.Error("Error updating speedDial " + value.Name);
                    return BadRequest("Error updating speedDial");
                }

		if (!SpeedDialModel.GetInstance().UpdateSpeedDial(id, value, token.TenantId))
                    return BadRequest("Error updating speedDial");
            }
            catch (Exception ex)
            {
                logger.Error("Error updating speedDial id =" + id + " name = " + value.Name + " - Detail: " + ex.ToString());
                return BadRequest("Error updating speedDial");
            }

            // The reply echoes the posted object, not a fresh read from storage.
            return Ok(value);
        }

        /// <summary>
        /// Updates a private speed dial identified by value.Id; the operatorId route value is used
        /// only in log messages.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpPut]
        [Microsoft.AspNetCore.Mvc.Route("api/privatespeedDial/{operatorId}")]
        public IActionResult PutPrivate(string operatorId, [Microsoft.AspNetCore.Mvc.FromBody]SpeedDial value)
        {
            logger.Debug("SpeedDialController.Put() " + operatorId);

            Token token = GetTokenFromHeader();

            try
            {
                SpeedDial speedDialResult = SpeedDialModel.GetInstance().GetSpeedDial(value.Id);
                SpeedDial privateNamesake = SpeedDialModel.GetInstance().GetSpeedDialByNameAndOwnerTenantId(value.Name, token.TenantId, value.Owner);

		// As in Put, a name clash only fails the update when the name changes.
		if (speedDialResult.Name != value.Name)
                {
                   if (privateNamesake != null)
                   {
                       logger.Error("Error updating speedDial " + value.Name);
                       return BadRequest("Error updating speedDial");
                   }
                }

                // Both the stored owner and the posted owner must equal the id of the operator
                // matching the token's LoginId, so the owner can't be changed or spoofed through
                // this call.
                if (speedDialResult.Owner != value.Owner || value.Owner != OperatorModel.GetInstance().GetOperatorByEmail(token.LoginId)?.Id)
                {
                    logger.Error("Token do operador nao corresponde ao dono da speedDial, nao eh possivel alterar");
		    return BadRequest("Error updating speedDial");
                }

		if (!SpeedDialModel.GetInstance().UpdateSpeedDial(value.Id, value, token.TenantId))
                    return BadRequest("Error updating speedDial");
            }
            catch (Exception ex)
            {
                logger.Error("Error updating speedDial id =" + operatorId + " name = " + value.Name + " - " + ex.ToString());
                return BadRequest("Error updating speedDial");
            }

            return Ok();
        }



        /// <summary>
        /// Deletes a speed dial only when it exists and belongs to the caller's tenant; any failure
        /// answers 400 with the NotFound status value as body.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpDelete]
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/{id}")]
        public IActionResult Delete(string id)
        {
            logger.Debug("SpeedDialController.Delete() " + id);

            Token token = GetTokenFromHeader();
            SpeedDial speedDialResult = SpeedDialModel.GetInstance().GetSpeedDial(id);
            // as in UpdateSpeedDial, a speed dial of another tenant is not removed
            if (speedDialResult?.TenantId == null || speedDialResult.TenantId != token?.TenantId || !SpeedDialModel.GetInstance().RemoveSpeedDial(id))
            {
                logger.Error("Error speedDial " + id + " not found");
                return BadRequest(HttpStatusCode.NotFound);
            }
            return Ok();
        }

        /// <summary>
        /// Same rule and behaviour as Delete, under the private route.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpDelete]
        [Microsoft.AspNetCore.Mvc.Route("api/privatespeedDial/{id}")]
        public IActionResult DeletePrivate(string id)
        {
            logger.Debug("SpeedDialController.Delete() " + id);

            Token token = GetTokenFromHeader();
            SpeedDial speedDialResult = SpeedDialModel.GetInstance().GetSpeedDial(id);
            // as in UpdateSpeedDial, a speed dial of another tenant is not removed
            if (speedDialResult?.TenantId == null || speedDialResult.TenantId != token?.TenantId || !SpeedDialModel.GetInstance().RemoveSpeedDial(id))
            {
                logger.Error("Error speedDial " + id + " not found");
                return BadRequest(HttpStatusCode.NotFound);
            }
            return Ok();
        }


        /// <summary>
        /// Rebuilds a speed dial's entry list from the uploaded CSV files and returns the rejected
        /// rows as a CSV download.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/import/{id}")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public async System.Threading.Tasks.Task<IActionResult> importDataFromCsv(string id)
        {
            string fileToImport = "";
            Token token = null;
            SpeedDial speedDilResult = null;
            List<string> csvLog = null;

            token = GetTokenFromHeader();
            // This setting is used as a folder prefix, both for temporary copies of the uploads
            // and for the daily import log.
            string url = ConfigurationManager.AppSettings["ACTIVEDIRECTORYXML"];
            DateTime localDate = DateTime.Now;
            string dateDescr = localDate.ToString("yyyyMMdd");

            logger.Debug("SpeedDialController.importDataFromCsv() STEP 4 - " + id);
            logger.Debug("SpeedDialController.importDataFromCsv() STEP 1");

            Microsoft.AspNetCore.Http.HttpRequest request = this.HttpContext.Request;
            bool error = false;
            ResponseData<SpeedDial> responseData = new ResponseData<SpeedDial>();
            responseData.Message = "";
            string destination = "";
            long logStart = 0;

            speedDilResult = SpeedDialModel.GetInstance().GetSpeedDial(id);
            // The stored entries are discarded before parsing, so the import replaces the list;
            // with no uploaded files the list is saved empty.
            speedDilResult.SpeedDialDirectoryUsers = new List<SpeedDialDirectoryUser>();
            logger.Debug("SpeedDialController.importDataFromCsv() STEP 3");

            csvLog = new List<string>();

            if (request.Form.Files.Count > 0)
            {
                logger.Debug("SpeedDialController.importDataFromCsv() STEP 2");

                foreach (var file in request.Form.Files)
                {
                    var filename = Path.GetFileNameWithoutExtension(file.FileName);
                    // The upload is saved under its name without extension, so two uploads with
                    // the same base name overwrite each other's temporary copy.
                    var uploadPath = url + filename;

                    using (var fileStream = new FileStream(uploadPath, FileMode.Create))
                    {
                        file.CopyTo(fileStream);
                    }

                    // The copy is closed before being reopened for reading, which the file lock
                    // requires.
                    using (StreamReader reader = new StreamReader(uploadPath))
                    {
                        CsvReader csv = new CsvReader(reader);

                        // A null HeaderValidated turns off CsvHelper's header check, leaving
                        // column matching to SpeedDialCSVClassMap.
                        csv.Configuration.HeaderValidated = null;
                        csv.Configuration.RegisterClassMap<SpeedDialCSVClassMap>();

                        string message = "";

                        // Only missing Name, DisplayName or Number columns are recorded in the
                        // returned log; the callback does not throw, so other missing columns pass
                        // silently.
                        csv.Configuration.MissingFieldFound = (headerNames, index, context) =>
                        {
                            if (headerNames.Contains("Name") || headerNames.Contains("DisplayName") || headerNames.Contains("Number"))
                            {
                                string fields = string.Join(", ", headerNames);
                                message = "Missing field(s) " + fields + " at index " + index.ToString() + ", line ignored";
                                logger.Debug(message);
                                csvLog.Add(message);
                                logger.Debug("SpeedDialController.importDataFromCsv() missing field registered");
                            }
                        };
                        // Malformed rows are recorded by their raw row number in the log returned
                        // to the caller.
                        csv.Configuration.BadDataFound = context =>
                        {
                            message = string.Format("Bad data found on row {0}", context.RawRow);
                            logger.Debug(message);
                            csvLog.Add(message);
                        };
                        // Reading exceptions are written to the debug log only and never reach the
                        // returned CSV log.
                        csv.Configuration.ReadingExceptionOccurred = readingException =>
                        {
                            message = "Error reading csv - " + readingException.Message;
                            logger.Debug(message);
                        };

                        try
                        {
                            // GetRecords reads lazily, so parsing errors surface inside the
                            // foreach and are handled by the catches below.
                            var records = csv.GetRecords<SpeedDialDirectoryUser>();
                            // Counts data records from 1, not file lines, so a header line is not
                            // included in the reported number.
                            int lineNumber = 1;

                            foreach (var item in records)
                            {
                                // Each row is checked against the entries accepted so far from all
                                // files of this request, so duplicates across files are caught
                                // too.
                                ProcessCsvResponse line = processCsvLine(item, speedDilResult.SpeedDialDirectoryUsers);
                                if (line.speedDialDirectoryUser != null)
                                    speedDilResult.SpeedDialDirectoryUsers.Add(line.speedDialDirectoryUser);
                                else
                                {
                                    error = true;
                                    message = "Error adding in line = " + line.message + ", ao importar linha = " + lineNumber.ToString();
                                    logger.Debug(message);
                                    csvLog.Add(message);
                                }

                                lineNumber++;
                            }
                        }
                        catch (CsvHelper.MissingFieldException ex)
                        {
                            // This path returns before the list is saved or the groups are marked,
                            // and before the uploaded copy is deleted.
                            logger.Error("Error Importing Miss field Exception - " + ex.ToString());
                            return Ok(responseData);
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Error Importing Generic Exception - " + ex.ToString());
                            return BadRequest("Error processing line");
                        }
                    }

                    // The temporary copy is removed only after its rows were read successfully.
                    FileInfo finfo = new System.IO.FileInfo(uploadPath);
                    finfo.Delete();

                    logger.Debug("ChatController.UploadFile() File deleted");
                }
            }

            logger.Debug("SpeedDialController.importDataFromCsv() file = " + fileToImport);

            // A second pass removes entries equal in Name and Number, keeping the first, since
            // processCsvLine matches on different fields.
            speedDilResult.SpeedDialDirectoryUsers = speedDilResult.SpeedDialDirectoryUsers.Distinct(new CometaSpeedDialComparer()).ToList();

            // The rebuilt list is saved even when some rows were rejected.
            SpeedDialModel.GetInstance().UpdateSpeedDial(id, speedDilResult, token.TenantId);

            // Rejected rows only change the message; they don't stop the import or change the
            // status code.
            if (error)
            {
                responseData.Message = "Arquivo processado com erros";
            }

            // add speedDial synchronization
            try
            {
                // Every group whose SpeedDials list holds this id is stamped with the current time
                // and SyncStatus "INSERT" so it is picked up for synchronization.
                IList<Group> operatorGroups = GroupModel.GetInstance().GetGroups();

                foreach (Group group in operatorGroups)
                {
                    if (group.SpeedDials != null)
                    {
                        if (group.SpeedDials.Contains(speedDilResult.Id))
                        {
                            group.LastModified = DateTime.Now;
                            group.SyncStatus = "INSERT";

			    // Each group is saved under its own TenantId, read from the group itself.
			    GroupModel.GetInstance().UpdateGroup(group.Id, group, group.TenantId);
                       }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged and the import still returns its log.
                logger.Error("ChatController.UploadFile() Unable to create builderSpeedDial - " + ex.ToString());
            }

            fileToImport = ConfigurationManager.AppSettings["ACTIVEDIRECTORYXML"];
            // One log file per local day, e.g. an import on the 5th of March 2024 writes to
            // "selvedexForwardLog20240305" under the configured folder.
            destination = fileToImport + "/selvedexForwardLog" + dateDescr;


            try
            {
                // Append mode creates the file if needed and adds to any earlier imports of the
                // same day.
                using (FileStream logStream = new FileStream(destination, FileMode.Append, FileAccess.Write))
                using (StreamWriter logWriter = new StreamWriter(logStream))
                {
                    // The length before writing marks where this import's lines start in the file.
                    logStart = logStream.Length;
                    foreach (var s in csvLog)
                    {
                        logWriter.WriteLine(s);
                    }
                }
            }
            catch(FileNotFoundException ex)
            {
                logger.Error("Error Importing Log processed csv line FileNotFoundException" + ex.ToString());
                return null;
            }



            using (FileStream fstream = new FileStream(destination, FileMode.Open))
            {
                // the lines of this import only, not those of the day's earlier imports
                fstream.Position = logStart;

                // The buffer size is what was appended by this import; it is zero when no rows
                // were rejected, giving an empty download.
                byte[] byteArrayIn = new byte[fstream.Length - logStart];
                int read = 0;

                // Read can return fewer bytes than asked, so the loop continues until the buffer
                // is full.
                while (read < byteArrayIn.Length)
                    read += fstream.Read(byteArrayIn, read, byteArrayIn.Length - read);

                FileContentResult result = new FileContentResult(byteArrayIn, "text/csv");
                // The download is named "Result" plus the date, with no extension.
                result.FileDownloadName = "Result" + dateDescr;

                return result;
            }
        }

        /// <summary>
        /// Writes a fresh CSV template to disk and returns its bytes as a download.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("api/speedDial/template")]
        [Microsoft.AspNetCore.Mvc.HttpGet]
        // Essa diretiva diz que o conteúdo retornado será do tipo csv, isso nos ajudará na identificação do WEBAPI
        [Microsoft.AspNetCore.Mvc.Produces("application/csv")]
        public IActionResult GetTemplate()
        {
            logger.Debug("SpeedDialController.GetTemplate()");

            // Será o caminho completo onde está o csv template
            string file = null;
            // Será o nome do arquivo template
            string fileName = null;
            // The template lives in the folder from this setting; the file name starts with a
            // backslash to act as the path separator.
            string path = ConfigurationManager.AppSettings["SETUP COMETA ROOT"];
            fileName = "\\SpeedDialEntries.csv";
            file = path + fileName;

            // Opening with append set to false overwrites the template on every call.
            using (StreamWriter writer = new StreamWriter(file, false))
            {
                writer.WriteLine("Name, DisplayName, Number, Email, Partition");
                writer.WriteLine("0100,USUARIO DE TESTE1, 0100, Partição USA");
                writer.Close();
            }

            logger.Debug("ChatController.GetTemplate()  Csv file construído com sucesso!!!");

            logger.Debug("Get file pointer CSV Template!");
            /**
             * Código que carrega o template csv na stream e retorna para o navegador
             * */
            FileStream fsSource = null;
            try { 
                // COnstrói a stream com o arquivo csv
                fsSource = new FileStream(file, FileMode.Open);
            }
            catch(FileNotFoundException ex)
            {
                logger.Error("Error opening file - " + ex.ToString());
                return null;
            }
            // Posiciona o ponteiro do arquivo no início
            fsSource.Position = 0;

            // The whole file is loaded into memory; the template is two short lines.
            byte[] byteArrayIn = new byte[fsSource.Length];
            int read = 0;

            // Lê o conteúdo do stream e constrói um array de bytes que será retornado ao navegador
            while (read < fsSource.Length)
                read += fsSource.Read(byteArrayIn, read, Convert.ToInt32(fsSource.Length) - read);
            // The stream is disposed by hand, since it was opened outside a using block.
            fsSource.Dispose();

            // Constrói uma instância FileContentResult passando o array de bytes lido do stream
            FileContentResult result = new FileContentResult(byteArrayIn, "text/csv");
            // Determina o nome do arquivo carregado na stream com FileDownloadName, pode sre qualquer nome
            result.FileDownloadName = fileName;
            // The download name is the same string used to build the path, leading backslash
            // included.
            return result;
        }


	


        /// <summary>
        /// Accepts or rejects one CSV row against the entries already accepted; a null entry in the
        /// response means rejection, and the message gives the reason.
        /// </summary>
        private ProcessCsvResponse processCsvLine(SpeedDialDirectoryUser item, List<SpeedDialDirectoryUser> speedDialDirectoryUsers)
        {
            SpeedDialDirectoryUser tempLine = null;
            ProcessCsvResponse response = new ProcessCsvResponse();
            try
            {
                // Only empty strings are rejected here; a null field passes this check.
                if (item.DisplayName == String.Empty || item.Name == String.Empty || item.Number == String.Empty)
                {
                    logger.Debug(SpeedDialController.REQUIRED);
                    response.message = SpeedDialController.REQUIRED;
                    response.speedDialDirectoryUser = null;
                    return response;
                }

                // The first existing entry that matches ends the scan with a duplicate result.
                foreach (SpeedDialDirectoryUser searchUser in speedDialDirectoryUsers)
                {
                    // An entry is a duplicate when its DisplayName equals the row's, or its Number
                    // equals the row's Name, or the row has an Email equal to the entry's; e.g.
                    // the row Name "0100", Email empty against an entry with Number "0100" is
                    // rejected.
                    if (searchUser.DisplayName != item.DisplayName &&
                        searchUser.Number != item.Name)
                    {
                        if ((item.Email is null) || (item.Email == string.Empty))
                        {
                            continue;
                        }
                        else if (searchUser.Email != item.Email)
                        {
                            continue;
                        }
                    }
                    logger.Debug(SpeedDialController.DUPLICATED + "\n" + item.DisplayName
                                    + " Número: " + item.Name
                                    + " Email: " + item.Email);
                    response.message = "Nome já cadastrado - Nome: " + item.DisplayName + " Número: " + item.Name + " Email: " + item.Email;
                    response.speedDialDirectoryUser = null;

                    return response;
                }

                // Spaces and two specific characters are stripped from the number before it is
                // stored, after the duplicate scan, so the scan sees the raw number.
                item.Number = item.Number.Replace("\u8207", "");
                item.Number = item.Number.Replace(" ", "");
                item.Number = item.Number.Replace("\u8206", "");

                // The accepted row is the parsed record itself, not a copy.
                response.message = SpeedDialController.OK;
                tempLine = item;
                response.speedDialDirectoryUser = tempLine;


                return response;
            }
            catch (Exception ex)
            {
                // Any exception, such as a null Number reaching Replace, leaves the response with
                // no entry and no message, so the caller counts the row as failed.
                logger.Error("Error processing MyProcessCsvReadingExceptionOccurred - " + item.Name + " " + ex.ToString());
            }


            return response;
        }

         /// <summary>
         /// Deduplicates the posted list in place with the same Name-and-Number rule used after CSV
         /// import, keeping first occurrences.
         /// </summary>
         private SpeedDialDirectoryUserList removeDuplicatedFromList(SpeedDialDirectoryUserList speedDialList)
        {
            List<SpeedDialDirectoryUser> newList = speedDialList.SpeedDialList.Distinct(new CometaSpeedDialComparer()).ToList();
            speedDialList.SpeedDialList = newList;
            return speedDialList;
        }


        /// <summary>
        /// Treats two entries as equal when both Name and Number match exactly; both must be
        /// non-null, or Equals and GetHashCode throw.
        /// </summary>
        class CometaSpeedDialComparer: IEqualityComparer<SpeedDialDirectoryUser>
        {
            public Boolean Equals (SpeedDialDirectoryUser DirectoryUserA, SpeedDialDirectoryUser DirectoryUserB)
            {
                return DirectoryUserA.Name.Equals(DirectoryUserB.Name) && DirectoryUserA.Number.Equals(DirectoryUserB.Number);
            }

            /// <summary>
            /// Hashing by Number alone is consistent with Equals, because equal entries always
            /// share a Number; entries that differ only by Name fall into the same bucket and are
            /// then told apart by Equals.
            /// </summary>
            public int GetHashCode(SpeedDialDirectoryUser DirectoryUserA)
            {
                    return DirectoryUserA.Number.GetHashCode();
            }
        }

        /// <summary>
        /// Body of updateEntry: the inherited fields carry the new values, while OldName and
        /// OldNumber locate the entry being replaced.
        /// </summary>
        public class SpeedDialUpdater: SpeedDialDirectoryUser
        {
            private string oldNumberData;
            private string oldNameData;

            /// <summary>
            /// Both old values must match an existing entry exactly, or the update answers 400.
            /// </summary>
            public string OldNumber { get => oldNumberData; set => oldNumberData = value; }
            public string OldName { get => oldNameData; set => oldNameData = value; }
        }
    }
}
