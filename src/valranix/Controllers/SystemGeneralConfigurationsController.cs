/*
 * Exposes the general system configuration over HTTP: GET reads the first stored record through
 * the configurations model singleton, and PUT hands the request body to that model and returns its
 * success flag.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using ValraNix.API.Controllers;
using ValraNix.API.Entities;
using log4net;
using System.Reflection;
using ValraNix.API.Models;

namespace valranix.Controllers
{
    public class SystemGeneralConfigurationsController : BaseController
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [Route("api/generalconfigs/")]
        [HttpGet]
        public IActionResult Get()
        {
            Token callerToken = GetTokenFromHeader();
            valranix.Entities.SystemGeneralConfigurations config = null;
            try
            {
                // First throws when no record exists; the catch below logs that and the response
                // is still 200, with a null body.
                config = ValraNix.API.Models.SystemGeneralConfigurationsModel.GetInstance().GetAll().First();
            }
            catch (System.Exception ex)
            {
                log.Error("取系统配置出错" + ex.ToString());
            }
            return Ok(config);
        }

        [Route("api/generalconfigs/")]
        [HttpPut]
        public IActionResult Put(string id, [FromBody] valranix.Entities.SystemGeneralConfigurations value)
        {
            // Which record and tenant are updated comes from the body's Id and TenantId.
            bool result = ValraNix.API.Models.SystemGeneralConfigurationsModel.GetInstance().Update(value.Id, value, value.TenantId);
            return Ok(result);
        }
    }
}
