/*
 * Serves HTTP endpoints that list, read, add, update and delete LDAP configurations and test a
 * connection to an LDAP server. Each action first reads a Token through GetTokenFromHeader and
 * uses its TenantId to scope reads, writes and deletes. Storage and lookups go through the object
 * returned by LdapConfigModel.GetInstance(), and the connection test goes through
 * LDAPService.IsValidConnection. Failures are logged through the shared log4net logger. Most
 * actions turn exceptions into a 400 response, but the read actions answer 200 with a null body.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ValraNix.API.Models;
using System.Net;
using ValraNix.API.Entities;
using System.DirectoryServices.Protocols;
using ValraNix.API.Services;
using System.Reflection;
using log4net;
using valranix.Services.security;

namespace ValraNix.API.Controllers
{
    public class LdapController : BaseController
    {
        // Define log here.
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        // GET: api/ldap/{id}
        [Route("api/ldap/{id}")]
        [HttpGet]
        public IActionResult Get(string id)
        {
            logger.Debug("Get LDAP Config started" + id);
            Token token = GetTokenFromHeader();
            LdapConfig ldapConfig = null;
            try
            {
                //Get LDAP
                LdapConfigModel ldapModel = LdapConfigModel.GetInstance();
                // The lookup is by id only, so the tenant check on the next lines is what keeps
                // one tenant from reading another's config.
                ldapConfig = ldapModel.GetLdapConfig(id);
                //A config of another tenant is answered as a missing one
                if (ldapConfig?.TenantId != null && ldapConfig.TenantId != token?.TenantId)
                    ldapConfig = null;
            }
            catch (Exception ex)
            {
                // A failed lookup is only logged, and the caller still gets 200 with a null body,
                // the same as for a missing or foreign config.
                logger.Error("Get LDAP Config Failed:" + id  + ":" + ex);
            }
            return Ok(ldapConfig);
        }

        [Route("api/ldap")]
        [HttpGet]
        public IActionResult Get()
        {
            logger.Debug("Get All LDAP Config started");
            Token token = GetTokenFromHeader();
            IList<LdapConfig> ldapConfigList = null;

            try
            {
                //Get LDAP
                LdapConfigModel ldapModel = LdapConfigModel.GetInstance();
                // A null token throws here and is caught below, so the caller receives 200 with a
                // null list rather than an error.
                ldapConfigList= ldapModel.GetLdapConfigs(token.TenantId);
            }
            catch (Exception ex)
            {
                logger.Error("Get All LDAP Config Failed:" + ex);
            }
            return Ok(ldapConfigList);
        }

        // POST: api/ldap
        /// <summary>
        /// Add LDAP Configuration
        /// </summary>
        /// <param name="value">New Configuration</param>
        /// <returns>OK or BadRequest</returns>
        [Route("api/ldap")]
        [HttpPost]
        public IActionResult Post([FromBody]LdapConfig value)
        {
            logger.Debug("Submit LDAP Configuration started");
            Token token = GetTokenFromHeader();
            LdapConfig ldapConfig = null;
            try
            {
                //Add new Ldap Config
                LdapConfigModel ldapModel = LdapConfigModel.GetInstance();
                // The new config is stored under the caller's tenant, and a null result from the
                // model is answered with 400.
                ldapConfig = ldapModel.AddLdapConfig(value,token.TenantId);
                if (ldapConfig == null) {
                    return BadRequest("Failed to Add LDAP Config");
                }

                
            }
            catch (Exception ex)
            {
                logger.Error("Add LDAP Config Failed:" + ex);
                return BadRequest("Failed to Submit LDAP configuration!");
            }
            return Ok(ldapConfig);
        }

        /// <summary>
        /// Update LDAP Configuration
        /// httpPut is for update
        /// </summary>
        /// <param name="id">Id of ldap config entry to be updated</param>
        /// <param name="value"> Updated ldap config values</param>
        /// <returns>OK or BadRequest</returns>
        [Route("api/ldap/{id}")]
        [HttpPut]
        public IActionResult Put(string id, [FromBody]LdapConfig value)
        {
            IActionResult result = null;

            Token token = GetTokenFromHeader();

            // Update LDAP Config        
            try
            {
                //Retrieve to check for name update from user
                LdapConfig ldapConfig = LdapConfigModel.GetInstance().GetLdapConfig(id);
                //Allow update for same name and new name not exist in system before
                if (ldapConfig.Name != value.Name && LdapConfigModel.GetInstance().LdapNameExists(value.Name, token.TenantId))
                {
                    logger.Error("Update LDAP with duplicate name:" + value.Name);
                    result = BadRequest("Invalid Update: Try other Name!");
                }
                else
                {
                    logger.Debug("Update LDAP Config started" + id);
                    //Update LDAP
                    LdapConfigModel ldapModel = LdapConfigModel.GetInstance();
                    var ldapUpdated = ldapModel.UpdateLdapConfig(id, value, token.TenantId);
                    if (!ldapUpdated)
                    {
                        result = BadRequest("Failed to Update LDAP Config");
                    }
                    else
                    {
                        // The response echoes the request body; it is not read back from storage
                        // after the update.
                        result = Ok(value);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Update LDAP Config Failed:" + ex);
                result = BadRequest("Failed to Submit LDAP configuration!");
            }
            return result;
        }

        [Route("api/ldap/{id}")]
        [HttpDelete]
        public IActionResult Delete(string id)
        {
            logger.Debug("Delete LDAP Config started" + id);
            Token token = GetTokenFromHeader();
            LdapConfig ldapConfig = LdapConfigModel.GetInstance().GetLdapConfig(id);
            //A config of another tenant is not removed
            if ((ldapConfig?.TenantId == null || ldapConfig.TenantId == token?.TenantId) && LdapConfigModel.GetInstance().RemoveLdapConfig(id))
            {
                return Ok();
            }

            logger.Error("Failed to remove LdapConfig with ID:" + id);
            // Both a foreign config and a failed removal give 404, with the HttpStatusCode value
            // as the response body.
            return NotFound(HttpStatusCode.NotFound);
        }

        [Route("api/ldap/validateconnection")]
        [HttpPost]
        public IActionResult ValidateConnection([FromBody]LdapConfig ldapSetting)
        {
            logger.Debug("Validate LDAP connection");
            try
            {
                // By default the password is used exactly as sent, as plain text.
                string password = ldapSetting.ldappassword;
                //get the password from setting if user not change the password, nor the server and port it is sent to
                if (ldapSetting.Id != null)
                {
                    LdapConfig savedConfig = LdapConfigModel.GetInstance().GetLdapConfig(ldapSetting.Id);
                    // An unchanged password field holds the stored ciphertext, which is decrypted
                    // only when the server and port also match the saved ones. For example, a
                    // stored config re-sent with only the port changed keeps its encrypted value
                    // as the password, so the stored secret is not sent to a new endpoint.
                    if (savedConfig.ldappassword == ldapSetting.ldappassword
                        && savedConfig.ldapserver == ldapSetting.ldapserver && savedConfig.ldapport == ldapSetting.ldapport)
                        password = EncryptProxy.Decrypt(ldapSetting.ldappassword);

                }

                if (LDAPService.IsValidConnection(ldapSetting.ldapprotocol, ldapSetting.ldapserver, ldapSetting.ldapport,
                    ldapSetting.ldapbasedn, ldapSetting.ldapuser, password, ldapSetting.ldapfilter))
                {
                    return Ok(true);
                }
                else
                {
                    // A failed connection test returns 404, with HttpStatusCode.BadRequest as the
                    // response body.
                    return NotFound(HttpStatusCode.BadRequest);
                }



            }
            catch (Exception ex)
            {
                logger.Error("LDAP Connection validation exception:" + ex);
            }

            // This is reached only after an exception, such as an unknown Id making savedConfig
            // null.
            return BadRequest("Unable to validate connection. Please check log for more details.");
        }
    }
}
