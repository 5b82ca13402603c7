/*
 * Serves the REST endpoints for a tenant's directory sources. They list and page sources, fetch
 * one, test LDAP and database connections, preview LDAP data, and create, update and delete
 * records. Most actions take the tenant id from the token in the request header and hand storage
 * work to the shared DirectorySourceModel instance, while LDAPService and DBService run the live
 * connection tests. Create and update follow the same order: duplicate checks by type, a name
 * check, a connection test, the UDS field-mapping rewrite, and then the write.
 */
using System;
using System.Collections.Generic;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;
using Http = Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using Renci.SshNet.Messages.Transport;
using valranix.Entities;
using valranix.Services.security;
using System.Linq;
using Quartz;
using System.Threading;
using valranix;
using log4net;

namespace ValraNix.API.Controllers
{
	/// <summary>
	/// Every action logs through the static log field declared at the end of the class.
	/// </summary>
	public class DirectorySourceController : BaseController
	{
		[Route("api/directorySource/{offset}/{max}")]
		[HttpGet]
		public IActionResult Get(int offset, int max)
		{
			// The tenant id from this token limits the page to the caller's own sources.
			Token token = this.GetTokenFromHeader();

			DirectorySourceController.log.Debug("Controllers->>DirectorySourceController->Get");


			Page<DirectorySourceView> result = null;

			// If this call fails, the error is only logged and the response is still 200 with a
			// null body, not an error status.
			try
			{
				result = DirectorySourceModel.GetInstance().GetDirectorySources(offset, max, token.TenantId);
			}
			catch (Exception ex)
			{
				DirectorySourceController.log.Error("Controllers->>DirectorySourceController->Get>>Exception detail: " + ex.ToString());
			}
			return this.Ok(result);
		}

		/// <summary>
		/// Returns every source of the given type for the caller's tenant as a plain list, with no
		/// paging and no catch block, so any exception from the model is not handled here.
		/// </summary>
		[Route("api/directorySource/type/{type}")]
		[HttpGet]
		public IActionResult Get(string type)
		{
			Token token = this.GetTokenFromHeader();

			DirectorySourceController.log.Debug("Controllers->>DirectorySourceController->Get");

			List<DirectorySource> result = DirectorySourceModel.GetInstance().GetDirectorySourceListByTypeAndTenantId(type, token.TenantId);
			return this.Ok(result);
		}

		/// <summary>
		/// Returns the same local page as GetLocal, built from the offset, max and tenant id; the
		/// posted query string is bound but not passed on.
		/// </summary>
		[Route("api/directorySource/local/search/{offset}/{max}")]
		[HttpPost]
		public IActionResult SearchLocal([FromBody] String query, int offset, int max)
		{
			log.Debug("Controllers->DirectorySourceController->Local->Search");
			Token token = this.GetTokenFromHeader();
			
			Page<DirectorySourceView> result = null;

			try
			{
				result = DirectorySourceModel.GetInstance().GetDirectorySourcesLocal(offset, max, token.TenantId);
			}
			catch (Exception ex)
			{
				DirectorySourceController.log.Error("Controllers->>DirectorySourceController->GetLocal>>Exception detail: " + ex.ToString());
			}
			return this.Ok(result);
		}

  		/// <summary>
  		/// Returns the same HL7 page as GetHL7, built from the offset, max and tenant id; the
  		/// posted query string is bound but not passed on.
  		/// </summary>
  		[Route("api/directorySource/hl7/search/{offset}/{max}")]
		[HttpPost]
		public IActionResult SearchHL7([FromBody] String query, int offset, int max)
		{
			log.Debug("Controllers->DirectorySourceController->HL7->Search");
			Token token = this.GetTokenFromHeader();
			
			Page<DirectorySourceView> result = null;

			try
			{
				result = DirectorySourceModel.GetInstance().GetDirectorySourcesHL7(offset, max, token.TenantId);
			}
			catch (Exception ex)
			{
				DirectorySourceController.log.Error("Controllers->>DirectorySourceController->GetHL7>>Exception detail: " + ex.ToString());
			}
			return this.Ok(result);
		}

		

		[Route("api/directorySource/{id}")]
		[HttpGet]
		public IActionResult GetDirectorySource(string id)
		{
			log.Debug("Controllers->>DirectorySourceController->Get "+id);

			Token token = this.GetTokenFromHeader();

			DirectorySource ds = null;
			DirectorySourceView dsView = null;

			try
			{
				// The lookup uses only the id, so the tenant test on the next lines decides
				// whether the record is returned.
				ds = DirectorySourceModel.GetInstance().GetDirectorySource(id);
				// a source of another tenant is answered as a missing one
				if (ds != null && ds.TenantId != token.TenantId) ds = null;
				// A view is built even when ds is null, so a missing source and a source of
				// another tenant take the same path.
				dsView = new DirectorySourceView(ds);
			}
			catch (Exception ex)
			{
				DirectorySourceController.log.Error("Controllers->>DirectorySourceController->Get " + id + ">>Exception detail: " + ex.ToString());
			}

			return this.Ok(dsView);
		}

		[Route("api/directorySource/config/{id}")]
		[HttpGet]
		public IActionResult GetDirectorySourceByConfig(string id)
		{
			log.Debug("Controllers->>DirectorySourceController->GetDirectorySourceByConfig "+ id);

			// This lookup has no tenant filter and no catch block; the list is returned as the
			// model gives it.
			List<DirectorySource> dsView = DirectorySourceModel.GetInstance().GetDirectorySourceByConfig(id);

			return this.Ok(dsView);
		}
		

		/// <summary>
		/// Only LDAP sources are tested; any other type skips the test and gets "success" at once.
		/// </summary>
		[Route("api/directorySource/validate")]
		[HttpPost]
		public IActionResult Validate([FromBody] DirectorySource value)
		{
			if(DirectorySourceType.LDAP.Equals(value.DirectorySourceType)) 
			{
				string currentPwd = null;
				// With an id, the stored password is loaded so that an unchanged, echoed-back
				// value can be recognised.
				if(value.Id != null)
				{
					currentPwd = DirectorySourceModel.GetInstance().GetDirectorySource(value.Id).Password;
				}
				// Equality with the stored value means the client sent back the stored password
				// rather than typing a new one, so it is decrypted before the test; a newly typed
				// password is used as given.
				if(value.Password != null && currentPwd != null && currentPwd.Equals(value.Password))
				{
					string decryptPwd = EncryptProxy.Decrypt(value.Password);
					value.Password = decryptPwd;
				}

				try
				{
					// Any exception from the connection test becomes a 400 response whose body is
					// the exception message.
					LDAPService.IsValidConnection(value);
				}
				catch(Exception e)
				{
					log.Error("Controllers->>DirectorySourceController->Validate>>Exception detail: " + e.ToString());
					return this.BadRequest(e.Message);
				}
			}
				
			return this.Ok("success");
		}

		[Route("api/directorySource/hl7/{offset}/{max}")]
		[HttpGet]
		public IActionResult GetHL7(int offset, int max)
		{
			Token token = this.GetTokenFromHeader();
			
			log.Debug("Controllers->>DirectorySourceController->GetHL7");
			Page<DirectorySourceView> result = null;

			try
			{
				result = DirectorySourceModel.GetInstance().GetDirectorySourcesHL7(offset, max, token.TenantId);
			}
			catch (Exception ex)
			{
				DirectorySourceController.log.Error("Controllers->>DirectorySourceController->GetHL7>>Exception detail: " + ex.ToString());
			}

			return this.Ok(result);
		}

		[Route("api/directorySource/local/{offset}/{max}")]
		[HttpGet]
		public IActionResult GetLocal(int offset, int max)
		{
			Token token = this.GetTokenFromHeader();
			
			log.Debug("Controllers->>DirectorySourceController->GetLocal");
			Page<DirectorySourceView> result = null;

			try
			{
				result = DirectorySourceModel.GetInstance().GetDirectorySourcesLocal(offset, max, token.TenantId);
			}
			catch (Exception ex)
			{
				DirectorySourceController.log.Error("Controllers->>DirectorySourceController->GetLocal>>Exception detail: " + ex.ToString());
			}

			return this.Ok(result);
		}

		[Route("api/directorySource/getsampledata/")]
		[HttpPost]
		public IActionResult GetSampleData([FromQuery] DirectorySource value)
		{
		    // A non-LDAP source returns this empty object with status 200.
		    object result = new ();
			// This action binds the source from the query string, not the body, unlike the other
			// POST actions.
			if(DirectorySourceType.LDAP.Equals(value.DirectorySourceType)) 
			{
				try
				{
					string pwd = value.Password;
					// As in Validate, a password equal to the stored one is decrypted before use,
					// and any other password is sent as given.
					if(value.Id != null)
					{
						DirectorySource item = DirectorySourceModel.GetInstance().GetDirectorySource(value.Id);
						if(value.Password != null && item.Password != null && item.Password.Equals(value.Password))
						{
							pwd = EncryptProxy.Decrypt(pwd);
						}
						value.Password = pwd;
					}
					StringBuilder response = LDAPService.getSampleData(value);
					// The service's text is parsed as JSON into a token tree, so the client
					// receives the structure and not a quoted string.
					result = JsonConvert.DeserializeObject(response.ToString());
				}
				catch (Exception e)
				{
					log.Error("Controllers->>DirectorySourceController->Post>>Exception detail: " + e.ToString());
					return this.BadRequest(e.Message);
				}
			}
			return this.Ok(result);
		}

		[Route("api/directorySource/getsampledatamappedfields/")]
		[HttpPost]
		public IActionResult GetSampleDataMappedFields([FromBody] DirectorySource value)
		{
		    object result = new ();
			long numOfEntries = 0;
			string messagebody = "";
			string attributesMapping = "";

			if(DirectorySourceType.LDAP.Equals(value.DirectorySourceType)) 
			{
				try
				{
					// The return value of this call is kept in attributesMapping and not read
					// afterwards.
					attributesMapping = LDAPService.getFieldMapping(value.FieldMapping, "uid");
					string pwd = value.Password;
					if(value.Id != null)
					{
						DirectorySource item = DirectorySourceModel.GetInstance().GetDirectorySource(value.Id);
						if(value.Password != null && item.Password != null && item.Password.Equals(value.Password))
						{
							pwd = EncryptProxy.Decrypt(pwd);
						}
						value.Password = pwd;
					}
					// Each returned entry becomes one preview row in messagebody, so the count
					// below matches the number of rows.
					List<DirectoryEntryCSV> response = LDAPService.getDataMappedFields(value);
					numOfEntries = response.Count;
					foreach(DirectoryEntryCSV entry in response)
					{
						// Every row joins eight fields with commas and ends with "<br>", because
						// the message is meant to be shown as HTML.
						messagebody = messagebody + "" 
						+ entry.firstname + ",  " 
						+ entry.lastname + ",  " 
						+ entry.title + ",  " 
						+ entry.mailid + ", " 
						+ entry.department + ", " 
						+ entry.homephone + ", " 
						+ entry.mobile + ", "
						+ entry.telephonenumber + "<br>";
					}
				}
				catch (Exception e)
				{
					log.Error("Controllers->>DirectorySourceController->GetSampleDataMappedFields>>Exception detail: " + e.ToString());
					return this.BadRequest(e.Message);
				}
			}
			// For a non-LDAP source, the message is still sent with a count of 0 and no rows. For
			// example, two LDAP entries give "Template Data Count (Only For Preceding LDAP)
			// 2<br>", the reference line, then two rows and a final "<br>".
			string protocol = "LDAP";

			string message = "Template Data Count (Only For Preceding "+ protocol +") ";
			message = message + numOfEntries+ "<br>" ;
			message = message + "Use Following Reference to prepare data as per Mapped Fields<br><br>" ;
			message = message + messagebody + "<br>" ;
			return this.Ok(message);
		}

		[Route("api/directorySource/")]
		[HttpPost]
		public IActionResult Post([FromBody] DirectorySource value)
		{
			log.Debug("Controllers->>DirectorySourceController->Post");

			Token token = this.GetTokenFromHeader();

			// For MSSQL and MYSQL, a source with the same field mapping, search filter, connection
			// string and type in this tenant blocks the create.
			if (DirectorySourceType.MSSQL.Equals(value.DirectorySourceType) || DirectorySourceType.MYSQL.Equals(value.DirectorySourceType))
			{
				bool check = DirectorySourceModel.GetInstance().checkDirectorySourceByFieldMappingSearchFilterConnectionStringAndType(value.FieldMapping, value.SearchFilter, value.ConnectionString, value.DirectorySourceType.ToString(), token.TenantId);
				if (check)
				{
					return this.BadRequest("Data Source type  " + value.DirectorySourceType.ToString() + " is already exist.");
				}
			}
			if (DirectorySourceType.LDAP.Equals(value.DirectorySourceType))
			{
				// For LDAP, the duplicate key is the field mapping, search filter, protocol,
				// server, port, base DN and type within the tenant.
				bool check = DirectorySourceModel.GetInstance().checkDirectorySourceForLdap(value.FieldMapping, value.SearchFilter, value.ldapprotocol, value.ldapserver, value.ldapport, value.ldapbasedn, value.DirectorySourceType.ToString(), token.TenantId);
				if (check)
				{
					return this.BadRequest("Data Source type  " + value.DirectorySourceType.ToString() + " is already exist.");
				}
			}
			if (DirectorySourceType.CUCM.Equals(value.DirectorySourceType))
			{
				// A tenant may hold only one CUCM source; a match with the same id as the request
				// passes.
				DirectorySource check = DirectorySourceModel.GetInstance().GetDirectorySourceByTypeAndTenantId("CUCM", token.TenantId);
				if (check != null)
				{
					if (check.Id != value.Id)
					{
						return this.BadRequest("Data Source of type CUCM already exists.");
					}
				}
			}

			// Any existing source with the same name in the tenant rejects the create, whatever
			// its type.
			DirectorySource checkName = DirectorySourceModel.GetInstance().GetDirectorySourceByNameAndTenantId(value.Name, token.TenantId);
			if (checkName != null)
			{
				return this.BadRequest("A Data Source with the same name already exists");
			}

			if(DirectorySourceType.LDAP.Equals(value.DirectorySourceType)) 
			{
				// For "ldaps", the server's certificate is fetched and uploaded under the source
				// name before the connection test.
				if (value.ldapprotocol == "ldaps")
				{
					log.Debug("Controllers->>DirectorySourceController-> uploading certificate from LDAPs : " + value.ldapserver + " on port " + value.ldapport);
					LDAPService.GetCertificateAndUpload(value.ldapserver, value.ldapport, value.Name);
				}
			    // Blocks the request thread for five seconds between any certificate upload and
			    // the connection test, for every LDAP source, with or without ldaps.
			    Thread.Sleep(5 * 1000);
				try
				{
					LDAPService.IsValidConnection(value);
				}
				catch(Exception e)
				{
					log.Error("Controllers->>DirectorySourceController->Post>>Exception detail: " + e.ToString());
					return this.BadRequest(e.Message);
				}
			}
			if(DirectorySourceType.MYSQL.Equals(value.DirectorySourceType) || DirectorySourceType.MSSQL.Equals(value.DirectorySourceType)) 
			{
				try
				{
					// The password is passed as submitted here; Post has no decryption step for
					// it.
					DBService.IsValidConnection(value.DirectorySourceType.ToString(), value.ConnectionString, value.Username, value.Password);
				}
				catch(Exception e)
				{
					log.Error("Controllers->>DirectorySourceController->Post>>Exception detail: " + e.ToString());
					return this.BadRequest(e.Message);
				}
			}
			if (DirectorySourceType.UDS.Equals(value.DirectorySourceType))
			{
				// UDS field mappings must have at least eight comma-separated entries, or the
				// indexing below throws an IndexOutOfRangeException outside any catch block. Each
				// of the first eight entries is rewritten from its ":d:" form to ":ds:" only when
				// it matches exactly; for example "0:d:display_name" becomes "0:ds:display_name",
				// while "0:x:display_name" is kept.
				string[] dsAttr = value.FieldMapping.Split(',');
				dsAttr[0] = (dsAttr[0] == "0:d:display_name") ? "0:ds:display_name" : dsAttr[0];
				dsAttr[1] = (dsAttr[1] == "1:d:email") ? "1:ds:email" : dsAttr[1];
				dsAttr[2] = (dsAttr[2] == "2:d:id") ? "2:ds:id" : dsAttr[2];
				dsAttr[3] = (dsAttr[3] == "3:d:uid") ? "3:ds:uid" : dsAttr[3];
				dsAttr[4] = (dsAttr[4] == "4:d:uid_attr") ? "4:ds:uid_attr" : dsAttr[4];
				dsAttr[5] = (dsAttr[5] == "5:d:user_dn") ? "5:ds:user_dn" : dsAttr[5];
				dsAttr[6] = (dsAttr[6] == "6:d:member_dn") ? "6:ds:member_dn" : dsAttr[6];
				dsAttr[7] = (dsAttr[7] == "7:d:status") ? "7:ds:status" : dsAttr[7];
				value.FieldMapping = string.Join(',', dsAttr);
			}
			// The record is only written once every check and test has passed, and the response
			// wraps the stored result in a view.
			DirectorySource ds = DirectorySourceModel.GetInstance().AddDirectorySource(value, token.TenantId);

			return this.Ok(new DirectorySourceView(ds));
		}

		[Route("api/directorySource/{id}")]
		[HttpPut]
		public IActionResult Put(string id, [FromBody] DirectorySource value)
		{
			log.Debug("Controllers->>DirectorySourceController->Put "+id);

			Token token = this.GetTokenFromHeader();
			
			// currentDS is read by the route id and used below, so duplicate matches on the record
			// being edited are not counted as conflicts.
			DirectorySource currentDS = DirectorySourceModel.GetInstance().GetDirectorySource(id);
			
			if (DirectorySourceType.MSSQL.Equals(value.DirectorySourceType) || DirectorySourceType.MYSQL.Equals(value.DirectorySourceType))
			{	
			    DirectorySource check = DirectorySourceModel.GetInstance().GetDirectorySourceByFieldMappingSearchFilterConnectionStringAndType(value.FieldMapping, value.SearchFilter, value.ConnectionString, value.DirectorySourceType.ToString(), token.TenantId);
				if (check != null && check.Id != currentDS.Id)
				{
					return this.BadRequest("Data Source type  " + value.DirectorySourceType.ToString() + " is already exist.");
				}
			}
			if (DirectorySourceType.LDAP.Equals(value.DirectorySourceType))
			{
			    DirectorySource check = DirectorySourceModel.GetInstance().getDirectorySourceForLdap(value.FieldMapping, value.SearchFilter, value.ldapprotocol, value.ldapserver, value.ldapport, value.ldapbasedn, value.DirectorySourceType.ToString(), token.TenantId);
				if (check != null && check.Id != currentDS.Id)
				{
					return this.BadRequest("Data Source type  " + value.DirectorySourceType.ToString() + " is already exist.");
				}
			}
			if (DirectorySourceType.CUCM.Equals(value.DirectorySourceType))
			{
				DirectorySource check = DirectorySourceModel.GetInstance().GetDirectorySourceByTypeAndTenantId("CUCM", token.TenantId);
				if (check != null)
				{
					if (check.Id != value.Id)
					{
						return this.BadRequest("Data Source of type CUCM already exists.");
					}
				}
			}

			DirectorySource checkName = DirectorySourceModel.GetInstance().GetDirectorySourceByNameAndTenantId(value.Name, token.TenantId);
			// The name check only applies when the name changes, so saving a source under its own
			// name passes.
			if (currentDS.Name != value.Name && checkName != null)
			{
				log.Error("Controllers->>DirectorySourceController->Post New Name Exists. " + value.Name);
				return this.BadRequest("A Data Source with the same name already exists");
			}

			if(DirectorySourceType.LDAP.Equals(value.DirectorySourceType)) 
			{
				DirectorySource item = DirectorySourceModel.GetInstance().GetDirectorySource(id);
				string pwd = value.Password;
				// decryptPwd holds the password as submitted. After the test it is put back, so
				// the value that gets stored is the submitted one and not the decrypted text.
				string decryptPwd = value.Password;
				if(value.Password != null && item.Password != null && item.Password.Equals(value.Password))
				{
					pwd = EncryptProxy.Decrypt(pwd);
					value.Password = pwd;
				}
				try {
					if (value.ldapprotocol == "ldaps") {
						log.Debug("Controllers->>DirectorySourceController-> uploading certificate from LDAPs : " + value.ldapserver + " on port " + value.ldapport);
						LDAPService.GetCertificateAndUpload(value.ldapserver, value.ldapport, value.Name);
					}
					// The same five-second pause as in Post runs inside the try, so a failed
					// certificate upload also ends in a 400 with its message.
					Thread.Sleep(5 * 1000);
					LDAPService.IsValidConnection(value);
					value.Password = decryptPwd;
				}
				catch(Exception e)
				{
					log.Error("Controllers->>DirectorySourceController->Post>>Exception detail: " + e.ToString());
					return this.BadRequest(e.Message);
				}
			}
			if(DirectorySourceType.MYSQL.Equals(value.DirectorySourceType) || DirectorySourceType.MSSQL.Equals(value.DirectorySourceType)) 
			{
				DirectorySource item = DirectorySourceModel.GetInstance().GetDirectorySource(id);
				string pwd = value.Password;
				// The decrypted password is used only for the test, and value.Password stays as
				// submitted for the update.
				if(value.Password != null && item.Password != null && item.Password.Equals(value.Password))
				{
					pwd = EncryptProxy.Decrypt(pwd);
				}
				try
				{
					DBService.IsValidConnection(value.DirectorySourceType.ToString(), value.ConnectionString, value.Username, pwd);
				}
				catch(Exception e)
				{
					log.Error("Controllers->>DirectorySourceController->Post>>Exception detail: " + e.ToString());
					return this.BadRequest(e.Message);
				}
			}

			// valueChange records whether the UDS rewrite changed any of the first eight mapping
			// entries.
			bool valueChange = false;
			if (DirectorySourceType.UDS.Equals(value.DirectorySourceType))
			{
				string dsString = value.FieldMapping;
				string[] dsAttr = value.FieldMapping.Split(',');
				dsAttr[0] = (dsAttr[0] == "0:d:display_name") ? "0:ds:display_name" : dsAttr[0];
				dsAttr[1] = (dsAttr[1] == "1:d:email") ? "1:ds:email" : dsAttr[1];
				dsAttr[2] = (dsAttr[2] == "2:d:id") ? "2:ds:id" : dsAttr[2];
				dsAttr[3] = (dsAttr[3] == "3:d:uid") ? "3:ds:uid" : dsAttr[3];
				dsAttr[4] = (dsAttr[4] == "4:d:uid_attr") ? "4:ds:uid_attr" : dsAttr[4];
				dsAttr[5] = (dsAttr[5] == "5:d:user_dn") ? "5:ds:user_dn" : dsAttr[5];
				dsAttr[6] = (dsAttr[6] == "6:d:member_dn") ? "6:ds:member_dn" : dsAttr[6];
				dsAttr[7] = (dsAttr[7] == "7:d:status") ? "7:ds:status" : dsAttr[7];
				value.FieldMapping = string.Join(',', dsAttr);
				// For example, a mapping whose entry 1 was "1:d:email" now reads "1:ds:email", so
				// valueChange is true.
				valueChange = (dsString == value.FieldMapping) ? false: true;
			}
			try
			{
				// A false result from the update normally gives 400 "not found". For a UDS source
				// whose mapping was just rewritten, it gives 200 instead.
				if (!DirectorySourceModel.GetInstance().UpdateDirectorySource(id, value, token.TenantId))
				{
					if (DirectorySourceType.UDS.Equals(value.DirectorySourceType))
					{
						if (valueChange)
						{
							return this.Ok();
						}
						else
						{
							return this.BadRequest("Data Source is not found");
						}
					}
					return this.BadRequest("Data Source is not found");
				}
			}
			catch(Exception e)
			{
				log.Error("Controllers->>DirectorySourceController->Put "+id + ">>Exception detail: " + e.ToString());
				return this.BadRequest(e.Message);
			}

          	// Groups are looked up by the id in the request body, not the route id, and each one
          	// is set to "pending" with a fresh LastModified stamp and saved again.
          	IList<Group> groups = GroupModel.GetInstance().GetGroupsFromDSId(value.Id);
			
			foreach (Group group in groups)	
			{
				group.LastModified = DateTime.Now;
				group.SyncStatus = "pending";
				GroupModel.GetInstance().UpdateGroup(group.Id, group, group.TenantId);
			}
			return this.Ok();
		}

		[Route("api/directorySource/{id}")]
		[HttpDelete]
		public IActionResult Delete(string id)
		{
			log.Debug("Controllers->>DirectorySourceController->Delete "+id);

			Token token = this.GetTokenFromHeader();

			DirectorySource ds = DirectorySourceModel.GetInstance().GetDirectorySource(id);
			if (ds != null && ds.TenantId != token.TenantId)
			{
				// a source of another tenant is answered as a missing one
				return this.StatusCode(409);
			}
			
			// A source that any group still references cannot be deleted, and the request gets
			// 409.
			IList<Group> groups = GroupModel.GetInstance().GetGroupsFromDSId(id);
			if ( (groups != null) && groups.Count > 0 ) 
			{
				log.Error("Controllers->>DirectorySourceController->Delete>> Conflict. DirectorySource does not exist. " + id);
				return this.StatusCode(409);
			}

			// A false result from removal is also answered with 409, the same status as the tenant
			// and group checks.
			bool res = DirectorySourceModel.GetInstance().RemoveDirectorySource(id);
			if(!res)
			{
				log.Error("Controllers->>DirectorySourceController->Delete>> Conflict. DirectorySource does not exist. " + id);
				return this.StatusCode(409);
			}
			return this.Ok();
		}

		[Route("api/directorySource/multidir/isenable")]
		[HttpGet]
		public IActionResult isEnable()
		{
			log.Debug("Controllers->>DirectorySourceController->getMultiDirLicense");

			try
			{
				// The license value for "multidir" is expected to be a JSON object text; any parse
				// or conversion error ends in the catch block and returns false.
				string license = LicenseService.Current().GetValueFor("multidir");
				log.Debug("Controllers->>DirectorySourceController->isEnable>> license value: " + license);
				JObject json = JObject.Parse(license);
				// A missing "enabled" key means the feature is off.
				if (json["enabled"] == null)
				{
					return this.Ok(false);
				}
				log.Debug("Controllers->>DirectorySourceController->isEnable>> enabled: " + json["enabled"].Value<bool>().ToString());
				// The JSON token itself is returned, so the body carries whatever value the
				// license stores under "enabled".
				return this.Ok(json["enabled"]);
			}
			catch (Exception e)
			{
				// Failures here are logged at Debug level, not Error, and the client only sees
				// false.
				log.Debug("Controllers->>DirectorySourceController->isEnable>>Exception detail: " + e?.ToString());
				return this.Ok(false);
			}
		} 
          

		/// <summary>
		/// The logger is named after the declaring type, which reflection resolves from the field
		/// initializer's method.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
