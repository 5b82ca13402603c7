/*
 * Exposes the api/devices endpoints, which serve two purposes: searching a call manager over AXL
 * for phones that match a query, and creating, reading, updating, deleting and paging stored
 * device records. Both search endpoints follow the same steps: load the configuration by id, check
 * its tenant against the header token, decrypt the AXL password, pick a CUCM address, query
 * MonitoredLineService and map the results into Device objects. Every stored-device endpoint takes
 * the tenant from the header token and passes it to the DeviceModel singleton. Search failures are
 * reported as 404, while failures in the paging, get, search-page and update endpoints are
 * reported as 400.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;
using mirovik.console.services;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace ValraNix.API.Controllers
{
    [Route("api/devices")]
    public class DevicesController : BaseController
    {
        /// <summary>
        /// Logger named after the declaring type, so every message from this controller goes under
        /// DevicesController.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns one Device per non-empty string that GetDevicesForLine returns. Name and
        /// Description both hold that raw string, and Number is the caller's query rather than a
        /// value read from the device.
        /// </summary>
        [HttpPost]
        [Route("search")]
        public IActionResult Post([FromBody]DeviceFilter deviceFilter)
        {
            try
            {
                var config = ConfigurationModel.GetInstance().GetConfiguration(deviceFilter.configurationId);
                // A configuration whose TenantId is null is usable by any tenant. If the tenant
                // differs, the caller gets the same 404 as an empty result.
                if (config.TenantId != null && config.TenantId != GetTokenFromHeader().TenantId) return NotFound(404);

                var serverIp = config.AxlServer1;
                var username = config.AxlServiceUsername;
                // Only the lookup at GetDevicesForLine uses the decrypted value. The validation
                // call below is given the still-encrypted AxlServicePassword.
                string password = valranix.Services.security.EncryptProxy.Decrypt(config.AxlServicePassword);
                string cucmIp;

                // Only the first AXL server is required here; servers 2 and 3 may be null and are
                // passed on as they are.
                if (serverIp == null || username == null || password == null) return BadRequest();

                Log.Debug("Validating Axl/CUCM");


                // A configured IpToUseForAxlCUCM skips validation completely and is used as the
                // CUCM address.
                if (string.IsNullOrWhiteSpace(config.IpToUseForAxlCUCM))
                {
                    CallManagerService callManagerService = new CallManagerService();
                    cucmIp = callManagerService.validateAxlAndCUCMConfig(config.AxlServer1, config.AxlServer2, config.AxlServer3,
                        config.AxlServiceUsername, config.AxlServicePassword, config.CucmNatAddress, config.CucmNatAddress2,
                        config.CucmNatAddress3, config.Id);
                }
                else
                {
                    cucmIp = config.IpToUseForAxlCUCM;
                }
                if (string.IsNullOrWhiteSpace(cucmIp))
                {
                    Log.Error("Error creating MonitoredLine, passed Axl/Username validation, but bad CUCM IP.");
                    // BadRequest(object) sends status 400; the 409 is only the response body.
                    return BadRequest(409);
                }
                Log.Debug("Validated Axl/CUCM ip[" + cucmIp + "]");
                Log.Debug("Username[" + config.AxlServiceUsername + "]");
                var devices = MonitoredLineService.Instance.GetDevicesForLine(cucmIp, username, password, deviceFilter.query);

                // No match, whether the result is null or an empty list, is reported as 404 rather
                // than as an empty list.
                if (devices == null || devices.Count < 1)
                {
                    return NotFound(404);
                }

                Log.Debug("Found devices");
                IList<Device> resultDevices = new List<Device>();
                // Empty or null strings are dropped, so the response can hold fewer items than
                // devices.Count.
                foreach (string deviceNameDescriptionPair in devices)
                {
                    if (!string.IsNullOrEmpty(deviceNameDescriptionPair))
                    {
                        var device = new Device();
                        device.Name = deviceNameDescriptionPair;
                        device.Description = deviceNameDescriptionPair;
                        device.Number = deviceFilter.query;

                        resultDevices.Add(device);
                    }

                }

                return Ok(resultDevices);
            }
            catch (Exception e)
            {
                Log.Error("Error retrieving devices: query[" + deviceFilter.query + "] configurationId[" + deviceFilter.configurationId + "]\r\n" + e);
                // Every exception, including a failed configuration lookup or decryption, ends
                // here and becomes a 404 whose body is the status code.
                return NotFound((HttpStatusCode)404);
            }
        }

        /// <summary>
        /// Follows the same configuration, tenant and address steps as Post, but calls
        /// GetDevicesInfoForLine. Each non-null DeviceInfo is copied field by field, so Number
        /// comes from the device's Dn and Model and Partition are filled in as well.
        /// </summary>
        [HttpPost]
        [Route("emergency/search")]
        public IActionResult retrieveEmergencyDevice([FromBody]DeviceFilter deviceFilter)
        {
            try
            {
                var config = ConfigurationModel.GetInstance().GetConfiguration(deviceFilter.configurationId);
                // A null configuration TenantId counts as shared, just as in Post.
                if (config.TenantId != null && config.TenantId != GetTokenFromHeader().TenantId) return NotFound(404);

                var serverIp = config.AxlServer1;
                var username = config.AxlServiceUsername;
                string password = valranix.Services.security.EncryptProxy.Decrypt(config.AxlServicePassword);
                string cucmIp;

                if (serverIp == null || username == null || password == null) return BadRequest();

                Log.Debug("Validating Axl/CUCM");


                if (string.IsNullOrWhiteSpace(config.IpToUseForAxlCUCM))
                {
                    CallManagerService callManagerService = new CallManagerService();
                    cucmIp = callManagerService.validateAxlAndCUCMConfig(config.AxlServer1, config.AxlServer2, config.AxlServer3,
                        config.AxlServiceUsername, config.AxlServicePassword, config.CucmNatAddress, config.CucmNatAddress2,
                        config.CucmNatAddress3, config.Id);

                }
                else
                {
                    cucmIp = config.IpToUseForAxlCUCM;
                }
                if (string.IsNullOrWhiteSpace(cucmIp))
                {
                    Log.Error("Error creating MonitoredLine, passed Axl/Username validation, but bad CUCM IP.");
                    return BadRequest(409);
                }
                Log.Debug("Validated Axl/CUCM ip[" + cucmIp + "]");
                Log.Debug("Username[" + config.AxlServiceUsername + "]");
                // Receives the decrypted password; cucmIp is either the override or the validated
                // address.
                var devices = MonitoredLineService.Instance.GetDevicesInfoForLine(cucmIp, username, password, deviceFilter.query);

                if (devices == null || devices.Count < 1)
                {
                    return NotFound(404);
                }

                Log.Debug("Found devices");
                IList<Device> resultDevices = new List<Device>();
                foreach (MonitoredLineService.DeviceInfo deviceDesc in devices)
                {
                    if (deviceDesc != null)
                    {
                        var device = new Device();
                        device.Name = deviceDesc.DeviceName;
                        device.Description = deviceDesc.Description;
                        device.Number = deviceDesc.Dn;
                        device.Model = deviceDesc.ModelName;
                        device.Partition = deviceDesc.Partition;
                        resultDevices.Add(device);
                    }

                }

                return Ok(resultDevices);
            }
            catch (Exception e)
            {
                Log.Error("Error retrieving devices: query[" + deviceFilter.query + "] configurationId[" + deviceFilter.configurationId + "]\r\n" + e);
                // Any failure while resolving or querying becomes 404, the same as finding no
                // devices.
                return NotFound((HttpStatusCode)404);
            }
        }

        /// <summary>
        /// Passes offset and max unchanged to GetDevicesByLimit, scoped to the caller's tenant.
        /// Model exceptions become 400.
        /// </summary>
        [HttpGet("{offset}/{max}")]
        public IActionResult GetEmergency(int offset, int max)
        {
            Log.Debug("DevicesController.GetEmergency");
            Token token = GetTokenFromHeader();
            Page<Device> devices = null;
            try { devices = DeviceModel.GetInstance().GetDevicesByLimit(offset, max, token.TenantId); }
            catch (Exception e)
            {
                Log.Error("DevicesController.GetEmergency: " + e.ToString());
                return BadRequest("Bad Request");
            }

            return Ok(devices);
        }

        [HttpGet("{id}")]
        public IActionResult Get(string id)
        {
            Log.Debug("DevicesController.Get: " + id);
            Token token = GetTokenFromHeader();
            Device device = null;
            try
            {
                device = DeviceModel.GetInstance().GetDevice(id);
                // A device owned by another tenant is replaced with null, so the caller gets the
                // same response as for an id that does not exist.
                if (device != null && device.TenantId != token.TenantId) device = null;
            }
            catch (Exception e)
            {
                Log.Error("DevicesController.Get: " + id + "\n\r" + e.ToString());
                return BadRequest("Bad Request");
            }

            return Ok(device);
        }

        [HttpPost]
        public IActionResult Add([FromBody]Device value)
        {
            Log.Debug("DevicesController.Add");
            Token token = GetTokenFromHeader();

            // A true result from ValidateDeviceNameInGroup means the name is already taken in that
            // group for this tenant. There is no try/catch here, so an exception from the model is
            // not turned into a 400.
            if (DeviceModel.GetInstance().ValidateDeviceNameInGroup(value.Name, value.GroupId, token.TenantId)) return BadRequest("Bad Request - Duplicate Device Name");

            Device device = null;
            device = DeviceModel.GetInstance().AddDevice(value, token.TenantId);

            return Ok(device);
        }


        /// <summary>
        /// The body is a single JSON string rather than a DeviceFilter object. Paging works as in
        /// GetEmergency.
        /// </summary>
        [HttpPost]
        [Route("search/{offset}/{max}")]
        public IActionResult SearchPost([FromBody]string query, int offset, int max)
        {
            Token token = GetTokenFromHeader();

            // A missing body becomes an empty query string, which is handed to SearchDevices
            // unchanged.
            string querystr = "";
            if (query != null) querystr = query.ToString();

            Page<Device> devices = null;
            try { devices = DeviceModel.GetInstance().SearchDevices(querystr, offset, max, token.TenantId); }
            catch (Exception e)
            {
                Log.Error("DevicesController.SearchPost: query[" + query + "]\r\n" + e);
                return BadRequest("Bad Request");
            }

            return Ok(devices);
        }

        [HttpPut("{id}")]
        public IActionResult Put(string id, [FromBody]Device value)
        {
            Log.Debug("DevicesController.Put: " + id);
            Token token = GetTokenFromHeader();

            try
            {
                // This lookup has no tenant filter; the tenant is applied only through
                // UpdateDevice. An unknown id makes device null, so device.Name throws and the
                // catch returns 400.
                var device = DeviceModel.GetInstance().GetDevice(id);

                // The duplicate check runs only when the name actually changes, compared without
                // regard to case. For example, renaming "Lobby" to "LOBBY" skips the check, while
                // "Lobby" to "Hall" checks "Hall" in value.GroupId.
                if (!string.Equals(device.Name, value.Name, StringComparison.OrdinalIgnoreCase) && DeviceModel.GetInstance().ValidateDeviceNameInGroup(value.Name, value.GroupId, token.TenantId)) return BadRequest("Bad Request - Duplicate Device Name");
                // A false result from UpdateDevice is reported as 404, which is different from the
                // 400 returned for exceptions.
                if (!DeviceModel.GetInstance().UpdateDevice(id, value, token.TenantId))
                {
                    Log.Debug("DevicesController.Put: " + id);
                    return NotFound((HttpStatusCode)404);
                }

            }
            catch (Exception ex) { Log.Error("DevicesController.Put: " + ex.ToString()); return BadRequest("Bad Request"); }

            return Ok();
        }

        [HttpDelete("{id}")]
        public IActionResult Delete(string id)
        {
            Log.Debug("DevicesController.Delete: " + id);
            Token token = GetTokenFromHeader();
            // RemoveDevice is scoped to the caller's tenant, and a false result gives 404. There
            // is no try/catch, so model exceptions are not caught here.
            if (!DeviceModel.GetInstance().RemoveDevice(id, token.TenantId))
            {
                Log.Error("DevicesController.Delete");
                return NotFound((HttpStatusCode)404);
            }

            return Ok();
        }
    }
}
