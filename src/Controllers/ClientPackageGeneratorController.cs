/*
 * Serves a group's client installer as a download. The group named in the route must exist and
 * have an AvailableVersion. If so, the bytes of the package file whose path is in app settings are
 * returned under a file name that ClientPackageGeneratorService builds from the group and a string
 * joining the request's protocol, host name and a fixed suffix. A missing group or version gives
 * 400, and a missing package file gives a null result.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using log4net;
using log4net.Config;
using ValraNix.API.Services;
using ValraNix.API.Services.security;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Reflection;
namespace ValraNix.API.Controllers
{
	public class ClientPackageGeneratorController:BaseController
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		[Route("api/getClientPackage/{groupId}")]
		[HttpGet]
		public IActionResult Get(string groupId)
		{
			log.Debug(kt.dmx(60851));
			Group group=null;
			string protocol=null;
			int count=0;
			byte[] contents=null;
			this.GetTokenFromHeader();
			// Validate if the group id is correct
			group=GroupModel.GetInstance().GetGroup(groupId);
			if(group!=null)
				if(group.AvailableVersion!=null)
				{
					# region Get http, ws or https
					
					HostString host=base.HttpContext.Request.Host;
					// protocol keeps the first piece of the split request protocol, and an HTTPS
					// request replaces it with a fixed value.
					protocol=base.HttpContext.Request.Protocol.Split(kt.dmx(60708))[0];
					if(base.HttpContext.Request.IsHttps)
						protocol=kt.dmx(60571);
					#endregion
					
					#region Configuration Profile
					string configuration=ClientPackageGeneratorService
						.GenerateProfile(group,host.ToString());
					
					#endregion
					
					#region Create package name
					string domainName=host.Host;
					string suffix=kt.dmx(60599);
					
					string packageInfo=kt.dmx(60603)+protocol+kt.dmx(60501)+domainName+
						kt.dmx(60501)+suffix;
					string fileName=ClientPackageGeneratorService
						.GenerateInstallerFileName(group,packageInfo);
					log.Debug(kt.dmx(60577));
					#endregion
					
					#region Retreive corresponding package to answer
					FileStream packageFile=null;
					// Only FileNotFoundException is caught here; other failures opening the file
					// propagate out of the action.
					try
					{
						packageFile=new FileStream(ConfigurationManager.
						                 AppSettings[kt.dmx(60415)],FileMode.Open);
					}catch(FileNotFoundException fe)
					{
						log.Error(kt.dmx(60311)+groupId+kt.dmx(60272)+fe.ToString());
						return null;
					}
					packageFile.Position=0;
					contents=new byte[packageFile.Length];
					// Read may return fewer bytes than asked, so count accumulates until the whole
					// length is in contents; for example, a 10-byte file read as 6 and then 4
					// bytes ends with count 10.
					while(count<packageFile.Length)
					{
						count+=packageFile.Read(contents,count,Convert.ToInt32(packageFile.Length)-count);
					}
					packageFile.Dispose();
					
					var fileResult=new FileContentResult(contents,kt.dmx(60174));
					fileResult.FileDownloadName=fileName;
					
					return fileResult;
					#endregion
				}
			return this.BadRequest();
		}
	}
}
