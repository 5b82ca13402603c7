/*
 * Exposes a REST resource for console events, with list, read, create, update and delete actions
 * that each read the caller's token and hand the work to the shared ConsoleEventModel instance.
 * The token's TenantId scopes every action: the list is fetched by tenant, and single events whose
 * TenantId differs from the token's are hidden, refused or left untouched. Failures are logged
 * through the class logger and answered as BadRequest or NotFound.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using ValraNix.API.Entities;
using ValraNix.API.Models;

namespace ValraNix.API.Controllers
{
    public class ConsoleEventController : BaseController
    {
        /// <summary>
        /// GetCurrentMethod runs inside this class's static initializer, so DeclaringType is
        /// ConsoleEventController and the logger is named after it.
        /// </summary>
        private static readonly ILog log =LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        [Route("api/consoleEvent")]
        [HttpGet]
        public IActionResult Get()
        {
            log.Debug("GetConsoleEvents");

            Token token = GetTokenFromHeader();

            IList<ConsoleEvent> consoleEvents = null;

            try
            {
                // Only events of the caller's tenant are fetched, so no separate ownership check
                // is needed here.
                consoleEvents = ConsoleEventModel.GetInstance().GetConsoleEvents(token.TenantId);
            }
            catch (Exception e)
            {
                log.Error("Erreur dans GET ConsoleEvents: " + e.ToString());
                // Any exception from the model ends as a 400 response, and its details go only to
                // the log.
                return BadRequest(HttpStatusCode.BadRequest);
            }

            return Ok(consoleEvents);
        }

        [Route("api/consoleEvent/{id}")]
        [HttpGet]
        public IActionResult Get(string id)
        {
            log.Debug("GetConsoleEvent");

            Token token = GetTokenFromHeader();
            ConsoleEvent consoleEvent = null;

            try
            {
                consoleEvent = ConsoleEventModel.GetInstance().GetConsoleEvent(id);
                // An event owned by another tenant is dropped, so the caller gets the same Ok with
                // null value as for an unknown id and cannot tell the two apart.
                if (consoleEvent != null && consoleEvent.TenantId != token.TenantId)
                    consoleEvent = null;
            }
            catch (Exception e)
            {
                log.Error("Erreur dans GET ConsoleEvent '" + id + "': " + e.ToString());
                return BadRequest(HttpStatusCode.BadRequest);
            }

            return Ok(consoleEvent);
        }

        [Route("api/consoleEvent")]
        [HttpPost]
        public IActionResult Post([FromBody]ConsoleEvent value)
        {
            log.Debug("AddConsoleEvent");

            Token token = GetTokenFromHeader();
            ConsoleEvent consoleEvent = null;

            try
            {
                // The tenant is passed from the token next to the request body, rather than being
                // read from the body.
                consoleEvent = ConsoleEventModel.GetInstance().AddConsoleEvent(value, token.TenantId);
            }
            catch (Exception e)
            {
                log.Error("Erreur dans POST consoleEvent '" + value.Id + " " + value.EventName + "': " + e.ToString());
                return BadRequest(HttpStatusCode.BadRequest);
            }

            return Ok(consoleEvent);
        }

        [Route("api/consoleEvent/{id}")]
        [HttpPut]
        public IActionResult Put(string id, [FromBody]ConsoleEvent value)
        {
            log.Debug("UpdateConsoleEvent");

            ConsoleEvent consoleEvent = null;

            Token token = GetTokenFromHeader();
            // The stored event is read first, so its tenant can be compared with the caller's
            // before anything is written.
            ConsoleEvent oldConsoleEvent = ConsoleEventModel.GetInstance().GetConsoleEvent(id);

            // The null check on token comes first so the short-circuit stops before token.TenantId
            // is read; an id with no stored event passes this check and is left to
            // UpdateConsoleEvent.
            if (token == null || (oldConsoleEvent != null && oldConsoleEvent.TenantId != token.TenantId))
                return BadRequest(HttpStatusCode.BadRequest);

            // The body's TenantId is overwritten with the caller's, so an update cannot move an
            // event into another tenant.
            value.TenantId = token.TenantId;
            consoleEvent = ConsoleEventModel.GetInstance().UpdateConsoleEvent(id, value);

            // A null result from the model is the only failure signal here, whether the id was
            // unknown or the update failed.
            if (consoleEvent == null)
            {
                log.Error("Erreur dans PUT consoleEvent '" + id + "'");
                return BadRequest(HttpStatusCode.BadRequest);
            }
            else
                return Ok(consoleEvent);
        }

        [Route("api/consoleEvent/{id}")]
        [HttpDelete]
        public IActionResult Delete(string id)
        {
            log.Debug("Delete consoleEvent with id: " + id);

            Token token = GetTokenFromHeader();
            var consoleEvent = ConsoleEventModel.GetInstance().GetConsoleEvent(id);

            // A missing event and one owned by another tenant get the same message, so other
            // tenants' ids are not revealed.
            if (token == null || consoleEvent == null || consoleEvent.TenantId != token.TenantId)
                return BadRequest("Cannot find console event.");

            var result = ConsoleEventModel.GetInstance().RemoveConsoleEvent(id);

            // The event was found just above, so a false result from RemoveConsoleEvent is
            // reported as 404 after the error is logged.
            if (!result)
            {
                log.Error("Erreur dans DELETE consoleEvent '" + id + "'");
                return NotFound(HttpStatusCode.NotFound);
            }
            else
                return Ok("Delete console event successful.");
        }
    }
}
