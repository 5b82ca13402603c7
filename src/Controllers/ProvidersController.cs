/*
 * Exposes four read-only HTTP endpoints that assemble telephony provider descriptions from stored
 * groups, server configurations and directory sources. Each action first reads a licence JSON to
 * decide whether a group contributes its whole ListDirectorySourceId list or only its single
 * DirectorySourceId. It then picks JTAPI addresses (NAT or plain server) and copies credentials
 * from the matching Configuration. The AXL URL comes from ValidateAxlServerAccess. The "providers"
 * routes return one Provider per group, while the "providersforsync" routes return one
 * ProviderForSync per configuration with its groups nested under it.
 */
using System;
using System.Collections.Generic;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Mvc;
using log4net;
using System.Reflection;

namespace ValraNix.API.Controllers
{
	
	/// <summary>
	/// Stateless apart from the shared logger; every action reloads licence, groups and
	/// configurations through the model singletons on each request, so nothing is cached between
	/// calls.
	/// </summary>
	public class ProvidersController : BaseController
	{
		/// <summary>
		/// One static logger for the class, named after the declaring type obtained by reflection;
		/// all four actions write their failures here.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		

        /// <summary>
        /// Returns one Provider per group that has a resolvable configuration and at least one
        /// resolvable directory source; groups failing either test are silently omitted rather than
        /// reported.
        /// </summary>
        [Route("api/providers")]
        [HttpGet]
        public IActionResult Get()
        {
            string Jtapi1Url = "";
            string Jtapi2Url = "";
            string Jtapi3Url = "";
            List<Provider> providers = new List<Provider>();

            // Stays false unless the licence JSON parses and its "dupla" property converts to
            // true; any licence failure therefore falls back to single-directory-source behaviour
            // instead of failing the request.
            bool licenseDupla = false;
            try
            {
                var licenseString = LicenseService
                    .Current()
                    .GetValueFor("License");
                var licenseJsonBody = JObject.Parse(licenseString);
                if (licenseJsonBody["dupla"] == null || !licenseDupla)
                {
                    licenseDupla = false;
                }
                // A missing "dupla" property yields a null token, which Convert.ToBoolean(object)
                // turns into false, so only an explicit truthy value enables the list mode.
                licenseDupla = Convert.ToBoolean(licenseJsonBody["dupla"]);
            }
            catch (Exception e)
            {
                // Licence problems are only logged; the request continues with licenseDupla still
                // false.
                log.Error("Fail to get License information " + e);
            }

            try
            {


                // Everything from here on sits in one try block, so an exception in any group
                // aborts the whole response with a 400 instead of skipping that group.
                var groups = GroupModel.GetInstance().GetGroups();
                foreach (var group in groups)
                {
                    // Groups with no ConfigurationId cannot produce JTAPI or AXL settings, so they
                    // are skipped before any lookup.
                    if (group.ConfigurationId != null)
                    {
                        var cucmAxl = ConfigurationModel
                        .GetInstance()
                        .GetConfiguration(group.ConfigurationId);
                        // A configuration id that no longer resolves drops the group from the
                        // result.
                        if (cucmAxl != null)
                        {
                            // Collects the id/type pairs sent as DSTypeId; it starts empty, and
                            // its count later decides whether the group is emitted.
                            var dirSourceType = new List<DuplaDirectoryTypeId>();
                            // With the licence flag, every id in ListDirectorySourceId is
                            // resolved; without it, only the single DirectorySourceId is used,
                            // even if the list is populated.
                            if (licenseDupla)
                            {
                                if (group.ListDirectorySourceId != null)
                                {
                                    // Ids that no longer resolve are dropped, so for a list of
                                    // three ids where one is stale, DSTypeId holds two entries.
                                    for (int i = 0; i < group.ListDirectorySourceId.Count; i++)
                                    {
                                        DirectorySource ds = DirectorySourceModel.GetInstance().GetDirectorySource(group.ListDirectorySourceId[i]);
                                        DuplaDirectoryTypeId duplaDS = new DuplaDirectoryTypeId();
                                        // The DuplaDirectoryTypeId is built before the null check
                                        // but is only added when the source exists.
                                        if (ds != null)
                                        {
                                            duplaDS.DirectorySourceId = ds.Id;
                                            duplaDS.DirectorySourceType = ds.DirectorySourceType.ToString();
                                            dirSourceType.Add(duplaDS);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Non-licensed path: at most one entry can end up in
                                // dirSourceType.
                                DirectorySource ds = DirectorySourceModel.GetInstance().GetDirectorySource(group.DirectorySourceId);
                                DuplaDirectoryTypeId duplaDS = new DuplaDirectoryTypeId();
                                if (ds != null)
                                {
                                    duplaDS.DirectorySourceId = ds.Id;
                                    duplaDS.DirectorySourceType = ds.DirectorySourceType.ToString();
                                    dirSourceType.Add(duplaDS);
                                }
                            }
                            // A group whose directory sources all failed to resolve is not turned
                            // into a provider.
                            if(dirSourceType != null && dirSourceType.Count > 0)
                            {
                                Jtapi1Url = "";
                                if (cucmAxl.JtapiNatAddress1 == null)
                                {
                                    Jtapi2Url = "";
                                }
                                if (cucmAxl.JtapiNatAddress2 == null)
                                {
                                    Jtapi3Url = "";
                                }


                                // NAT addresses are used only when NAT address 1 is set and at
                                // least one of NAT 2 or NAT 3 is set. For example, NAT1 set with
                                // NAT2 and NAT3 empty falls back to all three CUCM server
                                // addresses, while NAT1 and NAT2 set with NAT3 empty uses the NAT
                                // trio, passing NAT3's empty value through.
                                if (String.IsNullOrEmpty(cucmAxl.JtapiNatAddress1) || (String.IsNullOrEmpty(cucmAxl.JtapiNatAddress2) && String.IsNullOrEmpty(cucmAxl.JtapiNatAddress3)))
                                {
                                    // The three slots are copied together from one source, never
                                    // mixed between NAT and server addresses.
                                    Jtapi1Url = cucmAxl.CucmServer1;
                                    Jtapi2Url = cucmAxl.CucmServer2;
                                    Jtapi3Url = cucmAxl.CucmServer3;
                                }
                                else
                                {
                                    Jtapi1Url = cucmAxl.JtapiNatAddress1;
                                    Jtapi2Url = cucmAxl.JtapiNatAddress2;
                                    Jtapi3Url = cucmAxl.JtapiNatAddress3;
                                }

                                // Credentials are copied verbatim from the configuration. AxlUrl
                                // is not stored but is computed per provider by
                                // ValidateAxlServerAccess, so building N providers makes N such
                                // calls.
                                Provider providerToAdd = new Provider
                                {
                                    JtapiUrl1 = Jtapi1Url,
                                    JtapiUrl2 = Jtapi2Url,
                                    JtapiUrl3 = Jtapi3Url,
                                    JtapiUserName = cucmAxl.CucmApplicationUsername,
                                    JtapiPassword = cucmAxl.CucmApplicationPassword,
                                    AxlUrl = this.ValidateAxlServerAccess(cucmAxl),
                                    AxlUserName = cucmAxl.AxlServiceUsername,
                                    AxlPassword = cucmAxl.AxlServicePassword,
                                    Name = group.Name,
                                    GroupId = group.Id,
                                    Rules = group.DirRules,
                                    DSTypeId = dirSourceType,
                                    AxlVersion = cucmAxl.AxlVersion
                                };

                                providers.Add(providerToAdd);
                            }


                        }
                    }
                }



            }
            catch (Exception ex)
            {
                // The full exception text goes to the log, while the client only sees the fixed
                // body "Error".
                log.Error("Called ProvidersController /api/providers Exception: " + ex.ToString());
                return BadRequest("Error");
            }

            // An empty list is returned with 200 when no group qualifies.
            return Ok(providers);
        }




        /// <summary>
        /// Contains Authorization credentials.
        /// An HTTP 200 response only indicates that the API call was successful.
        /// </summary>
        [Route("api/providersforsync")]
        [HttpGet]
        public IActionResult GetForSync()
        {
            // These three variables are reassigned by the if/else inside the loop for every
            // configuration, so no value carries over from the previous one.
            string Jtapi1Url = "";
            string Jtapi2Url = "";
            string Jtapi3Url = "";

            List<ProviderForSync> providers = new List<ProviderForSync>();

            // Same licence handling as Get: failures are logged and the flag stays false.
            bool licenseDupla = false;
            try
            {
                var licenseString = LicenseService
                    .Current()
                    .GetValueFor("License");
                var licenseJsonBody = JObject.Parse(licenseString);
                if (licenseJsonBody["dupla"] == null || !licenseDupla)
                {
                    licenseDupla = false;
                }
                licenseDupla = Convert.ToBoolean(licenseJsonBody["dupla"]);
            }
            catch (Exception e)
            {
                log.Error("Fail to get License information " + e);
            }

            try
            {


                // Sync output is organised by configuration rather than by group; each
                // configuration becomes at most one ProviderForSync.
                var cucms = ConfigurationModel.GetInstance().GetConfigurations();

                // If GetConfigurations returns null, the loop is skipped and an empty list is
                // returned with 200.
                if (cucms != null)
                {
                    foreach (Configuration c in cucms)
                    {
                        Jtapi1Url = "";
                        if (c.JtapiNatAddress1 == null)
                        {
                            Jtapi2Url = "";
                        }
                        if (c.JtapiNatAddress2 == null)
                        {
                            Jtapi3Url = "";
                        }


                        // Same NAT-versus-server rule as in Get: NAT1 must be non-empty and NAT2
                        // or NAT3 must be non-empty, otherwise CucmServer1-3 are used.
                        if (String.IsNullOrEmpty(c.JtapiNatAddress1) || (String.IsNullOrEmpty(c.JtapiNatAddress2) && String.IsNullOrEmpty(c.JtapiNatAddress3)))
                        {
                            Jtapi1Url = c.CucmServer1;
                            Jtapi2Url = c.CucmServer2;
                            Jtapi3Url = c.CucmServer3;
                        }
                        else
                        {
                            Jtapi1Url = c.JtapiNatAddress1;
                            Jtapi2Url = c.JtapiNatAddress2;
                            Jtapi3Url = c.JtapiNatAddress3;
                        }
                        // Built before its groups are known; it is only added to the result once
                        // at least one group has been attached.
                        var providerToAdd = new ProviderForSync
                        {
                            Id = c.Id,
                            JtapiUrl1 = Jtapi1Url,
                            JtapiUrl2 = Jtapi2Url,
                            JtapiUrl3 = Jtapi3Url,
                            JtapiUserName = c.CucmApplicationUsername,
                            JtapiPassword = c.CucmApplicationPassword,
                            AxlUrl = this.ValidateAxlServerAccess(c),
                            AxlUserName = c.AxlServiceUsername,
                            AxlPassword = c.AxlServicePassword,
                            AxlVersion = c.AxlVersion
                        };
                        // Any exception here or in the group loop aborts the whole sync response
                        // with "SyncingError".
                        var groupsByConfig = GroupModel.GetInstance().GetGroupsFromConfigId(c.Id);
                        List<GroupForSync> groupsForSync = new List<GroupForSync>();
                        // Unlike Get, a group is kept even when none of its directory sources
                        // resolve; it is then sent with an empty DSTypeId list.
                        foreach (Group g in groupsByConfig)
                        {
                            // Uses the same licence-dependent choice between ListDirectorySourceId
                            // and the single DirectorySourceId as Get.
                            var dirSourceType = new List<DuplaDirectoryTypeId>();
                            if (licenseDupla)
                            {
                                if (g.ListDirectorySourceId != null)
                                {
                                    for (int i = 0; i < g.ListDirectorySourceId.Count; i++)
                                    {
                                        DirectorySource ds = DirectorySourceModel.GetInstance().GetDirectorySource(g.ListDirectorySourceId[i]);
                                        DuplaDirectoryTypeId duplaDS = new DuplaDirectoryTypeId();
                                        if (ds != null)
                                        {
                                            duplaDS.DirectorySourceId = ds.Id;
                                            duplaDS.DirectorySourceType = ds.DirectorySourceType.ToString();
                                            dirSourceType.Add(duplaDS);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                DirectorySource ds = DirectorySourceModel.GetInstance().GetDirectorySource(g.DirectorySourceId);
                                DuplaDirectoryTypeId duplaDS = new DuplaDirectoryTypeId();
                                if (ds != null)
                                {
                                    duplaDS.DirectorySourceId = ds.Id;
                                    duplaDS.DirectorySourceType = ds.DirectorySourceType.ToString();
                                    dirSourceType.Add(duplaDS);
                                }
                            }

                            // Group-level data only; the JTAPI and AXL settings live once on the
                            // parent provider instead of being repeated per group.
                            var groupForSync = new GroupForSync
                            {
                                Name = g.Name,
                                Id = g.Id,
                                Rules = g.DirRules,
                                DSTypeId = dirSourceType
                            };
                            groupsForSync.Add(groupForSync);
                        }
                        // Configurations with no groups are left out, so the result lists only
                        // configurations that some group uses.
                        if (groupsForSync.Count > 0)
                        {
                            providerToAdd.Groups = groupsForSync;
                            providers.Add(providerToAdd);
                        }

                    }
                }


            }
            catch (Exception ex)
            {
                log.Error("Called ProvidersController /api/providersforsync Exception: " + ex.ToString());
                // The client sees "SyncingError" rather than "Error", which distinguishes the sync
                // routes from the plain provider routes.
                return BadRequest("SyncingError");
            }


            // Returns 200 with an empty list when no configuration has groups.
            return Ok(providers);
        }



        /// <summary>
        /// Contains Authorization credentials.
        /// An HTTP 200 response only indicates that the API call was successful.
        /// </summary>

        [Route("api/provider/{groupId}")]
        [HttpGet]
        public IActionResult GetByGroupId(string groupId)
        {
            // Single-group variant of Get, but it lacks Get's filters: a group without resolvable
            // directory sources is still returned.
            string Jtapi1Url = "";
            string Jtapi2Url = "";
            string Jtapi3Url = "";
            // Stays null, and 200 is sent with a null body, when the group has no ConfigurationId.
            Provider provider = null;


            // Licence errors in this action are swallowed without logging, unlike the two list
            // actions.
            bool licenseDupla = false;
            try
            {
                var licenseString = LicenseService
                    .Current()
                    .GetValueFor("License");
                var licenseJsonBody = JObject.Parse(licenseString);
                if (licenseJsonBody["dupla"] == null || !licenseDupla)
                {
                    licenseDupla = false;
                }
                licenseDupla = Convert.ToBoolean(licenseJsonBody["dupla"]);
            }
            catch (Exception) { }
            try
            {

                // If GetGroup returns null, reading ConfigurationId below throws, and the catch
                // turns that into a 400 "Error".
                var group = GroupModel
                .GetInstance()
                .GetGroup(groupId);
                if (group.ConfigurationId != null)
                {
                    // Not null-checked: a configuration id that no longer resolves makes the later
                    // JTAPI lookups throw, which also ends in 400.
                    var cucm = ConfigurationModel
                    .GetInstance()
                    .GetConfiguration(group.ConfigurationId);
                    var dirSourceType = new List<DuplaDirectoryTypeId>();
                    if (licenseDupla)
                    {
                        if (group.ListDirectorySourceId != null)
                        {
                            for (int i = 0; i < group.ListDirectorySourceId.Count; i++)
                            {
                                DirectorySource ds = DirectorySourceModel.GetInstance().GetDirectorySource(group.ListDirectorySourceId[i]);
                                DuplaDirectoryTypeId duplaDS = new DuplaDirectoryTypeId();
                                if (ds != null)
                                {
                                    duplaDS.DirectorySourceId = ds.Id;
                                    duplaDS.DirectorySourceType = ds.DirectorySourceType.ToString();
                                    dirSourceType.Add(duplaDS);
                                }
                            }
                        }
                    }
                    else
                    {
                        DirectorySource ds = DirectorySourceModel.GetInstance().GetDirectorySource(group.DirectorySourceId);
                        DuplaDirectoryTypeId duplaDS = new DuplaDirectoryTypeId();
                        if (ds != null)
                        {
                            duplaDS.DirectorySourceId = ds.Id;
                            duplaDS.DirectorySourceType = ds.DirectorySourceType.ToString();
                            dirSourceType.Add(duplaDS);
                        }
                    }
                    Jtapi1Url = "";
                    if (cucm.JtapiNatAddress1 == null)
                    {
                        Jtapi2Url = "";
                    }
                    if (cucm.JtapiNatAddress2 == null)
                    {
                        Jtapi3Url = "";
                    }


                    // Same rule as the other actions: NAT1 empty, or both NAT2 and NAT3 empty,
                    // selects the plain CUCM servers.
                    if (String.IsNullOrEmpty(cucm.JtapiNatAddress1) || (String.IsNullOrEmpty(cucm.JtapiNatAddress2) && String.IsNullOrEmpty(cucm.JtapiNatAddress3)))
                    {
                        Jtapi1Url = cucm.CucmServer1;
                        Jtapi2Url = cucm.CucmServer2;
                        Jtapi3Url = cucm.CucmServer3;
                    }
                    else
                    {
                        Jtapi1Url = cucm.JtapiNatAddress1;
                        Jtapi2Url = cucm.JtapiNatAddress2;
                        Jtapi3Url = cucm.JtapiNatAddress3;
                    }

                    // Built even when dirSourceType is empty, unlike Get, which drops such groups.
                    provider = new Provider
                    {
                        JtapiUrl1 = Jtapi1Url,
                        JtapiUrl2 = Jtapi2Url,
                        JtapiUrl3 = Jtapi3Url,
                        JtapiUserName = cucm.CucmApplicationUsername,
                        JtapiPassword = cucm.CucmApplicationPassword,
                        AxlUrl = this.ValidateAxlServerAccess(cucm),
                        AxlUserName = cucm.AxlServiceUsername,
                        AxlPassword = cucm.AxlServicePassword,
                        Name = group.Name,
                        GroupId = group.Id,
                        Rules = group.DirRules,
                        DSTypeId = dirSourceType,
                        AxlVersion = cucm.AxlVersion
                    };
                }

            }
            catch (Exception ex)
            {
                // The requested groupId is included in the log line so a failing lookup can be
                // traced to its input.
                log.Error("Called ProvidersController /api/provider/{groupId} groupId: " + groupId + " Exception: " + ex.ToString());
                return BadRequest("Error");
            }

            // The body may be null here (see above), so callers must handle a 200 without a
            // provider.
            return Ok(provider);
        }


        /// <summary>
        /// Contains Authorization credentials.
        /// An HTTP 200 response only indicates that the API call was successful.
        /// </summary>

        [Route("api/providersforsync/{groupId}")]
        [HttpGet]
        public IActionResult GetForSyncByGroupId(string groupId)
        {
            // Single-group variant of GetForSync: the result is that group's configuration as a
            // ProviderForSync holding exactly one nested group.
            string Jtapi1Url = "";
            string Jtapi2Url = "";
            string Jtapi3Url = "";
            // Stays empty when the group is not found; the configuration lookup below then runs
            // with an empty id.
            string configId = "";
            // Pre-created so that a missing configuration still yields an empty ProviderForSync
            // object, rather than null, in the 200 response.
            var provider = new ProviderForSync();
            var groups = new List<GroupForSync>();

            // As in GetByGroupId, licence failures are ignored silently and the flag stays false.
            bool licenseDupla = false;
            try
            {
                var licenseString = LicenseService
                    .Current()
                    .GetValueFor("License");
                var licenseJsonBody = JObject.Parse(licenseString);
                if (licenseJsonBody["dupla"] == null || !licenseDupla)
                {
                    licenseDupla = false;
                }
                licenseDupla = Convert.ToBoolean(licenseJsonBody["dupla"]);
            }
            catch (Exception) { }
            try
            {

                var group = GroupModel
                    .GetInstance()
                    .GetGroup(groupId);

                // A null group is tolerated here, unlike GetByGroupId; groups stays empty and the
                // configuration is then looked up with configId still empty.
                if (group != null)
                {
                    // Captured for the configuration lookup below, which runs after and outside
                    // this block.
                    configId = group.ConfigurationId;
                    var dirSourceType = new List<DuplaDirectoryTypeId>();
                    if (licenseDupla)
                    {
                        if (group.ListDirectorySourceId != null)
                        {
                            for (int i = 0; i < group.ListDirectorySourceId.Count; i++)
                            {
                                DirectorySource ds = DirectorySourceModel.GetInstance().GetDirectorySource(group.ListDirectorySourceId[i]);
                                DuplaDirectoryTypeId duplaDS = new DuplaDirectoryTypeId();
                                if (ds != null)
                                {
                                    duplaDS.DirectorySourceId = ds.Id;
                                    duplaDS.DirectorySourceType = ds.DirectorySourceType.ToString();
                                    dirSourceType.Add(duplaDS);
                                }
                            }
                        }
                    }
                    else
                    {
                        DirectorySource ds = DirectorySourceModel.GetInstance().GetDirectorySource(group.DirectorySourceId);
                        DuplaDirectoryTypeId duplaDS = new DuplaDirectoryTypeId();
                        if (ds != null)
                        {
                            duplaDS.DirectorySourceId = ds.Id;
                            duplaDS.DirectorySourceType = ds.DirectorySourceType.ToString();
                            dirSourceType.Add(duplaDS);
                        }
                    }
                    // The group is added even with an empty DSTypeId list.
                    var groupForSync = new GroupForSync
                    {
                        Name = group.Name,
                        Id = group.Id,
                        Rules = group.DirRules,
                        DSTypeId = dirSourceType
                    };
                    groups.Add(groupForSync);

                }

                // Uses the configId captured above; a group with no ConfigurationId passes null
                // here.
                var cucm = ConfigurationModel
                    .GetInstance()
                    .GetConfiguration(configId);

                // When no configuration resolves, the empty ProviderForSync created at the start
                // is returned, and the group built above is not attached to it.
                if (cucm != null)
                {
                    Jtapi1Url = "";
                    if (cucm.JtapiNatAddress1 == null)
                    {
                        Jtapi2Url = "";
                    }
                    if (cucm.JtapiNatAddress2 == null)
                    {
                        Jtapi3Url = "";
                    }


                    if (String.IsNullOrEmpty(cucm.JtapiNatAddress1) || (String.IsNullOrEmpty(cucm.JtapiNatAddress2) && String.IsNullOrEmpty(cucm.JtapiNatAddress3)))
                    {
                        Jtapi1Url = cucm.CucmServer1;
                        Jtapi2Url = cucm.CucmServer2;
                        Jtapi3Url = cucm.CucmServer3;
                    }
                    else
                    {
                        Jtapi1Url = cucm.JtapiNatAddress1;
                        Jtapi2Url = cucm.JtapiNatAddress2;
                        Jtapi3Url = cucm.JtapiNatAddress3;
                    }

                    provider = new ProviderForSync
                    {
                        Id = cucm.Id,
                        JtapiUrl1 = Jtapi1Url,
                        JtapiUrl2 = Jtapi2Url,
                        JtapiUrl3 = Jtapi3Url,
                        JtapiUserName = cucm.CucmApplicationUsername,
                        JtapiPassword = cucm.CucmApplicationPassword,
                        AxlUrl = this.ValidateAxlServerAccess(cucm),
                        AxlUserName = cucm.AxlServiceUsername,
                        AxlPassword = cucm.AxlServicePassword,
                        AxlVersion = cucm.AxlVersion
                    };
                    // Groups is only set on this path, so the fallback object has no groups.
                    provider.Groups = groups;

                }

            }
            catch (Exception ex)
            {
                log.Error("Called ProvidersController /api/Providersforsync/{groupId} groupId: " + groupId + " Exception: " + ex.ToString());
                // Same "SyncingError" body as the list sync route.
                return BadRequest("SyncingError");
            }
            // Always 200 unless an exception occurred; check the returned object's fields to tell
            // a found provider from an empty one.
            return Ok(provider);
        }



        /// <summary>
        /// Computes the AXL URL placed in every provider by passing a configuration's three AXL
        /// servers, AXL credentials, three CUCM NAT addresses and its id to CallManagerService, and
        /// returning whatever string that produces.
        /// </summary>
        private string ValidateAxlServerAccess(Configuration c)
        {
            // A fresh service instance is created on each call; nothing is shared or reused
            // between providers or requests.
            CallManagerService validation = new CallManagerService();
            return validation.validateAxlAndCUCMConfig(c.AxlServer1, c.AxlServer2, c.AxlServer3,
                                                                    c.AxlServiceUsername, c.AxlServicePassword,
                                                                    c.CucmNatAddress,c.CucmNatAddress2,c.CucmNatAddress3,c.Id);
        }
    }
}
