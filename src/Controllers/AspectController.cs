/*
 * Handles upload and download of a per-operator binary layout (an Aspect) at
 * api/aspect/{operatorId}. Both actions look up the caller by the header token's login id and the
 * target operator by the route id, and go on only when they are the same operator. POST reads the
 * posted form file bytes and passes them to AspectModel.AddAspect. GET loads the Aspect through
 * GetByOperator and returns its Layout as a file download. Exceptions from the model are logged
 * and turned into error status codes rather than rethrown.
 */
using System;
using System.IO;
using System.Linq;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http;
using System.Reflection;
using System.Net.Http.Headers;

namespace ValraNix.API.Controllers
{
    public class AspectController : BaseController
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        [HttpPost, Route("api/aspect/{operatorId}")]
        public IActionResult Post(string operatorId)
        {
            Token token = GetTokenFromHeader();

            Operator operatorData = OperatorModel.GetInstance().GetOperatorByEmail(token.LoginId);
            Operator operatorFilter = OperatorModel.GetInstance().GetOperator(operatorId);

            // An operator may upload only for itself: a missing caller, a missing target, or a
            // route id different from the caller's own Id gives 401.
            if (operatorData == null || operatorData.Id != operatorId || operatorFilter == null)
            {
                log.Error("Operator not  allowed to Upload Aspect");
                return Unauthorized();
            }

            var request = HttpContext.Request;
            byte[] fileContents = null;

            if (request.Form.Files.Count > 0)
            {
                // Each file overwrites fileContents, so if several files are posted only the last
                // one's bytes reach AddAspect.
                foreach (var postedFile in request.Form.Files)
                {
                    using (var br = new BinaryReader(postedFile.OpenReadStream()))
                    {
                        fileContents = br.ReadBytes((int)postedFile.Length);
                    }
                }
            }


            // If no file is posted, fileContents stays null and the request gets an empty 400.
            if (fileContents == null)
                return BadRequest("");

            Aspect result = null;
            try
            {
                result = AspectModel.GetInstance().AddAspect(fileContents, operatorId);
            }
            catch (Exception e)
            {
                log.Error("Cant Create new Aspect, OperatorId: " + operatorId + " Exception: " + e.ToString());
            }
            if (result != null)
                return Ok();
            else
                return BadRequest("");
        }

        /// <summary>
        /// Gets the Aspect from this operator 
        /// </summary>
        /// <param name="operatorId"></param>
        /// <returns></returns>
        [HttpGet, Route("api/aspect/{operatorId}")]
        public IActionResult Get(string operatorId)
        {
            Token token = GetTokenFromHeader();

            Operator operatorData = OperatorModel.GetInstance().GetOperatorByEmail(token.LoginId);
            Operator operatorFilter = OperatorModel.GetInstance().GetOperator(operatorId);

            // This is the same ownership rule as Post, but it compares the two loaded operators'
            // Ids and answers 403 instead of 401.
            if (operatorFilter == null || operatorData == null || operatorFilter.Id != operatorData.Id)
            {
                log.Error("Operator not  allowed to get Aspect");
                return StatusCode(403);
            }

            Aspect aspect = null;
            try
            {
                aspect = AspectModel.GetInstance().GetByOperator(operatorId);
            }
            catch (Exception e)
            {
                log.Error("Cant get Aspect by operatorID: " + operatorId + " Exception: " + e.ToString());
            }

            // A missing Aspect, including one left null by a caught exception, and an Aspect with
            // no Layout both give 409.
            if (aspect == null || aspect.Layout == null)
            {
                log.Error("Null Aspect By operatorId:" + operatorId);
                return StatusCode(409);
            }
            else
            {
                log.Debug("Layout fechted from DB");
            }

            // The Layout bytes are sent as they are, with a generic binary content type and a
            // fixed file name, whatever their real format.
            return File(aspect.Layout, "application/octet-stream", "imagen.png");
        }
    }
}
