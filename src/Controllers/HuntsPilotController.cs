/*
 * Serves HTTP endpoints for a group's queue configuration and for setting a hunt group state. GET
 * resolves the group, returns an empty configuration when the group's tenant differs from the
 * caller's token, and otherwise merges group queue settings into the group's configuration and
 * decrypts the password. GetHuntPilots builds the same merged settings, points the shared SOAP
 * client at the queue server, and turns the counters it returns into HuntPilot objects. POST looks
 * up the operator by the token's login id and passes the status on to CallManagerService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using valranix.Services.security;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;
using ValraNix.API.Services.security;
using Sytanex.TORTEDOR.Services.Config;
using log4net;
using Microsoft.AspNetCore.Mvc;
using Quartz.Util;

namespace ValraNix.API.Controllers
{
	public class HuntsPilotController : BaseController
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		// GET api/hunts/{groupid}
		[Route("api/hunts/{groupid}")]
		[HttpGet]
		public IActionResult Get(string groupid)
		{
			Token token = GetTokenFromHeader();
			log.Debug("get configuration");

			// Starts as an empty Configuration so that a tenant mismatch or any exception still
			// returns 200 OK with this empty object.
			Configuration configuration = new Configuration();
			try
			{
				Group group = GroupModel.GetInstance().GetGroup(groupid);
				// A group with no tenant is served to any caller. If the group is null,
				// GetGroupConfiguration throws on group.ConfigurationId, the catch logs it, and
				// the empty configuration is returned.
				if (group != null && group.TenantId != null && group.TenantId != token.TenantId) return Ok(configuration);
				configuration = GetGroupConfiguration(groupid);
			}
			catch (System.Exception ex)
			{
				log.Error("Exception calling GET api/hunts/" + groupid + " - error: " + ex.ToString());
			}

			return Ok(configuration);
		}

		private static Configuration GetGroupConfiguration(string groupId)
		{
			Group group = GroupModel.GetInstance().GetGroup(groupId);
			Configuration conf = ConfigurationModel.GetInstance().GetConfiguration(group.ConfigurationId);

			// The group's queue settings replace the configuration's only when all four are
			// non-blank; if any one is blank, all four come from the configuration.
			if (!group.QueueHuntPilotNumbers.IsNullOrWhiteSpace() &&
				!group.QueuePassword.IsNullOrWhiteSpace() &&
				!group.QueueServerURL.IsNullOrWhiteSpace() &&
				!group.QueueUsername.IsNullOrWhiteSpace())
			{
				conf.QueueServerURL = group.QueueServerURL;
				conf.QueuePassword = group.QueuePassword;
				conf.QueueUsername = group.QueueUsername;
				conf.QueueHuntPilotNumbers = group.QueueHuntPilotNumbers;
			}

			// The stored password is encrypted, and it is decrypted only when non-blank, so the
			// response carries the plain password.
			if (!conf.QueuePassword.IsNullOrWhiteSpace())
			{
				conf.QueuePassword = EncryptProxy.Decrypt(conf.QueuePassword);
			}

			return conf;
		}

		private async Task<List<HuntPilot>> GetHuntPilots(string groupId)
		{
			log.Debug("get hunt pilots");

			Dictionary<string, Dictionary<string, int>> counterData = new Dictionary<string, Dictionary<string, int>>();
			Group group = GroupModel.GetInstance().GetGroup(groupId);
			List<HuntPilot> huntPilots = new List<HuntPilot>();
			Configuration conf = ConfigurationModel.GetInstance().GetConfiguration(group.ConfigurationId);

			if (!group.QueueHuntPilotNumbers.IsNullOrWhiteSpace() &&
				!group.QueuePassword.IsNullOrWhiteSpace() &&
				!group.QueueServerURL.IsNullOrWhiteSpace() &&
				!group.QueueUsername.IsNullOrWhiteSpace())
			{
				conf.QueueServerURL = group.QueueServerURL;
				conf.QueueUsername = group.QueueUsername;
				conf.QueuePassword = group.QueuePassword;
				conf.QueueHuntPilotNumbers = group.QueueHuntPilotNumbers;
			}

			if (!conf.QueueServerURL.IsNullOrWhiteSpace())
			{
				// Splits a comma-separated list, so "100,200" gives ["100","200"]; entries are not
				// trimmed.
				List<string> huntPilotNumbers = conf.QueueHuntPilotNumbers.Split(',').ToList();

				// The shared client must be given these parameters before the counter call below,
				// which relies on them.
				SoapServiceClient.GetInstance().SetParams(conf.QueueServerURL, conf.QueueUsername, conf.QueuePassword);

				counterData = Sytanex.TORTEDOR.Services.Config.SoapServiceClient.GetInstance().GetPerformCounterData(huntPilotNumbers);
			}

			// With no server URL, counterData stays empty and an empty list is returned.
			foreach (var row in counterData)
			{
				try
				{
					HuntPilot huntPilot = new HuntPilot() { Number = row.Key };
					Dictionary<string, int> counters = row.Value;
					// Each missing counter key defaults to 0 instead of throwing.
					huntPilot.CallsQueued = counters.ContainsKey("lineCallsInQueue") ? counters["lineCallsInQueue"] : 0;
					huntPilot.LineGroupMembersAvailable = counters.ContainsKey("lineAgentsAvail") ? counters["lineAgentsAvail"] : 0;
					huntPilot.LongestCallWaitingInQueue = counters.ContainsKey("lineWaitTime") ? counters["lineWaitTime"] : 0;

					huntPilots.Add(huntPilot);
				}
				catch (Exception e)
				{
					log.Error("Exception in hunt pilot api: " + e.Message);
				}
			}

			return huntPilots;
		}

		// POST api/hunts/{status}
		[Route("api/hunts/{status}")]
		[HttpPost]
		public IActionResult Post(string status)
		{
			Token token = GetTokenFromHeader();
			log.Debug("huntgroup post");
			try
			{
				ValraNix.API.Entities.Operator op = OperatorModel.GetInstance().GetOperatorByEmail(token.LoginId);
				CallManagerService callManagerService = new CallManagerService();
				// Any failure in the operator lookup or this call is caught below and answered
				// with 400 Bad Request.
				callManagerService.SetHlog(status, op);
				
				return Ok("successfully set the hunt group state");
			}
			catch (Exception exc)
			{
				log.Error("Exception calling PUT /api/hunts/" + status + " - error: " + exc.ToString());
				return BadRequest("error occured while setting the hunt group state");
			}
		}
	}
}
