/*
 * Serves the V2 routes for console events, and like the first version it reads the caller's token
 * and scopes each action to that tenant. Listing, reading, updating and deleting still go through
 * ConsoleEventModel and the ConsoleEvent type. Creation instead takes a ConsoleEventWeb body and
 * goes through ConsoleEventWebModel, returning that type. Errors are logged and answered as
 * BadRequest, or as NotFound when a removal fails.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using log4net;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using System;
using System.Collections.Generic;
using System.Net;

namespace ValraNix.API.Controllers
{
    public class ConsoleEventV2Controller : BaseController
    {
        /// <summary>
        /// Because this runs in the static initializer, DeclaringType resolves to
        /// ConsoleEventV2Controller and log entries carry that name.
        /// </summary>
        private static readonly ILog log =LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        [Route("api/V2/consoleEvent")]
        [HttpGet]
        public IActionResult Get()
        {
            log.Debug("GetConsoleEvents");

            Token token = GetTokenFromHeader();
            IList<ConsoleEvent> consoleEvents = null;

            try
            {
                // The tenant from the token limits the list, so each returned event belongs to the
                // caller.
                consoleEvents = ConsoleEventModel.GetInstance().GetConsoleEvents(token.TenantId);
            }
            catch (Exception e)
            {
                log.Error("Erreur dans GET ConsoleEvents: " + e.ToString());
                // Exceptions from the model are not passed on; the caller sees a 400 and the trace
                // stays in the log.
                return BadRequest(HttpStatusCode.BadRequest);
            }

            return Ok(consoleEvents);
        }

        [Route("api/V2/consoleEvent/{id}")]
        [HttpGet]
        public IActionResult Get(string id)
        {
            log.Debug("GetConsoleEvent");

            Token token = GetTokenFromHeader();
            ConsoleEvent consoleEvent = null;

            try
            {
                consoleEvent = ConsoleEventModel.GetInstance().GetConsoleEvent(id);
                // When the tenants differ the event is replaced by null, so the caller gets the
                // same response as for an id that does not exist.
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

        [Route("api/V2/consoleEvent")]
        [HttpPost]
        public IActionResult Post([FromBody]ConsoleEventWeb consoleEventWeb)
        {
            log.Debug("AddConsoleEvent");

            Token token = GetTokenFromHeader();
            ConsoleEventWeb consoleEvent = null;

            try
            {
                // Unlike the other actions, creation uses the ConsoleEventWeb body and model, and
                // passes the token's tenant separately from the body.
                consoleEvent = ConsoleEventWebModel.GetInstance().AddConsoleEventWeb(consoleEventWeb, token.TenantId);
            }
            catch (Exception e)
            {
                // Id and EventName are read from the request body so the log shows which event
                // failed to be created.
                log.Error("Exception en POST consoleEvent '" + consoleEventWeb.Id + " " + consoleEventWeb.EventName + "': " + e.ToString());
                return BadRequest(HttpStatusCode.BadRequest);
            }

            return Ok(consoleEvent);
        }

        [Route("api/V2/consoleEvent/{id}")]
        [HttpPut]
        public IActionResult Put(string id, [FromBody]ConsoleEvent value)
        {
            log.Debug("UpdateConsoleEvent");

            ConsoleEvent consoleEvent = null;

            Token token = GetTokenFromHeader();
            // The existing event is loaded so its owner can be checked before the update.
            ConsoleEvent oldConsoleEvent = ConsoleEventModel.GetInstance().GetConsoleEvent(id);

            // Checking token for null first keeps token.TenantId from being read when there is no
            // token; an unknown id is not rejected here and falls through to the update.
            if (token == null || (oldConsoleEvent != null && oldConsoleEvent.TenantId != token.TenantId))
                return BadRequest(HttpStatusCode.BadRequest);

            // Forcing TenantId from the token means a body naming another tenant is ignored on
            // write.
            value.TenantId = token.TenantId;
            consoleEvent = ConsoleEventModel.GetInstance().UpdateConsoleEvent(id, value);

            // UpdateConsoleEvent signals failure only by returning null, which becomes a logged
            // 400.
            if (consoleEvent == null)
            {
                log.Error("Erreur dans PUT consoleEvent '" + id + "'");
                return BadRequest(HttpStatusCode.BadRequest);
            }
            else
                return Ok(consoleEvent);
        }

        [Route("api/V2/consoleEvent/{id}")]
        [HttpDelete]
        public IActionResult Delete(string id)
        {
            log.Debug("Delete consoleEvent with id: " + id);

            Token token = GetTokenFromHeader();
            var consoleEvent = ConsoleEventModel.GetInstance().GetConsoleEvent(id);

            // Missing, foreign-tenant and tokenless cases share one message, so the response does
            // not say whether the id exists elsewhere.
            if (token == null || consoleEvent == null || consoleEvent.TenantId != token.TenantId)
            {
                log.Error("Cannot find console event " + id);
                return BadRequest("Cannot find console event.");
            }

            // Removal runs only after the ownership check; a false return after a successful
            // lookup is answered with 404.
            if (!ConsoleEventModel.GetInstance().RemoveConsoleEvent(id))
            {
                log.Error("Erreur dans DELETE consoleEvent '" + id + "'");
                return NotFound(HttpStatusCode.NotFound);
            }
            else
                return Ok("Delete console event successful.");
        }
    }
}
