/*
 * ASP.NET Core controller for the api/license endpoints. Most actions hand off to the
 * LicenseService.Current() instance. Some combine licensed limits with tenant data from
 * TenantModel. Service calls that return tasks are waited on with .Result, so the request thread
 * is held until they finish. The upload action writes the posted file to one configured path and
 * then imports from that path.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using valranix.Utils;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;
using mirovik.license.core.data;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using System.Runtime.Serialization.Json;
using ValraNix.API.Services.security;

namespace ValraNix.API.Controllers
{
    public class LicenseController : BaseController
    {
        /// <summary>
        /// The logger is named after the declaring type, which is found by reflection on the
        /// current method.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Get License Features
        [Route("api/license")]
        [HttpGet]
        public IActionResult GetInfo()
        {
            IActionResult resultToReturn;

            log.Debug("Called GetInfo");

            try
            {
                // Any status other than LicenseStatus.Success goes to the else branch.
                var result = LicenseService.Current().LicenseCheck();

                if (LicenseStatus.Success.Equals(result))
                {
                    var license = LicenseService.Current().GetLicenseInformation();
                    
                    resultToReturn = Ok(license);
                }
                else
                {
                    // When the check fails the reply is still 200, with a License whose only field
                    // set is Hid and whose other fields keep their defaults.
                    License license = new License();

                    license.Hid = LicenseService.Current().GetHardwareID();

                    resultToReturn = Ok(license);
                }
            }
            catch (Exception e)
            {
                // Any exception from the service becomes a 400 with a generic message. The full
                // detail goes only to the log.
                log.Error("Exception occured: " + e.ToString());
                resultToReturn = BadRequest("Error occured processing license information");
            }

            return resultToReturn;
        }
        #endregion

        [Route("api/license/features")]
        [HttpGet]
        public IActionResult GetViewsAndFeatures()
        {
            var result = LicenseService.Current().GetLicenseInformation();

            // These assignments clear the identity, expiry and key fields on the returned object,
            // so the reply carries only the fields left untouched.
            result.Name = null;
            result.Description = null;
            result.ExpirationDays = 0;
            result.ExpirationDaysCurrent = 0;
            result.PersonLicensed = null;
            result.VolumeLicenseKey = null;
            result.Hid = null;
            result.LicenseInformation = null;

            return Ok(result);

        }

        #region web url
        [Route("api/license/weburl")]
        [HttpGet]
        public IActionResult GetWebUrl()
        {
            // The raw appSettings value is returned, so a missing "Server" key gives Ok(null).
            return Ok(ConfigurationManager.AppSettings["Server"]);
        }
        #endregion

        [Route("api/license/maximumReached")]
        [HttpGet]
        public IActionResult GetTenantLicensed()
        {
            bool result = false;

            // A missing limit falls back to "0". A value that is not a number throws
            // FormatException, and this action does not catch it.
            int licensedCount = int.Parse(LicenseService.Current().GetValueFor("licensed_combinedUserLimit") ?? "0");

            int existingCount = TenantModel.GetInstance().GetTenants().Count;

            // The result is true only when the limit is above 1 and equals the tenant count. For
            // example, a limit of 5 with 5 tenants gives true, and 6 tenants gives false. A limit
            // of 0 or 1 never gives true.
            if (licensedCount > 1 && licensedCount==existingCount)
            {
                result = true;
            }

            return Ok(result);
        }

        [Route("api/license/maxcredits")]
        [HttpGet]
        public IActionResult GetCreditsLicensed()
        {
            string maxCredits = LicenseService.Current().GetValueFor("licensed_combinedRequestCreditLimit");

            // Without a credit limit in the license the request is rejected rather than treated as
            // zero.
            if (maxCredits == null)
            {
                return BadRequest("Invalid License");
            }

            List<Tenant> tenants= TenantModel.GetInstance().GetTenants();
            
            // The fold adds up Credits over all tenants. With a limit of 1000 and tenants holding
            // 300 and 200, the reply is 500. It goes negative when the tenants hold more than the
            // limit.
            int totalCredits = tenants.Aggregate(0, (c, tenant) => c + tenant.Credits);

            int credits = int.Parse(maxCredits) - totalCredits;

            return Ok(credits);
        }

        [Route("api/license/islicenseServerReachable")]
        [HttpGet]
        public IActionResult IsLicenseServerReachable()
        {
            log.Debug("Get License");

            var result = LicenseService.Current().CheckForPingConnectionAsync();

            // .Result blocks until the ping task completes. A fault in the task surfaces as an
            // AggregateException, which is not caught here.
            return Ok(result.Result);
        }

        #region get trial vlk key to be delivered later on for validation
        [Route("api/license/getTrialVLK")]
        [HttpPost]
        public IActionResult GetTrialVLK([FromBody]License value)
        {
            log.Debug("Get License");

            LicenseService.LicenseRequest request = new LicenseService.LicenseRequest();

            // The purchaser details come from LicenseInformation under the fixed purchaser* keys.
            request.FirstName = value.LicenseInformation["purchaserFirstName"];

            request.LastName = value.LicenseInformation["purchaserLastName"];

            request.Email = value.LicenseInformation["purchaserEmail"];

            var response = LicenseService.Current().GetTrialLicenseAsync(request);

            return Ok(response.Result);
        }

        #endregion

        //trigger new/extend license request / and download
        [Route("api/license")]
        [HttpPost]
        public IActionResult TriggerValidationAndGetLicenseFileToBeStored([FromBody]License value)
        {
            log.Debug("Get License");

            Token token = GetTokenFromHeader();

            LicenseService.LicenseRequest r = new LicenseService.LicenseRequest();

            r.FirstName = value.LicenseInformation["purchaserFirstName"];

            r.LastName = value.LicenseInformation["purchaserLastName"];

            r.Email = value.LicenseInformation["purchaserEmail"];

            r.Organization = value.LicenseInformation["purchaserCompany"];

            // The volume license key and the purchaser details go to the service together. The
            // reply is the task's result, waited on synchronously.
            var result = LicenseService.Current().ProcessLicenseRequest(
                value.VolumeLicenseKey, r);

            return Ok(result.Result);
        }

        #region Update License

        [Route("api/license/{id}")]
        [HttpPut]
        public IActionResult Put(string id, [FromBody]License value)
        {
            Token token = GetTokenFromHeader();

            var license = LicenseModel.GetInstance().GetLicense(id);

            log.Debug("Called Put with data: " + id);

            // A false return from UpdateLicense becomes a 400. Otherwise the reply is an empty
            // 200.
            if (!LicenseModel.GetInstance().UpdateLicense(id, value))
            {
                return BadRequest("Error in updating License Information.");
            }

            return Ok();
        }

        #endregion

        #region Upload License File
        [Route("api/license/upload")]
        [HttpPost]
        public async Task<IActionResult> UploadFile()
        {
            IActionResult resultToReturn;

            var token = GetTokenFromHeader();

            var user = UserModel.GetInstance().GetUserByEmail(token.LoginId);

            var role = RoleModel.GetInstance().GetRoleByAuthority(Authority.SuperAdmin);

            try
            {
                // Only a user whose role id matches the SuperAdmin role gets past this point. The
                // check is inside the try, so an exception here becomes the generic upload error.
                if (user.Role.Id != role.Id)
                {
                    return BadRequest("User Not Authorized to upload cert");
                }

                // The directory setting is joined to "license.fl" with no separator, so the
                // setting must end with its own path separator.
                string path = ConfigurationManager.AppSettings["UploadedLicFileDir"] + "license.fl";

                var request = HttpContext.Request;

                if (request.Form.Files.Count > 0)
                {
                    // Every posted file is written to the same path with FileMode.Create, which
                    // truncates it. When several files are posted, only the last one remains.
                    foreach (var file in request.Form.Files)
                    {
                        log.Debug("Saving file at location: " + path);

                        if (file != null)
                        {
                            using (var stream = new FileStream(path, FileMode.Create))
                            {
                                file.CopyTo(stream);
                            }
                        }

                        log.Debug("File saved successfully at location: " + path);
                    }
                }

                log.Debug("Going to validate");

                // The import runs even when no file was posted, so it reads whatever license.fl is
                // already at the path.
                var result = LicenseService.Current().ImportLicense(path);

                if (!LicenseStatus.Success.Equals(result))
                {
                    // The failing status is turned into its description text, which becomes the
                    // 400 body.
                    String description = EnumUtils.GetDescription(result);

                    log.Debug("Error occured processing license import: " + description);

                    resultToReturn = BadRequest(description);

                }
                else
                {
                    log.Debug("Success Validating");

                    resultToReturn = Ok("success");
                }
            }
            catch (Exception e)
            {
                log.Error("Exception occured: " + e.ToString());
                resultToReturn = BadRequest("Error occured processing license upload");
            }

            return resultToReturn;
        }
        #endregion
    }
}
