/*
 * Serves HTTP endpoints that read and write per-operator preference records. Each action takes the
 * caller's token from the request header and treats its LoginId as an email to find the Operator
 * through OperatorModel. Every read and write in UserPreferencesModel is then scoped to that
 * operator's Id. Records are matched by type plus identifier, or by type alone for the column and
 * pagination endpoints. Those two endpoints merge an incoming property map into an existing
 * record, or create the record when none exists. Exceptions are logged; the Get and
 * GetByTypeAndIdentifier actions still answer 200 with a null body, while the other actions answer
 * 400.
 */
using System;
using System.Collections.Generic;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using Microsoft.AspNetCore.Mvc;
using log4net;
using System.Net;

namespace ValraNix.API.Controllers
{
    public class UserPreferenceController : BaseController
    {
        /// <summary>
        /// A single static logger is shared by all requests and named after the declaring type,
        /// found by reflection.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger
                                            (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        [Route("api/UserPreference")]
        [HttpGet]
        public IActionResult Get(string operatorId)
        {
            Token token = GetTokenFromHeader();
            UserPreferences result = null;
            try
            {
                // Preferences come from the operator resolved from the token, not from the
                // operatorId query parameter.
                Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(token.LoginId);
                result = UserPreferencesModel.GetInstance().GetUserPreferencesByOperatorId(requestOperator.Id);
            }
            catch(Exception ex)
            {
                // This log line is the only place the operatorId parameter is used.
                _log.Error("Failed to get UserPreferences for operator :" + operatorId + ", with exception: "
                           + ex.ToString());
            }
            // If anything above threw, result is still null, so the client gets 200 with an empty
            // body rather than an error status.
            return Ok(result);
        }

        /// <summary>
        /// The route has a {type} segment, but this action reads both type and identifier from the
        /// JSON body map.
        /// </summary>
        [Route("api/UserPreference/type/{type}")]
        [HttpPost]
        public IActionResult GetByTypeAndIdentifier([FromBody]Dictionary<string, string> typeIdetifierMap)
        {
            Token token = GetTokenFromHeader();
            Dictionary<string, string> result = null;
            // These start as empty strings so the catch block can log them even when the failure
            // happens before they are set.
            string operatorName = "";
            string type = "";
            string identifier = "";
            try
            {
                Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(token.LoginId);
                // The dictionary indexer throws KeyNotFoundException for a missing "identifier" or
                // "type" key; the catch below turns that into a logged 200 with null.
                identifier = typeIdetifierMap["identifier"];
                type = typeIdetifierMap["type"];
                UserPreferences objUserPreferences
                               = UserPreferencesModel.GetInstance().GetUserPreferencesByTypeaAndIdentifier(type, identifier, requestOperator.Id);
                operatorName = requestOperator.Name;
                // Only the property map is returned, not the whole record, and it is null when no
                // record matches.
                result = (objUserPreferences != null) ? objUserPreferences.UserPreferencePropertyMap : null;
            }
            catch(Exception ex)
            {
                _log.Error("Failed to get UserPreferences for operator :" + operatorName +     ", type:" + type + ", identifier:" + identifier 
                           + ", with exception: "  + ex.ToString());
            }
            return Ok(result);
        }

        /// <summary>
        /// Here type is bound from the route, while identifier is read from the body map's
        /// "identifier" entry.
        /// </summary>
        [Route("api/UserPreference/type/{type}")]
        [HttpPut]
        public IActionResult Put(string type, [FromBody] Dictionary<string, string> userPreferencePropertyMap)
        {
            Token token = GetTokenFromHeader();
            UserPreferences result = null;
            string operatorName = "";
            string identifier = "";
            try
            {
                Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(token.LoginId);
                identifier = userPreferencePropertyMap["identifier"];
                result = UserPreferencesModel.GetInstance().GetUserPreferencesByTypeaAndIdentifier(type, identifier, requestOperator.Id);
                operatorName = requestOperator.Name;
                if (result != null)
                {
                    // The whole incoming map replaces the stored one instead of being merged. It
                    // still holds its "identifier" entry, which is therefore saved as a property
                    // too.
                    result.UserPreferencePropertyMap = userPreferencePropertyMap;
                }
                else
                {
                    // PUT never creates a record; a type and identifier pair with no existing
                    // record gives 404.
                    return NotFound(System.Net.HttpStatusCode.NotFound);
                }
                bool res = UserPreferencesModel.GetInstance().UpdateUserPreferences(result.Id, result);
                if (!res)
                {
                    // A false result from UpdateUserPreferences is reported as 404, the same as a
                    // missing record.
                    return NotFound(System.Net.HttpStatusCode.NotFound);
                }
            }
            catch(Exception ex)
            {
                _log.Error("Failed to Update UserPreferences for operator :" + operatorName + ", type:" + type +
                           ", with exception: " + ex.ToString());
                return BadRequest("Failed to Update UserPreferences");
            }
            return Ok(result);
        }

        /// <summary>
        /// Upsert keyed on the body's Type and Identifier for the calling operator: it updates the
        /// matching record if there is one, otherwise it adds a new one.
        /// </summary>
        [Route("api/UserPreference")]
        [HttpPost]
        public IActionResult Post([FromBody] UserPreferences userPreference)
        {
            Token token = GetTokenFromHeader();
            UserPreferences result = null;
            string operatorName = "";
            try
            {
                Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(token.LoginId);
                UserPreferences objUserPreferences =
                    UserPreferencesModel.GetInstance().GetUserPreferencesByTypeaAndIdentifier(userPreference.Type,
                                                                                 userPreference.Identifier, requestOperator.Id);
                operatorName = requestOperator.Name;
                // Owner and tenant are always overwritten from the resolved operator, so any
                // values the client sent for them are ignored.
                userPreference.OperatorId = requestOperator.Id;
                userPreference.TenantId = requestOperator.TenantId;

                if (objUserPreferences != null)
                {
                    // Copying the existing Id makes the update target the stored record. The bool
                    // from UpdateUserPreferences is not checked, and the response is the incoming
                    // object.
                    userPreference.Id = objUserPreferences.Id;
                    UserPreferencesModel.GetInstance().UpdateUserPreferences(objUserPreferences.Id, userPreference);
                    result = userPreference;
                }
                else
                {
                    // On insert, the response is whatever AddUserPreferences returns.
                    result = UserPreferencesModel.GetInstance().AddUserPreferences(userPreference);
                }
            }
            catch(Exception ex)
            {
                _log.Error("Failed to add UserPreferences for operator :" + operatorName + ", with exception: "
                           + ex.ToString());
                return BadRequest("Failed to add UserPreferences");
            }
            return Ok(result);
        }

        /// <summary>
        /// Merges column settings into the operator's record for the given type, matched by type
        /// only with no identifier. In the incoming map, the value "placeholder" means delete that
        /// key.
        /// </summary>
        [Route("api/UserPreference/column")]
        [HttpPost]
        public IActionResult PostColumn([FromBody] UserPreferences userPreference)
        {
            Token token = GetTokenFromHeader();
            UserPreferences objUserPreferences = null;
            string operatorName = "";
            try
            {
                Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(token.LoginId);
                string type = userPreference.Type;
                Dictionary<string, string> shownPropMap = userPreference.UserPreferencePropertyMap;
                objUserPreferences = UserPreferencesModel.GetInstance().GetUserPreferencesByType(type, requestOperator.Id);
                operatorName = requestOperator.Name;

                if (objUserPreferences != null)
                {
                    if (objUserPreferences.UserPreferencePropertyMap != null)
                    {
                        if (shownPropMap != null)
                        {
                            // Worked example: stored {a:"1", b:"2"} and incoming {a:"3",
                            // b:"placeholder", c:"4"} give {a:"3", c:"4"}. A placeholder for a key
                            // that is not stored is simply skipped.
                            foreach (string key in shownPropMap.Keys)
                            {
                                string val = null;
                                try
                                {
                                    // A missing key is swallowed here, so val stays null and the
                                    // key is treated as new.
                                    val = objUserPreferences.UserPreferencePropertyMap[key];
                                }
                                catch (KeyNotFoundException) { }
                                if (val == null)
                                {
                                    if (!shownPropMap[key].Equals("placeholder"))
                                    {
                                        objUserPreferences.UserPreferencePropertyMap.Add
                                        (key, shownPropMap[key]);
                                    }
                                }
                                else
                                {
                                    if (!shownPropMap[key].Equals("placeholder"))
                                    {
                                        objUserPreferences.UserPreferencePropertyMap[key] = shownPropMap[key];
                                    }
                                    else
                                    {
                                        // to support removal of preferences 
                                        objUserPreferences.UserPreferencePropertyMap.Remove(key);
                                    }
                                }
                            }
                        }
                    }
                    // The record is written back even when either map was null and nothing
                    // changed. The update result is not checked.
                    UserPreferencesModel.GetInstance().UpdateUserPreferences(objUserPreferences.Id, objUserPreferences);
                }
                else
                {
                    // With no existing record, the incoming object is stored with its map as sent,
                    // placeholder values included, after owner and tenant are set from the
                    // operator.
                    userPreference.OperatorId = requestOperator.Id;
                    userPreference.TenantId = requestOperator.TenantId;
                    UserPreferencesModel.GetInstance().AddUserPreferences(userPreference);
                    objUserPreferences = userPreference;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to add/update columns for :" + operatorName
                           + ", with exception: " + ex.ToString());
                return BadRequest("Failed to add/update columns");
            }
            return Ok(objUserPreferences);
        }

        /// <summary>
        /// A read exposed as POST. Only the body's Type is used, and the full record for that type
        /// is returned, or null when there is none.
        /// </summary>
        [Route("api/UserPreference/columns")]
        [HttpPost]
        public IActionResult GetColumns([FromBody] UserPreferences userPreference)
        {
            Token token = GetTokenFromHeader();
            UserPreferences result = null;
            string operatorName = "";
            string type = "";
            try
            {
                Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(token.LoginId);
                type = userPreference.Type;
                result = UserPreferencesModel.GetInstance().GetUserPreferencesByType
                    (type, requestOperator.Id);
                operatorName = requestOperator.Name;
            }
            catch (Exception ex)
            {
                _log.Error("Failed to get columns for :" + operatorName +  
                           ", type: " + type 
                            + ", with exception: " + ex.ToString());
                return BadRequest("Failed to get columns");
            }
            return Ok(result);
        }

        /// <summary>
        /// Updates only the "pageSize" entry of an existing record of the given type; any other
        /// keys in the incoming map are ignored in that case.
        /// </summary>
        [Route("api/UserPreference/pagination")]
        [HttpPost]
        public IActionResult PostPagination([FromBody] UserPreferences userPreference)
        {
            Token token = GetTokenFromHeader();
            // The operator lookup runs before the try block, so an exception from it is not logged
            // or turned into a 400 by this method.
            Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(token.LoginId);
            string operatorName = requestOperator.Name;
            string type = userPreference.Type;
            UserPreferences objUserPreferences = null;
            try
            {
                Dictionary<string, string> newPaginationMap = userPreference.UserPreferencePropertyMap;
                objUserPreferences = UserPreferencesModel.GetInstance().GetUserPreferencesByType(type,
                                                                                  requestOperator.Id);
                if (objUserPreferences != null)
                {
                    Dictionary<string, string> propMap = objUserPreferences.UserPreferencePropertyMap;
                    string value = null;
                    string pageSizeKey = "pageSize";

                    if (propMap != null)
                    {
                        if (newPaginationMap != null)
                        {
                            try
                            {
                                value = newPaginationMap[pageSizeKey];
                                // A null, empty or "placeholder" page size becomes "25". For
                                // example, {pageSize:""} stores "25" and {pageSize:"50"} stores
                                // "50".
                                if (value == null || value.Equals("") || value.Equals("placeholder"))
                                {
                                    value = "25";
                                }
                            }
                            catch (KeyNotFoundException) { }

                            // The key is checked first because Dictionary.Add throws when the key
                            // already exists.
                            if (objUserPreferences.UserPreferencePropertyMap.ContainsKey(pageSizeKey))
                            {
                                objUserPreferences.UserPreferencePropertyMap[pageSizeKey] = value;
                            }
                            else
                            {
                                objUserPreferences.UserPreferencePropertyMap.Add(pageSizeKey, value);
                            }
                        }
                    }
                    UserPreferencesModel.GetInstance().UpdateUserPreferences(objUserPreferences.Id, objUserPreferences);

                }
                else
                {
                    // A new record keeps the incoming map unchanged, so the "25" default above is
                    // not applied when creating.
                    userPreference.OperatorId = requestOperator.Id;
                    userPreference.TenantId = requestOperator.TenantId;
                    UserPreferencesModel.GetInstance().AddUserPreferences(userPreference);
                    objUserPreferences = userPreference;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to add pagination info for :" + operatorName + ", type: " + type
                            + ", with exception: " + ex.ToString());
                return BadRequest("Failed to get pagination info");
            }
            return Ok(objUserPreferences);
        }

        /// <summary>
        /// Returns the whole stored record for the body's Type, not just its pageSize entry. It
        /// gives null when no record exists and 400 on a model exception.
        /// </summary>
        [Route("api/UserPreference/paginations")]
        [HttpPost]
        public IActionResult GetPagination([FromBody] UserPreferences userPreference)
        {
            Token token = GetTokenFromHeader();
            Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(token.LoginId);
            string operatorName = requestOperator.Name;
            string type = userPreference.Type;
            UserPreferences result = null;
            try
            {
                result = UserPreferencesModel.GetInstance().GetUserPreferencesByType
                    (type, requestOperator.Id);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to get pagination for :" + operatorName + ", type: " + type
                            + ", with exception: " + ex.ToString());
                return BadRequest("Failed to get pagination");
            }
            return Ok(result);
        }
    }
}
