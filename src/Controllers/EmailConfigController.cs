using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using log4net;
using Microsoft.AspNetCore.Mvc;

namespace ValraNix.API.Controllers
{
    public class EmailConfigController : BaseController
    {
        /// <summary>
        /// The logger is named after this class, so its entries can be filtered per controller.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Method

        /// <summary>
        ///     API to view all the email configurations
        /// </summary>
        /// <returns>email configurations</returns>
        [Route("api/emailconfigs")]
        [HttpGet]
        public IActionResult Get()
        {
            _log.Debug("GET API emailconfigs");
            IList<selveDexConfigs> config = null;
            try
            {
                config = EmailConfigModel.GetInstance().GetEmailConfigs();
            }
            catch (Exception ex)
            {
                // The full exception text goes only to the log; the client sees just a fixed
                // message with 400.
                _log.Error("Email configs Get " + ex.ToString());
                return BadRequest("Could not retrive Email config.");
            }
            return Ok(config);
        }

        /// <summary>
        /// Check if the email is configured
        /// </summary>
        /// <returns>true if email is configured, false otherwise</returns>
        [Route("api/emailconfigs/configured")]
        [HttpGet]
        public IActionResult isConfigured()
        {
            _log.Debug("GET API emailconfigs/configured");
            bool result = false;
            try {
                IList<selveDexConfigs> config = EmailConfigModel.GetInstance().GetEmailConfigs();
                // Both a null list and an empty list count as not configured; one entry or more is
                // enough for true.
                if (config != null && config.Count > 0) result = true;
            }
            catch (Exception ex)
            {
                // Any failure reading the configs is only logged; the caller still gets 200 with
                // false, the same answer as when nothing is configured.
                _log.Error("Email configs Get " + ex.ToString());
            }
            return Ok(result);
        }

        /// <summary>
        ///     Add a new Email config to the database
        /// </summary>
        /// <param name="value">email config details to be added</param>
        [Route("api/emailconfigs")]
        [HttpPost]
        public IActionResult Post([FromBody] selveDexConfigs value)
        {
            _log.Debug("POST API email configs");
            Token token = GetTokenFromHeader();
            selveDexConfigs config = null;
            try
            {
                config = EmailConfigModel.GetInstance().AddEmailConfig(value);
            }
            catch (Exception ex)
            {
                _log.Error("Add Email config " + ex.ToString());
                return BadRequest("Could not add email configs.");
            }

            return Ok(config);
        }

        /// <summary>
        ///     Update a email config
        /// </summary>
        /// <param name="id">email config id</param>
        /// <param name="value">email config details which needed to be updated</param>
        [Route("api/emailconfigs/{id}")]
        [HttpPut]
        public IActionResult Put(string id, [FromBody] selveDexConfigs value)
        {
            _log.Debug("PUT API Email config " + id);
            Token token = GetTokenFromHeader();
            // A false result is answered with 404, so it is read as no config having this id.
            if (!EmailConfigModel.GetInstance().UpdateEmailConfig(id, value))
            {
                _log.Error("Can not find Email config " + id);
                return NotFound(HttpStatusCode.NotFound);
            }

            return Ok();
        }

        /// <summary>
        ///     Delete the Email config from the database
        /// </summary>
        /// <param name="id">email config to be deleted </param>
        [Route("api/emailconfigs/{id}")]
        [HttpDelete]
        public IActionResult Delete(string id)
        {
            _log.Debug("DELETE API Email config " + id);

            // As with Put, a false result from the model becomes 404 for an unknown id.
            if (!EmailConfigModel.GetInstance().RemoveEmailConfig(id))
            {
                _log.Error("Can not find Email config " + id);
                return NotFound(HttpStatusCode.NotFound);
            }

            return Ok();
        }

        #endregion
    }
}
