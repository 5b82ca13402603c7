/*
 * Serves HTTP endpoints that read, create, update and delete tenant-scoped configuration records
 * through ConfigurationModel, check server settings through CallManagerService, and start
 * synchronization runs. The CRUD and search actions read a token through the inherited
 * GetTokenFromHeader and use its TenantId to scope model calls. An update compares the submitted
 * configuration with the stored one, and when server addresses or credentials change it marks the
 * linked groups in GroupModel for resync. Sync triggers reach other components in three ways:
 * WebSelvedexService.SendRestToWeb, curl against a local endpoint, or newline-terminated JSON
 * written to a socket on each cluster node. The department lookups merge results from several
 * comma-separated directory sources into one Page.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.IO;
using System.Net;
using System.Net.Http;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;


using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Net.Sockets;
using System.Threading;
using System.Net.Http.Headers;
using valranix.Services;
using System.Linq;
using valranix.Entities;
using log4net;
using log4net.Appender;
using ValraNix.API.Services.security;

namespace ValraNix.API.Controllers
{
    /// <summary>
    /// Most actions hand their work to singleton models obtained with GetInstance(). The static
    /// logger is the controller's only field, so no state is kept between requests.
    /// </summary>
    public class ConfigurationController : BaseController
    {
        /// <summary>
        /// A single log4net logger serves the whole class. It is named after the declaring type,
        /// found by reflection, so every action logs under the same name.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns one configuration by id, limited to the caller's tenant.
        /// </summary>
        [AllowAnonymous]
        // GET api/configurations/5
        [Microsoft.AspNetCore.Mvc.Route("api/configurations/{id}")]
        [Microsoft.AspNetCore.Mvc.HttpGet]
        public Microsoft.AspNetCore.Mvc.IActionResult Get(string id)
        {
            Token token = GetTokenFromHeader();
            // A missing token gives a bare 400 before any lookup is made.
            if (token == null)
                return StatusCode(400);

            log.Debug("Get configuration with id: " + id);
            Configuration configuration = null;

            try {
                // Get the configuration from our model helper; another tenant's one is not there for this caller
                configuration = ConfigurationModel.GetInstance().GetConfiguration(id);
                // A configuration whose TenantId is null is returned to any caller. One owned by
                // another tenant is blanked, so the response matches a missing id. Example: token
                // tenant "t1" and stored tenant "t2" give Ok(null).
                if (configuration != null && configuration.TenantId != null && configuration.TenantId != token.TenantId)
                    configuration = null;
            }
            catch (Exception e)
            {

                // The full exception goes to the log, but the client only gets a fixed message.
                log.Error("Error retrieving a configuration from the data base. " + e.ToString());
                return BadRequest("Error retrieving configuration from the database.");
            }
            return Ok(configuration);

        }

        /// <summary>
        /// Returns one page of configuration views for the caller's tenant. Offset and max are
        /// passed to GetSelectedConfigurations unchanged.
        /// </summary>
        [AllowAnonymous]
        // GET: api/Configurations
        // token must be send on the header 
        [Microsoft.AspNetCore.Mvc.HttpGet]
        [Microsoft.AspNetCore.Mvc.Route("api/configurations/{offset}/{max}")]
        public Microsoft.AspNetCore.Mvc.IActionResult Get(int offset, int max)
        {

            Token token = GetTokenFromHeader();
            log.Debug("User authenticated gettings configs");

            // get the helper class to preform the query from AllsConfiguration
            Page<ConfigurationView> configurations = null;
            try
            {
                configurations = ConfigurationModel.GetInstance().GetSelectedConfigurations(offset, max, token.TenantId);
            }
            catch (Exception e)
            {
                log.Error("Error getting the configurations from the database. " + e.ToString());
                return BadRequest("Error getting the configurations from the database.");
            }

            return Ok(configurations);
        }

        // GET: api/Configurations with search
        // token must be send on the header 
        [Microsoft.AspNetCore.Mvc.Route("api/configurations/search/{offset}/{max}")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public Microsoft.AspNetCore.Mvc.IActionResult Search([FromBody] string query, int offset, int max)
        {
            // The body is a raw JSON string used as the search text. It is passed with the paging
            // values and the caller's tenant to ConfigurationModel.Search.
            Token token = GetTokenFromHeader();
            // get the helper class to preform the query from AllsConfiguration
            Page<ConfigurationView> configurations = null;
            try
            {
                configurations = ConfigurationModel.GetInstance().Search(query, offset, max, token.TenantId);
            }
            catch (Exception e)
            {
                log.Error("Error getting the configurations for query: " + query + ". " + e.ToString());
                return BadRequest("Error getting the configurations from the database.");
            }
            return Ok(configurations);
        }

        // POST: api/configurations
        [AllowAnonymous]
        [Microsoft.AspNetCore.Mvc.Route("api/configurations")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        // token must be send on the header 
        public Microsoft.AspNetCore.Mvc.IActionResult Post([FromBody] Configuration value)
        {
            // Creates a configuration. The tenant is copied onto the body before any check, so the
            // record is stored under the caller's tenant whatever TenantId the client sent.
            Token token = this.GetTokenFromHeader();
            Configuration configuration = null;
            log.Debug("User authenticated creating new configuration");

            value.TenantId = token.TenantId;
            // ValidateConfigurationName returns true when the name is already taken in this
            // tenant, so true rejects the request.
            if (ConfigurationModel.GetInstance().ValidateConfigurationName(value.Name, token.TenantId))
            {
                return StatusCode(400, "Configuration with matching Name already exists, please choose another Configuration Name");
            }
            //We're now validating that the rules for 2 configs do not share the same axl url and/or cucm url as this is bad with wen sync and how it does keep_alive service to connect to CUCM
            if (ConfigurationModel.GetInstance().AreThereTwoConfigsSameAxlUrlOrCucmUrl(value) > 0)
            {
                // On create, any match at all (a count above zero) is a conflict. Put instead
                // allows a count of one, because there the match can be the record itself.
                log.Debug("Entity already exists");
                return StatusCode(400, "A configuration with same AXL url or CUCM url is already present in database !!");
            }
            CallManagerService svc = new CallManagerService();


            // Reading the server version is best effort. A connection failure is only logged, and
            // creation continues with AxlVersion left as the client sent it.
            try
            {
                // Uses the AXL servers, the AXL service account and the NAT addresses. The last
                // argument is null because no stored record exists yet.
                string version = svc.getCUCMVersion(value.AxlServer1, value.AxlServer2, value.AxlServer3, value.AxlServiceUsername,
                    value.AxlServicePassword, value.CucmNatAddress, value.CucmNatAddress2, value.CucmNatAddress3, null);
                value.AxlVersion = version;

            }
            catch (Exception e)
            {
                log.Error("Error getting version from CUCM, faield to connect to CUCM: " + e.ToString());
            }


            // AddConfiguration is outside any try/catch, so a failure here leaves the action
            // instead of becoming a BadRequest.
            configuration = ConfigurationModel.GetInstance().AddConfiguration(value, token.TenantId);

            return Ok(configuration);
        }

        // PUT api/config/5
        [AllowAnonymous]
        [Microsoft.AspNetCore.Mvc.Route("api/configurations/{id}")]
        [Microsoft.AspNetCore.Mvc.HttpPut]
        public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.IActionResult> Put(string id, [FromBody] Configuration value)
        {
            // Updates configuration id. When connection-related fields changed, it also marks the
            // groups that use this configuration for resync.
            Token token = this.GetTokenFromHeader();


            if (token == null)
            {
                return StatusCode(400);
            }
            else {

                value.TenantId = token.TenantId;

                // Example: editing config A without touching its URLs finds only A, a count of 1,
                // and the update goes on. If a config B shares A's AXL URL, the count is 2 and the
                // update is refused.
                if (ConfigurationModel.GetInstance().AreThereTwoConfigsSameAxlUrlOrCucmUrl(value) > 1)
                {
                    //means the rule we're changing is already present in database but not yet updated with new value, if equal 1, then it's fine as it is OK to update the same entry
                    //return error in this case as we cannot have 2 configs with the same axl url or cucm url, double check in wen that rules for a config are unique from other configurations
                    log.Debug("A configuration with same AXL url or CUCM url is already present");
                    return StatusCode(400, "A configuration with same AXL url or CUCM url is already present in database !!");


                }
                // The stored copy is loaded before the update so each field can be compared with
                // the submitted one.
                Configuration originalConfig = ConfigurationModel.GetInstance().GetConfiguration(id);


                // Set when any connection-related field differs. Only then are the linked groups
                // touched after a successful update.
                bool isUpdateFromDB = false;

                // Stored passwords are encrypted. If the client sent back the stored string
                // unchanged, it is kept. Otherwise the new plain text goes through
                // EncryptProxy.Encrypt, and null stays null. Example: stored "X" and sent "X" give
                // "X"; sent "new" gives Encrypt("new"), which is then compared with "X".
                string cucmApplicationPassword = originalConfig.CucmApplicationPassword == value.CucmApplicationPassword ? value.CucmApplicationPassword : value.CucmApplicationPassword == null ? null : valranix.Services.security.EncryptProxy.Encrypt(value.CucmApplicationPassword);
                //json string crypting in db then we decrypt on get 


                if (originalConfig.CucmApplicationUsername != value.CucmApplicationUsername || originalConfig.CucmApplicationPassword != cucmApplicationPassword)
                {
                    isUpdateFromDB = true;
                }
                // Any change to the three servers or the three NAT addresses counts. The !=
                // comparisons are ordinal and case-sensitive, so a change in letter case alone
                // also sets the flag.
                if ((originalConfig.CucmServer1 != value.CucmServer1) || ((originalConfig.CucmServer2 != value.CucmServer2)) || ((originalConfig.CucmServer3 != value.CucmServer3)) || (originalConfig.CucmNatAddress != value.CucmNatAddress) || ((originalConfig.CucmNatAddress2 != value.CucmNatAddress2)) || ((originalConfig.CucmNatAddress3 != value.CucmNatAddress3)))
                {
                    isUpdateFromDB = true;
                }
                // The same keep-or-encrypt rule as the application password, applied to the AXL
                // service password.
                string axlServicePassword = originalConfig.AxlServicePassword == value.AxlServicePassword ? value.AxlServicePassword : value.AxlServicePassword == null ? null : valranix.Services.security.EncryptProxy.Encrypt(value.AxlServicePassword);
                //json string crypting in db then we decrypt on get 


                if (originalConfig.AxlServiceUsername != value.AxlServiceUsername || originalConfig.AxlServicePassword != axlServicePassword)
                {
                    isUpdateFromDB = true;
                }


                if ((originalConfig.AxlServer1 != value.AxlServer1) || ((originalConfig.AxlServer2 != value.AxlServer2)) || ((originalConfig.AxlServer3 != value.AxlServer3)))
                {
                    isUpdateFromDB = true;
                }


                // A change to the JTAPI NAT addresses also triggers the group resync.
                if ((originalConfig.JtapiNatAddress1 != value.JtapiNatAddress1) || ((originalConfig.JtapiNatAddress2 != value.JtapiNatAddress2)) || ((originalConfig.JtapiNatAddress3 != value.JtapiNatAddress3)))
                {
                    isUpdateFromDB = true;
                }

                try
                {
                    log.Debug("***Trying to update configuration, id: " + id);
                    // When UpdateConfiguration returns false, control skips the group handling and
                    // reaches the BadRequest at the end of the method, not the catch.
                    if (ConfigurationModel.GetInstance().UpdateConfiguration(id, value, token.TenantId))
                    {
                        //this is to help with sync
                        if (isUpdateFromDB)
                        {
                            //setting the modified date on all groups with this configuration id and setting sync status to IRequest_TobeSync

                            List<Group> listOfGroupsWithOriginalConfigId = GroupModel.GetInstance().GetGroupsFromConfigId(id);
                            // Groups are found by the route id, which is the configuration being
                            // updated.
                            foreach (Group groupToUpdate in listOfGroupsWithOriginalConfigId)
                            {
                                //only mark as modified/tobesynch if the group is not currently synching, THAT WOULD BE BAD !
                                if (groupToUpdate.SyncStatus != valranix.Entities.Schedule.SYNC_STATUS_IN_PROGRESS && groupToUpdate.SyncStatus != valranix.Entities.Schedule.SYNC_STATUS_WAINTING)
                                {
                                    // LastModified uses local time from DateTime.Now.
                                    groupToUpdate.LastModified = DateTime.Now;

                                    //only mark this group as to be VOICE sync if the group is either a TLD TBS or does contain errors (some users passed, but not all on last sync date) 
                                    if (groupToUpdate.SyncStatus.Equals(valranix.Entities.Schedule.SYNC_STATUS_SYNC_TO_TLD_TOBESYNCH) || groupToUpdate.SyncStatus.Contains(valranix.Entities.Schedule.SYNC_STATUS_SYNC_TO_TLD_ERRORS))
                                        groupToUpdate.SyncStatus = valranix.Entities.Schedule.SYNC_STATUS_TBS;

                                    else
                                        groupToUpdate.SyncStatus = valranix.Entities.Schedule.SYNC_STATUS_TOBESYNCH;

                                    // Each group is saved under its own TenantId. Example: a
                                    // status equal to SYNC_STATUS_SYNC_TO_TLD_TOBESYNCH ends as
                                    // SYNC_STATUS_TBS. Any other status outside in-progress and
                                    // waiting ends as SYNC_STATUS_TOBESYNCH.
                                    GroupModel.GetInstance().UpdateGroup(groupToUpdate.Id, groupToUpdate, groupToUpdate.TenantId);
                                }

                            }
                        }
                        // Ok is returned only after every eligible group is saved. If saving a
                        // group throws, the catch below reports an update failure, although the
                        // configuration itself was already updated.
                        return Ok();

                    }
                }
                catch (Exception e)
                {
                    log.Debug("Exception: " + e.ToString());
                    return BadRequest("Not able to update configuration");
                }
                log.Error("***Not able to update configuration with id: " + id);
                return BadRequest("Not able to update configuration with id: " + id);
            }
        }

        // DELETE api/config/delete/{id}
        [AllowAnonymous]
        [Microsoft.AspNetCore.Mvc.Route("api/configurations/{id}")]
        [Microsoft.AspNetCore.Mvc.HttpDelete]
        public Microsoft.AspNetCore.Mvc.IActionResult Delete(string id)
        {
            Token token = GetTokenFromHeader();
            if (token == null)
                return StatusCode(400);

            log.Debug("***Trying to delete configuration id: " + id);
            // RemoveConfiguration returns false when the record cannot be removed. The action then
            // throws HttpRequestException instead of returning a result, so the client's response
            // depends on the pipeline's exception handling.
            if (!ConfigurationModel.GetInstance().RemoveConfiguration(id, token.TenantId))
            {
                log.Error("***Not able to remove configuration id: " + id);
                throw new System.Net.Http.HttpRequestException("Ups, wasn't able to delete the Configuration, check if the services has configurations assign");
            }
            return Ok();
        }

        // POST api/config
        [AllowAnonymous]
        [Microsoft.AspNetCore.Mvc.Route("api/configurations/testRule")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public Microsoft.AspNetCore.Mvc.IActionResult Post(string number, [FromBody] DialDirRule rule)
        {
            // Runs the posted dial rule against rule.numberToTest without storing anything. The
            // same rule object is returned with testResult filled in.
            log.Debug("Request to test number transform:" + rule.numberToTest);
            DialDirTestRuleService service = new DialDirTestRuleService(rule);
            rule.testResult = service.TransformNumber(rule.numberToTest);

            return Ok(rule);
        }

        //This is for SELVEDEX UI to get config info in order to connect to the CUCM

        [Microsoft.AspNetCore.Mvc.Route("api/config/provider/{groupId}")]
        [Microsoft.AspNetCore.Mvc.HttpGet]
        public Configuration GetConfigFromProvider(string groupId)
        {
            // The group lookup only decides whether to go on. The configuration then comes from
            // GetConfigWrapperByGroupId with the same group id, and an unknown group gives null.
            Group g = GroupModel.GetInstance().GetGroup(groupId);

            if (g != null)
            {
                return GroupConfigModel.GetInstance().GetConfigWrapperByGroupId(groupId, true);


            }
            else
                return null;


        }

        /// <summary>
        /// Collects the departments linked to configurationId from one or more directory sources
        /// given as a comma-separated route segment. For example, "ds1,ds2" is looked up as
        /// ["ds1","ds2"].
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("/api/config/departments/directorysource/{directorySourceId}/configuration/{configurationId}")]
        [Microsoft.AspNetCore.Mvc.HttpGet]
        public Page<valranix.Entities.Department> GetDepartmentFromGroup(string directorySourceId, string configurationId)
        {
            List<DirectorySource> directorySources = null;
            List<valranix.Entities.Department> departments = null;
            List<string> directorySourceNames = null;

            string[] directorySourceIds = directorySourceId.Split(',');

            directorySources = DirectorySourceModel.GetInstance().GetDirectorySourceByIds(directorySourceIds);
            departments = new List<valranix.Entities.Department>();
            directorySourceNames = new List<string>();
            for (int i = 0; i < directorySources.Count; i++)
            {
                List<valranix.Entities.Department> sourceDepartments = null;

                // Each source is tried on its own. If one fails, the error is logged, its name is
                // left out of ExtraInfo, and the loop moves on to the next source.
                try
                {
                    sourceDepartments = DepartmentModel.GetInstance().getDepartmentByConfigAndDS(configurationId, directorySources[i]);
                    directorySourceNames.Add(directorySources[i].Name);
                }
                catch (Exception e)
                {
                    log.Error("Could not get department data from Directory Source" + directorySources[i].Name + ", " + e.Message + ".[" + e.ToString() + "]");
                }

                // sourceDepartments is declared inside the loop, so it starts null on each pass. A
                // failed source therefore adds nothing, rather than adding the previous source's
                // list again.
                for (int j = 0; sourceDepartments != null && j < sourceDepartments.Count; j++)
                {
                    // Duplicates across sources are dropped with List.Contains, which relies on
                    // Department's equality. The first occurrence keeps its place, so the result
                    // follows source order.
                    if (!departments.Contains(sourceDepartments[j]))
                    {
                        departments.Add(sourceDepartments[j]);
                    }
                }

            }

            // The page holds every merged department at once, and TotalItems equals the item
            // count. ExtraInfo lists the names of the sources that answered, e.g. "HR,Sales".
            Page<valranix.Entities.Department> page = new Page<valranix.Entities.Department>();
            page.Items = departments != null ? departments : new List<valranix.Entities.Department>();
            page.TotalItems = departments != null ? departments.Count : 0;
            page.CurrentOffset = 1000;
            page.CurrentMax = 0;
            page.ExtraInfo = String.Join(",", directorySourceNames);

            return page;
        }

        /// <summary>
        /// Works like GetDepartmentFromGroup, but also passes a search text to the department
        /// lookup.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("/api/config/departments/directorysource/{directorySourceId}/configuration/{configurationId}/query/{query}")]
        [Microsoft.AspNetCore.Mvc.HttpGet]
        public Page<valranix.Entities.Department> GetDepartmentFromGroupQuery(string directorySourceId, string configurationId, string query)
        {
            List<DirectorySource> directorySources = null;
            string errorMessage = "";
            List<valranix.Entities.Department> departments = null;
            List<valranix.Entities.Department> sourceDepartments = null;
            List<string> directorySourceNames = null;

            string[] directorySourceIds = directorySourceId.Split(',');

            // An empty query is sent to the lookup as null, not as an empty string.
            query = query.Equals("") ? null : query; //make sure we don't send "" as a query but rather null

            directorySources = DirectorySourceModel.GetInstance().GetDirectorySourceByIds(directorySourceIds);
            departments = new List<valranix.Entities.Department>();
            directorySourceNames = new List<string>();
            // Unlike the method above, one try covers all sources. The first failure stops the
            // loop, and departments from earlier sources are kept. The failing source's name is
            // already in the list, because it is added before the lookup.
            try
            {
                for (int i = 0; i < directorySources.Count; i++)
                {

                    directorySourceNames.Add(directorySources[i].Name);
                    sourceDepartments = DepartmentModel.GetInstance().getDepartmentByConfigAndDS(configurationId, directorySources[i], query);
                    for (int j = 0; j < sourceDepartments.Count; j++)
                    {
                        if (!departments.Contains(sourceDepartments[j]))
                        {
                            departments.Add(sourceDepartments[j]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // In ExtraInfo the error text follows the joined names with no separator, e.g.
                // "HR,SalesCould not get department data ...".
                errorMessage = "Could not get department data from Directory Source, " + e.Message;
            }


            Page<valranix.Entities.Department> page = new Page<valranix.Entities.Department>();
            page.Items = departments != null ? departments : new List<valranix.Entities.Department>();
            page.TotalItems = departments != null ? departments.Count : 0;
            page.ExtraInfo = String.Join(",", directorySourceNames) + errorMessage;
            page.CurrentMax = 0;
            page.CurrentOffset = 1000;
            return page;
        }

        [Microsoft.AspNetCore.Mvc.Route("api/configurations/validateAXLCUCMConfig")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        // token must be send on the header 
        public Microsoft.AspNetCore.Mvc.IActionResult ValidateAxlAndCUCMConfigs([FromBody] Configuration config)
        {
            // Checks a configuration in three stages and stops at the first failure. First the
            // application user against the servers with the JTAPI NAT addresses, then a version
            // match with a local REST service, then the AXL service account with the NAT
            // addresses.
            string cucmServer1 = config.CucmServer1;
            string cucmServer2 = config.CucmServer2;
            string cucmServer3 = config.CucmServer3;

            string cucmApplicationUsername = config.CucmApplicationUsername;
            string cucmApplicationPassword = config.CucmApplicationPassword;

            string configId = config.Id;

            string jtapiNatAddress1 = config.JtapiNatAddress1;
            string jtapiNatAddress2 = config.JtapiNatAddress2;
            string jtapiNatAddress3 = config.JtapiNatAddress3;

            log.Debug("ValidateAxlAndCUCMConfigs() Input: cucmServer1=" + cucmServer1 + ", username=" + cucmApplicationUsername + ", configId=" + configId);

            CallManagerService service = new CallManagerService();
            log.Debug("Validating the configuration against CUCM");
            string cucmServer = service.validateAxlAndCUCMConfig(cucmServer1, cucmServer2, cucmServer3, cucmApplicationUsername, cucmApplicationPassword, jtapiNatAddress1, jtapiNatAddress2, jtapiNatAddress3, configId);
            log.Debug("Validation against CUCM done");

            // validateAxlAndCUCMConfig returns null on failure. A non-null result is passed as the
            // first server to getCUCMVersion below.
            if (cucmServer == null)
            {
                return BadRequest("Failed configuration in CUCM for application user, please review server(s) hostname/IP, application username and Password, and if the user is properly created with the right roles");
            }


            //Also, need to validate version of CUCM.
            //might sound useless, but it's to make sure, we're connected to our API to communicate with CUCM

            string responseVersion = service.getCUCMVersion(cucmServer, cucmServer2, cucmServer3, cucmApplicationUsername, cucmApplicationPassword, jtapiNatAddress1, jtapiNatAddress2, jtapiNatAddress3, configId);
            // Tabs and line breaks are removed so the version splits cleanly on dots.
            responseVersion = System.Text.RegularExpressions.Regex.Replace(responseVersion, @"\t|\n|\r", string.Empty);


            SOProcessExecutor executor = new SOProcessExecutor();
            // The local REST service's version is read by running curl and taking the text between
            // restVersion tags. With no match, restVersion stays empty. It then splits into one
            // part and fails the part-count check below.
            string curlResponseVersion = executor.execute("curl", "-k https://localhost:1111/getRestVersion", true, null, false);

            string pattern = @"<restVersion>(.*?)<\/restVersion>";
            System.Text.RegularExpressions.Regex restVersionRegex = new System.Text.RegularExpressions.Regex(pattern);

            System.Text.RegularExpressions.Match match = restVersionRegex.Match(curlResponseVersion);
            string restVersion = "";
            if (match.Success)
                restVersion = match.Groups[1].Value;
            restVersion = restVersion.Replace("<restVersion>v", "");

            // Dashes, underscores and spaces are normalized, so "12-5_1" becomes "12.5.1".
            restVersion = restVersion.Replace("-", ".");
            restVersion = restVersion.Replace("_", ".");
            restVersion = restVersion.Replace(" ", "");

            string differenceMessage = "There are differences between CUCM API REST version and ApplicationKit version, please verify CUCM version to find out the required ApplicationKit version. ApplicationKit version: " + restVersion + ", CUCM version: " + responseVersion;

            string[] restVersionParts = restVersion.Split('.');
            string[] cucmVersionParts = responseVersion.Split('.');
            bool canContinue = true;

            // Both versions need at least three dot-separated parts. "12.5" has only two, so it
            // gets the difference message.
            if (restVersionParts.Length <= 2 || cucmVersionParts.Length <= 2)
            {
                log.Error("Unable to compare ApplicationKit version " + restVersion + " with CUCM version " + responseVersion);
                return BadRequest(differenceMessage);
            }

            // Compares major, then minor, then patch; the local version must not be newer than the
            // server's. Parts that are not numeric parse as 0, and parts after the third are
            // ignored. Example: local "12.5.1" against server "12.5.1.10000-1" gives 12=12, 5=5,
            // 1=1 and passes. Local "14.0.1" against server "12.5.1" fails at the major part.
            int restMajor = 0, cucmMajor = 0;
            int.TryParse(restVersionParts[0], out restMajor);
            int.TryParse(cucmVersionParts[0], out cucmMajor);
            if (restMajor > cucmMajor)
                canContinue = false;
            else if (restMajor == cucmMajor)
            {
                int restMinor = 0, cucmMinor = 0;
                int.TryParse(restVersionParts[1], out restMinor);
                int.TryParse(cucmVersionParts[1], out cucmMinor);
                if (restMinor > cucmMinor)
                    canContinue = false;
                else if (restMinor == cucmMinor)
                {
                    int restPatch = 0, cucmPatch = 0;
                    int.TryParse(restVersionParts[2], out restPatch);
                    int.TryParse(cucmVersionParts[2], out cucmPatch);
                    if (restPatch > cucmPatch)
                        canContinue = false;
                }
            }

            if (!canContinue)
            {
                log.Error(differenceMessage);
                return BadRequest(differenceMessage);
            }

            // The AXL service account is checked only after the version check passes.
            string axlServer1 = config.AxlServer1;
            string axlServer2 = config.AxlServer2;
            string axlServer3 = config.AxlServer3;

            string axlServiceUsername = config.AxlServiceUsername;
            string axlServicePassword = config.AxlServicePassword;

            string cucmNatAddress = config.CucmNatAddress;
            string cucmNatAddress2 = config.CucmNatAddress2;
            string cucmNatAddress3 = config.CucmNatAddress3;

            log.Debug("ValidateAxlAndCUCMConfigs() Input: axlServer1=" + axlServer1 + ", username=" + axlServiceUsername + ", configId=" + configId);

            log.Debug("Validating the configuration against CUCM");
            string response = service.validateAxlAndCUCMConfig(axlServer1, axlServer2, axlServer3, axlServiceUsername, axlServicePassword, cucmNatAddress, cucmNatAddress2, cucmNatAddress3, configId);
            log.Debug("Validation against CUCM done");

            // A null result means the service account check failed. Any other result returns
            // Ok(true).
            if (response == null)
                return BadRequest("Failed configuration in CUCM for service account, please review server(s) hostname/IP, service username and Password, and if the account is properly created with the right roles");

            else
                return Ok(true);
        }

        /// <summary>
        /// Asks the Wen side for a full sync through WebSelvedexService.SendRestToWeb. Only a
        /// WebException becomes a 500; any other exception leaves the action.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("api/configurations/fullsync/")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public IActionResult TriggerWenbSyncUp()
        {

            try
            {
                WebSelvedexService.SendRestToWeb("/selvedex-core/api/config/fullsync", "Wen Sync Up has been triggered successfully");

                return Ok(true);
            }
            catch (WebException w)
            {
                log.Error($@"Error while triggering the full sync: {w}");
                return StatusCode(500);
            }
        }

        /// <summary>
        /// Starts a Wen sync for all groups, but only when no group blocks it.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("api/configurations/websyncupbygroup/")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public IActionResult TriggerWebSyncUpByGroupId([FromBody] SyncGroupRequest req)
        {
            IActionResult ret;
            try
            {
                List<ValraNix.API.Entities.Group> groups = (List<ValraNix.API.Entities.Group>)GroupModel.GetInstance().GetGroupsWithConfigs();

                // A group blocks the request when its status is none of SYNC_STATUS_AS,
                // SYNC_STATUS_UDS or SYNC_STATUS_CFUUDS and does not contain SYNC_STATUS_SYNC. One
                // such group is enough to refuse.
                if (groups.Any(x => x.SyncStatus != valranix.Entities.Schedule.SYNC_STATUS_AS
                   && x.SyncStatus != valranix.Entities.Schedule.SYNC_STATUS_UDS && !x.SyncStatus.Contains(valranix.Entities.Schedule.SYNC_STATUS_SYNC)
                    && x.SyncStatus != valranix.Entities.Schedule.SYNC_STATUS_CFUUDS))
                {
                    ret = this.BadRequest("Can't do full sync, there's a group sync in progress, please try in a few minutes");

                }
                else
                {
                    log.Debug("Some groups are in sync, but it's a full sync request, attempting to send event through rabbit");

                    WebSelvedexService.SendRestToWeb("/selvedex-core/api/config/websyncup", "Wen Sync Up has been triggered successfully");

                    // Waits five seconds after the sync request before calling the local syncdone
                    // endpoint. This blocks the request thread for that time.
                    Thread.Sleep(5000);

                    //adding sync done module call for all groups to be reset
                    try
                    {
                        SOProcessExecutor executor = new SOProcessExecutor();
                        log.Debug("Calling sync done for all groups");
                        // Success depends only on whether execute throws. Its failure gives a 500
                        // from the inner catch.
                        string response = executor.execute("curl", "-X POST -k https://localhost:1111/syncdone/websyncup -H 'Content-Type: application/json'", true, null, false);
                        log.Debug("Sync done called for all groups");


                        ret = this.Ok(true);
                    }
                    catch (Exception ex)
                    {
                        log.Error($@" Error calling syncdone {ex}");
                        ret = this.StatusCode(500);
                    }

                }
            }
            catch (Exception e)
            {
                log.Error($@"Exception whilt trying to send fullsync signal to acorest: {e}");
                ret = this.StatusCode(500);
            }
            return ret;
        }



        [Microsoft.AspNetCore.Mvc.Route("api/configurations/websyncupbyconfig/")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public IActionResult TriggerWebSyncUpByConfig([FromBody] SyncConfigRequest req)
        {

            string message = "Wen Sync Up has been triggered successfully";
            try
            {
                // Configs must be non-empty; null or an empty list gives a bare 400.
                List<string> configs = req.Configs;

                if (configs == null || configs.Count == 0)
                {
                    return this.BadRequest();
                }

                SyncGroupInfoEvent groupInfoEvent = new SyncGroupInfoEvent();
                List<string> configsInSync = new List<string>();
                List<string> configsToSync = new List<string>();
                // Splits the requested ids into two lists. A config is held back if any of its
                // groups has a status starting with waiting, in-progress, synching or init; every
                // other config is sent.
                foreach (string configId in configs)
                {
                    Configuration conf = ConfigurationModel.GetInstance().GetConfiguration(configId);
                    List<Group> groups = GroupModel.GetInstance().GetGroupsFromConfigId(conf.Id);
                    List<Group> inSync = groups.FindAll(x => x.SyncStatus.StartsWith(valranix.Entities.Schedule.SYNC_STATUS_WAINTING)
                        || x.SyncStatus.StartsWith(valranix.Entities.Schedule.SYNC_STATUS_IN_PROGRESS)
                        || x.SyncStatus.StartsWith(valranix.Entities.Schedule.SYNC_STATUS_SYNCHING) || x.SyncStatus.StartsWith(valranix.Entities.Schedule.SYNC_STATUS_INIT));
                    if (inSync.Count > 0)
                        configsInSync.Add(conf.Id);
                    else
                        configsToSync.Add(conf.Id);
                }
                // The default success message is replaced whenever at least one config will be
                // synced.
                if (configsToSync.Count > 0)
                {
                    message = "Sync request will be performed on all configs but the those that are currently in sync";
                }
                groupInfoEvent.configs = configsToSync;

                // Name holds the event's own class name, "SyncGroupInfoEvent", and is part of the
                // payload.
                groupInfoEvent.Name = (groupInfoEvent.GetType().Name);
                log.Debug("Sync request prepared for the requested configurations");

                //request body without the "receiver" value.
                string payload = JSONService.ToJSON(groupInfoEvent);

                // When every requested config is busy, nothing is sent, and the action still
                // returns Ok with the default message.
                if (groupInfoEvent.configs.Count > 0)
                {
                    //list of ips of all existing nodes in the vip
                    List<string> existingNodeIPs = GroupModel.GetInstance().getNodesIfReplicaEnable();

                    // sender is this host's name, and receiver is its first IPv4 address. Both are
                    // removed from the node list later, so this node is not sent the message a
                    // second time.
                    string sender = System.Net.Dns.GetHostName();

                    string receiver = "current_node";
                    try
                    {
                        // If no IPv4 address is found, the placeholder "current_node" stays as the
                        // socket target.
                        receiver = GetCurrentNodeIp();
                    }
                    catch (Exception)
                    {
                        log.Debug("Couldn't get the node ip to find out if there are other nodes in the cluster --- will attempt to sync current node");
                    }

                    // The node count is taken before this node is removed from the list.
                    if (existingNodeIPs.Count > 1)
                    {
                        log.Debug("Multiple nodes case :--> the request will be sent to all nodes in the cluster to be proceded");

                        // This node gets the bare payload at once, without the receiver wrapper.
                        ConsoleServerClient.SocketSendReceive(receiver, 6789, payload + "\n");
                        log.Debug("Request sent to the current node, now sending it to the other nodes in the cluster");

                        existingNodeIPs.RemoveAll(x => x.Equals(sender, StringComparison.OrdinalIgnoreCase) || x.Equals(receiver, StringComparison.OrdinalIgnoreCase));

                        int timerSendSocketToWen = 0;

                        foreach (string ip in existingNodeIPs)
                        {
                            //wait 5 minutes each time before send to the next node
                            timerSendSocketToWen += 5;
                            // Every other node gets a wrapper whose receiver field is a delay in
                            // milliseconds. The delay grows by five minutes per node: 300000 for
                            // the first node, 600000 for the second.
                            int delay = timerSendSocketToWen * 1000 * 60;
                            string body = "{\"receiver\":" + delay + ", \"payload\":" + payload + "}";

                            // Each message ends with a newline. The sends go out back to back in
                            // this loop; the delay travels inside the message and is not waited
                            // for here.
                            ConsoleServerClient.SocketSendReceive(ip, 6789, body + "\n");

                            log.Debug("-------------Here I'm trying sending subsequently my request to other nodes existing after timer by 5mn -------------" + ip + ", sent from: " + sender + ".");
                        }
                    }
                    else
                    {
                        int timerSendSocketToWen = 0;
                        // On a single node, the wrapper is sent with a delay of 0.
                        string body = "{\"receiver\":" + timerSendSocketToWen + ", \"payload\":" + payload + "}";

                        ConsoleServerClient.SocketSendReceive(receiver, 6789, body + "\n");
                        log.Debug("Here I'm trying sending my request to myself as current node ------------->" + sender + ".");
                    }
                }


            }
            catch (Exception e)
            {
                // Any exception while preparing or sending gives a 500. Messages already sent to
                // nodes are not taken back.
                log.Error("Exception whilt trying to send fullsync signal to acorest: ", e);
                return this.StatusCode(500);
            }

            return this.Ok(message);

        }

        /// <summary>
        /// Returns the first IPv4 address that DNS gives for this host's name, in the resolver's
        /// order, and skips IPv6 entries.
        /// </summary>
        private static string GetCurrentNodeIp()
        {
            // Get a list of all network interface cards (NIC) on the current system
            IPAddress[] localIpCards = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

            // Loop through the list until we find the first IPv4 address
            int arrayPos = 0;
            IPAddress localIpCard;
            while (arrayPos < localIpCards.Length)
            {
                localIpCard = localIpCards[arrayPos];
                if (localIpCard.AddressFamily == AddressFamily.InterNetwork)
                {
                    return localIpCard.ToString();
                }
                arrayPos++;
            }

            // Throwing here lets TriggerWebSyncUpByConfig fall back to its placeholder receiver.
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }
        [Microsoft.AspNetCore.Mvc.Route("api/configurations/syncdone/{groupId}")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        // token must be send on the header 
        public IActionResult SyncDone(string groupId, [FromBody] JsonSyncStatus status)
        {
            // Records a group's sync result. LastSync is set to the local time, and SyncStatus is
            // set to the posted status string as is.
            Group group = GroupModel.GetInstance().GetGroup(groupId);
            if (group == null)
            {
                return BadRequest("Can't undo group voice sync done, group not found");
            }
            group.LastSync = DateTime.Now;
            group.SyncStatus = status.status;
            GroupModel.GetInstance().UpdateGroup(group.Id, group, group.TenantId);

            return Ok(true);
        }
        // POST api/v1/logs/app
        // Call to get the app logs to the front
        [AllowAnonymous]
        [Microsoft.AspNetCore.Mvc.Route("api/v1/logs/app")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public Microsoft.AspNetCore.Mvc.IActionResult logAppender([FromBody]  object value)
        {

            // Serializes the received JSON body again, writes it to the console and the debug log,
            // and returns the same string.
            string strLine = JsonConvert.SerializeObject(value);
            Console.WriteLine(strLine);
            log.Debug(strLine);

            return new OkObjectResult(strLine);
        }

        // POST api/v1/logs/system
        // Call to get the app logs to the front
        [AllowAnonymous]
        [Microsoft.AspNetCore.Mvc.Route("api/v1/logs/system")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public Microsoft.AspNetCore.Mvc.IActionResult systemAppender([FromBody]  object value)
        {

            // Handled the same way as the app log endpoint; only the route differs.
            string strLine = JsonConvert.SerializeObject(value);
            Console.WriteLine(strLine);
            log.Debug(strLine);

            return new OkObjectResult(strLine);
        }

        public class GroupListToBeSynched
        {
            public List<string> groups { get; set; }
            public string token { get; set; }
        }

        public class IdListToBeSynched
        {
            public List<string> configs { get; set; }
            public string token { get; set; }
        }

        /// <summary>
        /// Shape of the payload that TriggerWebSyncUpByConfig sends over the socket.
        /// JSONService.ToJSON decides the field names on the wire.
        /// </summary>
        public class SyncGroupInfoEvent
        {
            public List<string> configs { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Request body type bound by TriggerWebSyncUpByGroupId.
        /// </summary>
        public class SyncGroupRequest
        {
            public List<GroupStatus> Groups { get; set; }
            public string Token { get; set; }
        }

        /// <summary>
        /// Request body for TriggerWebSyncUpByConfig; Configs holds configuration ids.
        /// </summary>
        public class SyncConfigRequest
        {
            public List<string> Configs { get; set; }
            public string Token { get; set; }
        }

        public class ConfigStatus
        {
            public string Config { get; set; }
            public string Status { get; set; }
        }

        public class GroupStatus
        {
            public string Group { get; set; }
            public string Status { get; set; }
        }

        /// <summary>
        /// Request body for SyncDone; status is written straight into the group's SyncStatus.
        /// </summary>
        public class JsonSyncStatus
        {
            public string status { get; set; }
        }

    }
}
