/*
 * Accepts an HL7 message posted as the raw request body and, once a license setting allows it,
 * turns qualifying admit/update messages into a patient update. Post reads the
 * "HL7FeedServiceConfiguration" license value and hands off to ValidFeed only when
 * "productInstances" matches. ValidFeed reads and parses the body and accepts only control ID
 * "medicarefeed" with structure ADT_A08 or ADT_A11. It checks the sending facility, maps
 * PID/PV1/EVN fields into an HL7Feed for Hl7PatientModel, and then sends a disposition string to a
 * loopback socket. Each outcome maps to BadRequest, NotFound or Ok, while license failures make
 * Post return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using HL7.Dotnetcore;
using log4net;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace Mirovik.HL7FeedService.Controllers
{

    [Route("api/Hl7Feed")]
    [ApiController]
    public class Hl7FeedController : ControllerBase
    {
        /// <summary>
        /// One logger for the controller, named after the declaring type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // POST api/Hl7Feed
        [HttpPost]
        public async Task<IActionResult> Post()
        {
            try
            {
                // Reads the license configuration as a JSON string; a lookup or JSON parse failure
                // lands in the catch below.
                string jsonString = ValraNix.API.Services.LicenseService.Current().GetValueFor("HL7FeedServiceConfiguration");
                JObject jsonObject = JObject.Parse(jsonString);
                // When the key is absent this is null, so the ToString call on the next check
                // throws and the catch returns null.
                JToken value = jsonObject["productInstances"];

                // The token's whole string form must equal this exact text; an array or object
                // token renders as JSON and never matches.
                if (value.ToString() == "eClaim Default Product")
                {
                    log.Debug("License valid, processing HL7 feed");
                    IActionResult result = await ValidFeed();

                    return result;
                }
                else
                {
                    log.Debug("You don't have the appropriate license for the HL7 Feed Service");
                    // An unlicensed call yields null, not an error result.
                    return null;
                }
               
               
            }
            catch (Exception ex)
            {
                // Reached only for license-side failures, because ValidFeed catches its own
                // exceptions.
                log.Debug("License Issue: "+ex.Message);

                log.Debug("NO BASIC LICENSE PRESENT");
                return null;
            }
        }


        /// <summary>
        /// Reads, parses and maps one HL7 message, and always returns the result set on whichever
        /// branch ran.
        /// </summary>
        private async Task<IActionResult> ValidFeed()
        {
            IActionResult actionResult;
            try
            {
                String feedText = "";
                // Reads the entire body as UTF-8; disposing the reader also disposes the request
                // body stream.
                using (StreamReader sr = new StreamReader(this.Request.Body, System.Text.Encoding.UTF8))
                {
                    feedText = sr.ReadToEnd();
                }

                log.Debug("FEED BEING PROCESSED AS THE FOLLOWING\r\n" + feedText);

                var hl7Message = new Message(feedText);
                // A false parse result sends a 400 without looking at any segment.
                bool isParsed = hl7Message.ParseMessage();

                if (isParsed == false)
                {
                    log.Debug("Improper HL7 Feed : Message did not follow the HL7 standards of messaging.");
                    actionResult = BadRequest();
                }
                else
                {
                    // Let us process the HL7 Feed for meaning data
                    List<Segment> segments = hl7Message.Segments();

                    // Only control ID "medicarefeed" is handled; any other value reaches the
                    // default throw, which the outer catch turns into BadRequest.
                    switch (hl7Message.MessageControlID)
                    {
                        case "medicarefeed":
                            if (hl7Message.MessageStructure == "ADT_A08" || hl7Message.MessageStructure == "ADT_A11")
                            {
                                // The facility code from EVN-6 decides whether this sender is
                                // known.
                                string facilityCode = hl7Message.GetValue("EVN/6");
                                string dispositionCode = hl7Message.GetValue("PV2/36");
                                string messageTime = hl7Message.MessageDate;

                                // We then need to find out if this facility communicating is actually managed
                                HL7Facility facility = HL7FacilityModel.GetInstance().GetFacilityByCode(facilityCode);
                                // A known facility falls through to the mapping below; an unknown
                                // one sets NotFound and leaves the switch.
                                if (facility != null)
                                {
                                }
                                else
                                {
                                    log.Error("No facility found associated with" + facilityCode);
                                    actionResult = NotFound(new valranix.Entities.FeedResponse()
                                    {
                                        code = "FACILITY NOT FOUND",
                                        message = "No Facility " + facilityCode + " found associated"
                                    });
                                    break;
                                }

                                ValraNix.API.Entities.HL7Feed hl7Feed = new ValraNix.API.Entities.HL7Feed();
                                hl7Feed.firstName = hl7Message.GetValue("PID/5/2");
                                hl7Feed.lastName = hl7Message.GetValue("PID/5/1");
                                hl7Feed.id = hl7Message.GetValue("PID/3.1");
                                hl7Feed.facility = hl7Message.GetValue("EVN/6");
                                hl7Feed.hospital = hl7Message.GetValue("PV1/39");
                                // The from-fields start empty so they are never null when the
                                // visit type skips the prior location.
                                hl7Feed.fromHospital = "";
                                hl7Feed.type = hl7Message.GetValue("PV1/2");
                                hl7Feed.room = hl7Message.GetValue("PV1/3/1");
                                hl7Feed.bed = hl7Message.GetValue("PV1/3/3");
                                hl7Feed.fromBed = "";
                                hl7Feed.fromFacility = "";
                                hl7Feed.fromRoom = "";

                                // Only when the PV1-2 value is neither "E" nor "EL" are the
                                // prior-location parts of PV1-6 copied; for example "I" copies
                                // them and "E" leaves them empty.
                                if (hl7Feed.type != "E")
                                {
                                    if (hl7Feed.type != "EL")
                                    {
                                        hl7Feed.fromRoom = hl7Message.GetValue("PV1/6/1");
                                        hl7Feed.fromBed = hl7Message.GetValue("PV1/6/3");
                                        hl7Feed.fromHospital = hl7Message.GetValue("PV1/6/4");
                                        hl7Feed.fromFacility = hl7Message.GetValue("PV1/6/5");
                                    }
                                }
                                // This overwrites type after the check above, so PV1-2 only
                                // controls the from-fields.
                                hl7Feed.type = hl7Message.GetValue("MSH/9/2"); // the trigger event (A08, A11) Hl7PatientModel switches on

                                try
                                {
                                    Hl7PatientModel.GetInstance().UpdatePatientBasedOnFeedandLogFeed(hl7Feed);
                                    // Ok is set before the socket send, so a send failure still
                                    // leaves the patient update already applied and switches the
                                    // response to the catch's result.
                                    actionResult = Ok();
                                    // For facility "F1" and id "123" this gives
                                    // "USEDHFRE@F1@REFERRING_MEMBER_CONTROL_NUM^123^".
                                    String dispositionFeed = "USEDHFRE@" + hl7Feed.facility + "@REFERRING_MEMBER_CONTROL_NUM^" + hl7Feed.id + "^";
                                    log.Debug("IPF HTTP FEED BEING SENT TO AUTH: " + dispositionFeed);
                                    ConsoleServerClient.SocketSendReceive("127.0.0.1", 6789, dispositionFeed);

                                }
                                catch (Exception tryProcessException)
                                {
                                    log.Error(this.Request.Path + "\r\n" + this.Request.Method + "\r\nException: " + tryProcessException);
                                    // Processing errors still answer 200, with the exception
                                    // message in the body.
                                    actionResult = Ok(new valranix.Entities.FeedResponse()
                                    {
                                        code = "BAD ITEM",
                                        message = tryProcessException.Message
                                    });
                                    break;
                                }

                            }
                            else
                            {
                                log.Debug("Not correct message structure, skipped");
                                // Any other message structure under this control ID is rejected
                                // with 400.
                                actionResult = BadRequest();
                                break;
                            }
                            break;
                        default:
                            // Caught by the outer handler below, which returns BadRequest.
                            throw new Exception("Incorrect message ID, cannot process message");
                    }

                }

            }
            catch (Exception ex)
            {
                // Logs the request path, method and full exception text before replying 400.
                log.Error(Request.Path + "\r\n" + Request.Method + "\r\nException: " + ex);
                actionResult = BadRequest();
            }

            return actionResult;


        }
    }
}
