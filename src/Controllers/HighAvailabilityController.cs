/*
 * Serves read-only GET endpoints under api/ha that report high-availability state from static
 * HighAvailabilityService calls. Node status comes back as a dictionary keyed by node name, and
 * the status endpoint checks it against the configured node list. GetInformation, GetStatus and
 * getNodes log any exception and return 400 with a fixed message, while the other endpoints let
 * exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ValraNix.API.Entities;
using ValraNix.API.Services;
using log4net;
using Microsoft.AspNetCore.Mvc;

namespace ValraNix.API.Controllers
{
    public class HighAvailabilityController : BaseController
    {
        /// <summary>
        /// Logger named after the declaring type, looked up once through reflection and shared by
        /// all requests.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        [Route("api/ha/")]
        [HttpGet]
        public IActionResult GetInformation()
        {
            log.Debug("Stating node container");
            Dictionary<string, Node> nodes = null;
            try
            {
                nodes = HighAvailabilityService.GetMongoNodeStatus();
            }
            catch (Exception e)
            {
                log.Error("GetInformation: " + e);
                // The response carries only the method-name prefix, and the exception details go
                // to the log alone.
                return BadRequest("GetInformation: ");
            }

            return Ok(nodes);
        }
        
        [Route("api/ha/status")]
        [HttpGet]
        public IActionResult GetStatus()
        {
            try
            {
                //check each node
                List<String> nodeNames = HighAvailabilityService.GetNodes();
                // A node outside HA, or a setup with only one node, skips the check and reaches
                // the 200 below.
                if (HighAvailabilityService.IsPartOfHa() && nodeNames.Count > 1)
                {
                    Dictionary<string, Node> mongoNodes = HighAvailabilityService.GetMongoNodeStatus();

                    foreach (String nodeName in nodeNames)
                    {
                        // Configured nodes missing from the status dictionary are skipped, not
                        // treated as failures.
                        if (mongoNodes.ContainsKey(nodeName))
                        {
                            Node node = mongoNodes[nodeName];
                            // Any state other than 1 or 2 ends the call at the first such node:
                            // with node a at state 1 and node b at state 8, the result is 400
                            // naming b.
                            if (node.State != 1 && node.State != 2)
                            {
                                return BadRequest(node.Name + " reports error, state = " + node.StateStr);
                            }
                        }
                    }
                    
                }
            }
            catch (Exception e)
            {
                log.Error("GetStatus: " + e);
                return BadRequest("GetStatus: ");
            }

            return Ok();
        }
        

        [Route("api/ha/test")]
        [HttpGet]
        public IActionResult dataTest()
        {
            // Built by concatenation, not serialization, so booleans print as True or False and
            // the text reads like "{ isMaster:True, isPartOfHa:False, getNodes:a,b}", which is not
            // valid JSON.
            string data = "{ isMaster:" + HighAvailabilityService.IsMaster() +", isPartOfHa:"
                          + HighAvailabilityService.IsPartOfHa()
                          +", getNodes:"+ string.Join(",", HighAvailabilityService.GetNodes()) + "}";
            
            return Ok(data);
        }

        [Route("api/ha/enable")]
        [HttpGet]
        public IActionResult isPartOfHa()
        {
            return Ok(HighAvailabilityService.IsPartOfHa());
        }

        [Route("api/ha/master")]
        [HttpGet]
        public IActionResult isMaster()
        {
            return Ok(HighAvailabilityService.IsMaster());
        }

        [Route("api/ha/nodes")]
        [HttpGet]
        public IActionResult getNodes()
        {
            try
            {
                return Ok(HighAvailabilityService.GetNodes());
            }
            catch (Exception e)
            {
                log.Error("getNodes: " + e);
                return BadRequest("getNodes: ");
            }
        }
    }
}
