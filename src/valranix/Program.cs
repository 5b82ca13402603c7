/*
 * Gates HTTP requests to the web API by token and license state, and starts the Kestrel host that
 * serves them. AuthenticationHandlerMiddleware.Invoke calls IsRequestAllowed, which either sets an
 * error status and returns false to end the pipeline, or sets 200 and lets the request reach the
 * next delegate. For most "/selvedex/" paths it checks the Authorization token first, then the
 * license result, then the customer, tenant and feature limits read from LicenseService. Login
 * requests that carry the core token query value get their own license check. Program.Main sets up
 * log4net and configuration from files before it builds and runs the host.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using log4net.Repository.Hierarchy;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using System.Xml;
using ValraNix.API;
using ValraNix.API.Services.security;
using ValraNix.API.Entities;
using Microsoft.AspNetCore.Http;
using valranix.Utils;
using ValraNix.API.Services;
using mirovik.license.core.data;
using ValraNix.API.Models;

namespace valranix
{
    /// <summary>
    /// Pipeline middleware constructed with the next delegate; each rejection path writes its own
    /// status code and sometimes a body.
    /// </summary>
    public class AuthenticationHandlerMiddleware
    {
        private readonly RequestDelegate _next;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Custom status codes sent to the client; 450 means a missing token or a screening call
        /// made with a token issued before the server started.
        /// </summary>
        private int SESSION_TIMEOUT = 450;
        private int UNLICENSED_REQUEST = 451;
        private int BAD_REQUEST = 403;
        private int UNLICENSED_FEATURE = 452;
        /// <summary>
        /// Holds 452, the same value as UNLICENSED_FEATURE, so license failures and disabled
        /// features reach the client with one status code.
        /// </summary>
        private int STANDARD_400 = 452;

        private string contentTypeHeader = "content-Type";
        /// <summary>
        /// Passed to GenerateStreamFromString on several rejections, so those responses carry this
        /// text as their body.
        /// </summary>
        private string contentType = "application/json";

        public AuthenticationHandlerMiddleware(RequestDelegate next)
        {
            this._next = next;
        }

        /// <summary>
        /// A rejected request never reaches _next; the client gets whatever status and body
        /// IsRequestAllowed left on the response.
        /// </summary>
        public async Task Invoke(HttpContext context)
        {
            if (IsRequestAllowed(context))
            {
                await _next(context);
            }
        }

        private bool IsRequestAllowed(HttpContext c)
        {
            string path = "", qs = "";

            path = c.Request.Path.Value;
            qs = c.Request.QueryString.Value;

            try
            {
                log.Debug($"REQUEST PATH: {path}");
                // Only "/selvedex/" paths need a token, and these substring tests are
                // case-sensitive except for "login". For example, "/selvedex/api/screening/run" is
                // checked, while "/selvedex/sanctions/screening" and "/selvedex/Login" pass
                // through unchecked.
                if (path.Contains("/selvedex/") && !path.ToLower().Contains("login") &&
                    !path.Contains("/screeninglist/prefix/") && !path.Contains("/sanctions/cDate=") &&
                    !path.Contains("/bankfilter/list/ENTITY") && !path.Contains("/sanctions/screening") &&
                    !path.Contains("/peps/list/auto") && !path.Contains("/bankfilter/list/auto") &&
                    !path.Contains("/usernonpep/list/auto") && !path.Contains("/screeninglist/auto") &&
                    !path.Contains("/createmainlist/") && !path.Contains("/logupdate/") &&
                    !path.Contains("/logprogress/") && !path.Contains("/license"))
                {
                    // The raw header value is handed to TokenService as it is, with no scheme
                    // prefix removed here.
                    String tknResult = c.Request.Headers["Authorization"];


                    if (String.IsNullOrEmpty(tknResult))
                    {
                        log.Error("Empty Authorization value!");
                        // The body stream is replaced before the status is set, so the client
                        // receives the contentType text.
                        c.Response.Body = GenerateStreamFromString(contentType);
                        c.Response.StatusCode = SESSION_TIMEOUT;

                        return false;
                    }

                    try
                    {
                        //CHECK IF TOKEN IS VALID

                        Token tkn = TokenService.LoadFromToken(tknResult);

                        // Rejected only when both ids are empty; a token with just one of them
                        // proceeds to the checks below.
                        if (String.IsNullOrEmpty(tkn.LoginId) && String.IsNullOrEmpty(tkn.TenantId))
                        {
                            c.Response.StatusCode = BAD_REQUEST;
                            c.Response.Body = GenerateStreamFromString(contentType);

                            return false;
                        }
                        else
                        {
                            // A non-preauth token stamped before SystemProperties.InitializedTime
                            // is refused only on "api/screening" paths, which forces a new login
                            // after a server restart.
                            if ((!tkn.LoginId.Equals("secure_preauth")) && tkn.TimeStamp < SystemProperties.InitializedTime && (path.Contains("api/screening") ))
                            {
                                log.Debug("Disabling Pending tasks by the restart of the server - Logged in User: " + tkn.LoginId);
                                log.Error("Empty Authorization value!");

                                // Same value as SESSION_TIMEOUT.
                                c.Response.StatusCode = 450;
                                return false;
                            }

                            // Both license results are fetched on every checked request; the limit
                            // checks below run only when both report success.
                            LicenseStatus licenseStatus = LicenseService.Current().LicenseCheck();
                            ValraNix.API.Services.LicenseCheckStates  licenseConfiguration = LicenseService.Current().LicenseCheckCodeRetrieveByServer();

                            //Check for Tenant restrictions
                            if (LicenseStatus.Success.Equals(licenseStatus))
                            {
                                if (ValraNix.API.Services.LicenseCheckStates.SUCCESS.Equals(licenseConfiguration))
                                {
                                    // Both limits are parsed with int.Parse, so a missing or
                                    // non-numeric value throws and the inner catch answers 403.
                                    var maximumTenants = LicenseService.Current().GetValueFor("max-tenants");
                                    var maximumCustomers = int.Parse(LicenseService.Current().GetValueFor("max-total-customers"));

                                    int nMaxTenants = int.Parse(maximumTenants);

                                    var tenants = TenantModel.GetInstance().GetTenants();
                                    // Sums Credits across tenants; credits of 2, 3 and 4 give 9.
                                    var totalcount = tenants.Aggregate(0, (total, t) => total + t.Credits);

                                    // Compares the number of tenants with max-total-customers;
                                    // license endpoints are exempt so the license can still be
                                    // changed.
                                    if (tenants.Count() > maximumCustomers && !path.ToLower().Contains("api/license"))
                                    {
                                        log.Debug(ValraNix.API.Services.LicenseCheckStates.ERR_TOTAL_CUSTOMERS.ToString());
                                        c.Response.StatusCode = UNLICENSED_REQUEST;
                                        return false;
                                    }
                                    else if (nMaxTenants != -1 && totalcount > nMaxTenants && !path.ToLower().Contains("api/license"))
                                    {
                                        // Reached when the customer count is within limits but
                                        // summed credits exceed max-tenants; -1 turns this limit
                                        // off. With max-tenants 8 and credits totalling 9, the
                                        // answer is 451.
                                        log.Debug(ValraNix.API.Services.LicenseCheckStates.ERR_TENANT_REACHED.ToString());
                                        c.Response.StatusCode = UNLICENSED_REQUEST;
                                        return false;
                                    }
                                    else
                                    {
                                        // Only these paths map to licensed features; other paths
                                        // skip the feature check.
                                        if (path.ToLower().Contains("/api/bankfilter/list/entity") || path.ToLower().Contains("/api/progresswatcher") ||
                                           path.ToLower().Contains("/api/download/file/json") || path.ToLower().Contains("/api/screening") ||
                                           path.ToLower().Contains("/api/job"))
                                        {
                                            // Each assignment below fires only while featureName
                                            // is still null, so the first matching rule wins:
                                            // "/api/screening/job" yields the screening feature,
                                            // not the job feature.
                                            string featureName = null;
                                            //Condition Checks if Features are Enabled

                                            featureName = featureName == null && path.ToLower().Contains("/api/bankfilter/list/entity") ? mdlconst.FEATURE_PROCESS_BANKFILTER     : featureName;
                                            featureName = featureName == null && (path.ToLower().Contains("/api/progresswatcher") || path.ToLower().Contains("/api/download/file/json")) ? mdlconst.FEATURE_PROCESS_MONITOR : featureName;
                                            featureName = featureName == null && path.ToLower().Contains("/api/screening") ? mdlconst.FEATURE_PROCESS_SCREENING                                : featureName;
                                            featureName = featureName == null && path.ToLower().Contains("/api/job") ? mdlconst.FEATURE_JOB                                               : featureName;

                                            if (featureName != null && !LicenseService.Current().isFeatureEnabled(featureName))
                                            {

                                                // The feature name is written as plain text to the
                                                // response body.
                                                c.Response.StatusCode = UNLICENSED_FEATURE;
                                                c.Response.WriteAsync(featureName + " has been disabled by admin. Please contact administrator.");
                                                return false;
                                            }

                                        }

                                    }
                                }
                            }

                            // License endpoints stay reachable when unlicensed. When the license
                            // check failed, the limit checks above were skipped and this block
                            // rejects the request.
                            if (!path.ToLower().Contains("api/license"))
                            {
                                //NOT LICENSED
                                if (!(LicenseStatus.Success.Equals(licenseStatus) &&
                                        ValraNix.API.Services.LicenseCheckStates.SUCCESS.Equals(licenseConfiguration)))
                                {
                                    string errLic = "";

                                    // A failing license status is reported ahead of a failing
                                    // server check code.
                                    if (!LicenseStatus.Success.Equals(licenseStatus))
                                    {
                                        errLic = EnumUtils.GetDescription(licenseStatus);
                                    }
                                    else if (!ValraNix.API.Services.LicenseCheckStates.SUCCESS.Equals(licenseConfiguration))
                                    {
                                        errLic = EnumUtils.GetDescription(licenseConfiguration);
                                    }

                                    log.Debug("Not Licensed!");

                                    c.Response.StatusCode = STANDARD_400;

                                    c.Response.WriteAsync(errLic);

                                    return false;
                                }
                                
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while loading the token or checking limits ends in 403 with
                        // the contentType body.
                        log.Error("Error: " + ex.Message);
                        c.Response.Body = GenerateStreamFromString(contentType);
                        c.Response.StatusCode = BAD_REQUEST;

                        return false;
                    }
                }

                // Runs for exempt and non-"/selvedex/" paths as well; a login carrying the core
                // token in its query string is refused unless both license checks succeed.
                if (path.ToLower().Contains("login") && qs.Contains(mdlconst.API_CORE_TOKEN))
                {
                    LicenseStatus licenseStatus = LicenseService.Current().LicenseCheck();
                    ValraNix.API.Services.LicenseCheckStates licenseConfiguration = LicenseService.Current().LicenseCheckCodeRetrieveByServer();

                    if (!LicenseStatus.Success.Equals(licenseStatus) ||
                        !ValraNix.API.Services.LicenseCheckStates.SUCCESS.Equals(licenseConfiguration))
                    {
                        c.Response.StatusCode = STANDARD_400;

                        // The message always describes the server check code, even when it was the
                        // license status that failed.
                        string errLic = EnumUtils.GetDescription(licenseConfiguration);

                        c.Response.WriteAsync(errLic);

                        return false;
                    }
                }

                //End of preconditions
            }
            catch (Exception ex)
            {
                // Outer catch for errors outside the token block, such as a null path reaching the
                // substring tests.
                log.Error("Error: " + ex.Message);
                c.Response.StatusCode = BAD_REQUEST;
                return false;
            }

            // Status is set to 200 before the next delegate runs; later middleware or the endpoint
            // may overwrite it.
            c.Response.StatusCode = 200;
            return true;
        }

        /// <summary>
        /// Writes the text through a StreamWriter into a MemoryStream and returns that stream for
        /// use as a response body.
        /// </summary>
        public Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            // Rewinds after the flush so whoever reads the stream starts at the first byte rather
            // than at the end.
            stream.Position = 0;

            return stream;
        }
    }
    public class Program
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// Static configuration shared by the app; it is null until Main builds it, so readers must
        /// run after that step.
        /// </summary>
        private static IConfiguration _configuration;

        public static IConfiguration ConfigurationApp
        {
            get { return _configuration; }
            set { _configuration = value; }
        }

        public static void Main(string[] args)
        {
            // A repository keyed to the entry assembly holds the logger hierarchy that the XML
            // file configures.
            log4net.Repository.ILoggerRepository logRepository = LogManager.CreateRepository(
                         Assembly.GetEntryAssembly(), typeof(Hierarchy));

            // config.json is read from the current working directory, not from the application
            // data directory.
            IConfigurationBuilder builder = new ConfigurationBuilder()
                   .SetBasePath(Directory.GetCurrentDirectory())
                   .AddJsonFile("config.json");

            // ConfigureAndWatch reloads the logging setup whenever log4net.xml changes while the
            // server runs.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(logRepository, new FileInfo(ValraNix.API.SystemProperties.AppDataDirectory + System.IO.Path.DirectorySeparatorChar + @"log" + System.IO.Path.DirectorySeparatorChar + @"backup" + System.IO.Path.DirectorySeparatorChar +
                @"log4net.xml"));

            ConfigurationApp = builder.Build();

            XmlDocument xmlAppData = new XmlDocument();

            // Load throws if the file is missing or malformed, which stops startup before the host
            // is built.
            xmlAppData.Load(File.OpenRead(ValraNix.API.SystemProperties.AppDataDirectory + System.IO.Path.DirectorySeparatorChar + @"log" + System.IO.Path.DirectorySeparatorChar + @"backup" + System.IO.Path.DirectorySeparatorChar +
                @"log4net.xml"));

            log.Info("SERVER LISTENING FOR CONNECTION...");

            // Run blocks until the host shuts down.
            CreateWebHostBuilder(args).Build().Run();
        }

        public static IWebHostBuilder CreateWebHostBuilder(string[] args) =>
            WebHost.CreateDefaultBuilder(args)
                   .UseKestrel(options =>
                   {
                       //only listen for incoming http connection on port 5005
                       options.Listen(System.Net.IPAddress.Loopback, 5005);
                       // A null limit removes the request body size cap, so uploads of any size
                       // are accepted.
                       options.Limits.MaxRequestBodySize = null;
                   })
                   .UseStartup<Startup>();
    }
}
