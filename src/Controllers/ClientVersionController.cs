/*
 * Exposes ClientVersion records, each found by hid and operator id, through ClientVersionModel for
 * list, read, upsert, update and delete, and answers update checks. Checkupdates walks the updates
 * from AvailableUpdatesModel and offers the one that CompareVersion finds newer than the client's
 * version and that is also the AvailableVersion of the operator's group.
 * makeItAvailableInAllGroupsAndAllTenant makes one update the AvailableVersion of every group.
 * Writes stamp the tenant from the request token onto the stored value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using ValraNix.API.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using ValraNix.API.Services;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValraNix.API.Entities;
using log4net;
using System.Reflection;
namespace ValraNix.API.Controllers
{
    public class ClientVersionController:BaseController
	{
		#region properties
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		#endregion
		#region controller´s methods definition
		
		[Route("api/clientversion")]
		[HttpGet]
		public IActionResult Get()
		{
			log.Debug(kt.dmx(8680));
			IList<ClientVersion> clientversions=null;
			// Any failure reading the list becomes a 400 with a fixed message instead of
			// propagating.
			try {
				clientversions=ClientVersionModel.GetInstance().GetClientVersion();	
			} catch (Exception e) {
				log.Error(kt.dmx(8590)+e.ToString());
				return BadRequest(kt.dmx(8627));
			}
			
		  	return Ok(clientversions);
		}
		
		// GET api/<controller>/4332e1e5-11fe-42f0-809c-8f9444c5b3c8/77486665-2fc5-4f86-baf8-55dfa2e53f7c
		[Route("api/clientversion/{hid}/{operatorId}")]
		[HttpGet]
		public IActionResult Get(string hid,string operatorId)
		{
			log.Debug(kt.dmx(57229)+hid);
			ClientVersion clientversion=null;
			try {
				clientversion=ClientVersionModel.GetInstance().ClientVersionByHidAndOperatorId(hid, operatorId);
			} catch (Exception e) {
				log.Error(kt.dmx(57190)+hid+kt.dmx(57101)+e.ToString());
				return BadRequest(kt.dmx(57103));
			}
			// A lookup that finds nothing still goes back through Ok, with a null body.
			return Ok(clientversion);
		}
		
		// GET api/<controller>/4332e1e5-11fe-42f0-809c-8f9444c5b3c8/77486665-2fc5-4f86-baf8-55dfa2e53f7c
		[Route("api/clientversion/checkupdates/{hid}/{operatorId}")]
		[HttpGet]
		public IActionResult Checkupdates(string hid,string operatorId)
		{
			log.Debug(kt.dmx(57136)+hid);
			//Validate hid registered from the current client
			ClientVersion clientversion=ClientVersionModel
			                       .GetInstance().ClientVersionByHidAndOperatorId(hid,operatorId);
			//Validate authenticated user
			Token token=GetTokenFromHeader();
			// An unknown hid and operator pair stops here with 400.
			if(clientversion==null)
				return BadRequest(kt.dmx(57021));
			Operator userOperator=OperatorModel.GetInstance().GetOperator(clientversion.OperatorId);
			string clientVersionNumber=clientversion.Version;//se obtiene el version del cliente
			//get all available versions
			List<AvailableUpdate> availableVersions=AvailableUpdatesModel.GetInstance().GetAvailableUpdates();
			Group userGroup=null;
			AvailableUpdatesResponse response=null;
			// The group is loaded once, on the first pass, so it is never fetched when there are
			// no updates; the loop stops at the first update that is newer than the client and
			// whose Id equals the group's AvailableVersion.
			foreach (AvailableUpdate availableUpdate in availableVersions) {
				if(userGroup==null)
					userGroup=GroupModel.GetInstance().GetGroup(userOperator.GroupId);
				if(this.CompareVersion(availableUpdate.Version,clientVersionNumber)>0)
				{
					if(userGroup.AvailableVersion==availableUpdate.Id)
					{
						response=new AvailableUpdatesResponse();
						response.code=StatusCodes.Status200OK;
						response.Message=kt.dmx(56855);
						response.dataObject=new List<AvailableUpdate>();
						response.dataObject.Add(availableUpdate);
						break;
					}
				}
			}
			
			// When nothing matches, the answer is still 200, with a null dataObject and a
			// different message, so callers tell the two cases apart by dataObject.
			if(response==null)
			{
				response=new AvailableUpdatesResponse();
				response.code=StatusCodes.Status200OK;
				response.Message=kt.dmx(56876);
				response.dataObject=null;
			}
			return Ok(response);
		}

		/// <summary>
		/// Splits both versions on the same separator, cuts the longer array to the shorter one's
		/// length, and compares pieces as integers from the left. It returns 1 when version1 is
		/// larger at the first differing piece and -1 when it is smaller. Equal versions, and
		/// versions differing only past the shorter length, also give -1, so it never returns 0.
		/// For example, pieces 2 and 10 against 2 and 9 give 1, because 10 &gt; 9. A non-numeric
		/// piece makes Convert.ToInt32 throw.
		/// </summary>
		private int CompareVersion(string version1,string version2)
		{
			string[] v1=version1.Split(kt.dmx(56475));
			string[] v2=version2.Split(kt.dmx(56475));
			string[] nEqualsElementsV1;
			string[] nEqualsElementsV2;

			if(v1.Length<v2.Length){
				nEqualsElementsV2 = new string [v1.Length];
				Array.Copy (v2, 0, nEqualsElementsV2, 0, v1.Length);
				v2=nEqualsElementsV2;
			}
			else if(v1.Length>v2.Length){
				nEqualsElementsV1 = new string [v2.Length];
				Array.Copy (v1, 0, nEqualsElementsV1, 0, v2.Length);
				v1=nEqualsElementsV1;
			}

			for (int i = 0; i < v1.Length; i++) {
				if(Convert.ToInt32(v1[i])>Convert.ToInt32(v2[i]))
					return 1;
				if(Convert.ToInt32(v1[i])<Convert.ToInt32(v2[i]))
					return -1;
			}
			return -1;
		}
		
		// POST api/<controller>
		[Route("api/clientversion/")]
		[HttpPost]
		public IActionResult Post([FromBody]ClientVersion value)
		{
			log.Debug(kt.dmx(56341)+value.Hid);
			IActionResult result = null;
			Token token=GetTokenFromHeader();
			try {
				//Validate hid registered for other client
				ClientVersion clientversion=ClientVersionModel.GetInstance()
					.ClientVersionByHidAndOperatorId(value.Hid,value.OperatorId);
				// An existing record for the same hid and operator is updated under its stored Id;
				// otherwise a new record is added. Both paths use the token's tenant.
				if(clientversion!=null)
				{
					value.TenantId=token.TenantId;
					ClientVersion updatedClientVersion=ClientVersionModel.GetInstance().UpdateClientVersion(clientversion.Id, value);
					result=Ok(updatedClientVersion);
				}else {
					ClientVersion newClientVersion=ClientVersionModel.GetInstance().AddClientVersion(value,token.TenantId);
					result=Ok(newClientVersion);
				}
			} catch (Exception e) {
				log.Error(kt.dmx(56279)+value.Hid+kt.dmx(56212)+e.ToString());
				result=BadRequest(kt.dmx(56235));
			}
			return result;
		}
		
		// PUT api/<controller>
		[Route("api/clientversion/{id}")]
		[HttpPut]
		public IActionResult Put(string id,[FromBody]ClientVersion value)
		{
			log.Debug(kt.dmx(56164)+value.Hid);
			Token token=GetTokenFromHeader();
			// The record must already exist under the route id, and the update must return a
			// record; otherwise the call answers 400.
			ClientVersion clientversion=ClientVersionModel.GetInstance().GetClientVersion(id);
			if(clientversion!=null)
			{
				value.TenantId=token.TenantId;
				clientversion=ClientVersionModel.GetInstance().UpdateClientVersion(id, value);
				if(clientversion!=null)
				{
					return Ok(clientversion);
				}else{
					log.Error(kt.dmx(56095));
					return BadRequest(kt.dmx(56126));
				}
			}else{
				log.Error(kt.dmx(56070));
				return BadRequest(kt.dmx(56070));
			}
		}
		
		// DELETE api/<controller>
		[Route("api/clientversion/{id}")]
		[HttpDelete]
		public void Delete(string id)
		{
			log.Debug(kt.dmx(56046)+id);
			// Success returns an empty response, while a failed removal throws
			// HttpRequestException out of the action instead of returning an error result.
			if(ClientVersionModel.GetInstance().RemoveClientVersion(id))
			{
				return;
			}
			else{
				log.Error(kt.dmx(55961)+id+kt.dmx(55569));
				throw new HttpRequestException(kt.dmx(55571));
			}
		}
		
		[Route("api/clientversion/makeItGeneral/{id}")]
		[HttpPut]
		public IActionResult makeItAvailableInAllGroupsAndAllTenant(string id) {
			AvailableUpdate availableUpdate=AvailableUpdatesModel.GetInstance().GetAvailableUpdate(id);
			// Each group gets this update as its AvailableVersion and is saved under its own
			// TenantId; Ok is returned whether or not the id matched an update.
			if(availableUpdate!=null)
			{
				var groups=GroupModel.GetInstance().GetGroups();
				foreach (Group group in groups) {
					group.AvailableVersion=id;
					var result=GroupModel.GetInstance().UpdateGroup(group.Id,group,group.TenantId);
				}
			}
			return Ok();
		}
		#endregion
	}
}
