/*
 * Exposes HTTP endpoints to generate, view, download and upload certificate material. The generate
 * endpoint validates the posted fields and asks CertificateGeneratorService to write a certificate
 * and key. It then reads certificate.pfx from the folder configured as CertSource and returns its
 * bytes as a download. The three upload endpoints take multipart form files, filter them by
 * extension and hand each one to the service. They then check the service's MessageAfterRunCommand
 * text to decide whether the step failed.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ValraNix.API.Entities;
using ValraNix.API.Services;
using ValraNix.API.Services.security;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
// ReSharper disable PossibleMultipleEnumeration

namespace ValraNix.API.Controllers
{
    public class CertificateGeneratorController : BaseController
    {
        /// <summary>
        /// Logger named after this controller type and shared by all requests.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Generate certificate, return the certificate file
        /// </summary>
        /// <param name="crt"></param>
        /// <returns>Bad request if the fields are not valid, else the certificate file</returns>
        [Route("api/acoweb/generateCertificate")]
        [HttpPost]
        public IActionResult Post([FromBody] Certificate crt)
        {
            // Nothing is generated unless the validator accepts all eight fields; otherwise the
            // request falls through to a 400 response.
            if(CertificateFieldValidator.Validate(
                crt.CommonName,
                crt.Country,
                crt.State,
                crt.City,
                crt.Organization,
                crt.OrganizationUnit,
                crt.Email,
                crt.AlternativeNames
            ))
            {
                // This must run before the file read below, because the file read there is
                // expected at the configured location after this call.
                CertificateGeneratorService.GenerateCertificateAndKey(
                    crt.CommonName,
                    crt.Country,
                    crt.State,
                    crt.City,
                    crt.Organization,
                    crt.OrganizationUnit,
                    crt.Email,
                    crt.AlternativeNames);
                FileStream fsSource = null;
                try
                {
                    // The path is built by plain concatenation, so a CertSource of "/data/certs"
                    // gives "/data/certs/certificate.pfx".
                    var path = ConfigurationManager.AppSettings["CertSource"] + "/certificate.pfx";
                    fsSource = new FileStream(path, FileMode.Open);
                }
                catch (FileNotFoundException e)
                {
                    log.Error("Can't get file in path for common name " + crt.CommonName + ". Exception has: " + e.ToString());
                    // When the file is missing, the error is logged with the common name and the
                    // action returns null instead of a file result.
                    return null;
                }
                fsSource.Position = 0;
                // The buffer is sized to the whole file, so the certificate is held fully in
                // memory before the response is built.
                var pfxBytes = new byte[fsSource.Length];
                var i = 0;
                // Read may return fewer bytes than asked for, so the offset i advances by each
                // count until the buffer is full. For example, a 3000-byte file read as 2048 and
                // then 952 bytes ends with i at 3000.
                do
                {
                    if (i >= fsSource.Length) break;
                    i += fsSource.Read(pfxBytes, i, Convert.ToInt32(fsSource.Length - i));
                } while (i < fsSource.Length);
                fsSource.Dispose();

                // The download is always named myCertificate.pfx, whatever common name was
                // requested.
                var result = new FileContentResult(pfxBytes, "application/octet-stream")
                {
                    FileDownloadName = "myCertificate.pfx"
                };
                return result;
            }
            return BadRequest();
        }

        [Route("api/acoweb/viewCertificate")]
        [HttpGet]
        public IActionResult ViewCertificate()
        {
            var result = CertificateGeneratorService.ViewCurrentCert();
            return Ok(result);
        }

        [Route("api/acoweb/getCertificate")]
        [HttpGet]
        public IActionResult Get()
        {
            FileStream fsSource;
            var path = "";
            // Because path is an empty string just above, this condition is false and the endpoint
            // answers 503.
            if (!(path.Equals("")))
            {
                log.Debug("Certificate hasn't exit yet, let choose another method to generate certificate");
                fsSource = new FileStream(path, FileMode.Open);
            } else
            {
                return StatusCode(503);
            }
            // File hands the open stream to the result, which streams it to the client.
            return File(fsSource, "application/octet-stream", "myCertificate.pfx");
        }

        /// <summary>
        /// Upload Certificate as a form.
        /// </summary>
        [Route("api/acoweb/uploadCertificate")]
        [HttpPost]
        public async Task<IActionResult> UploadCertificate()
        {
            var user = GetTokenFromHeader();
            var result = false;
            log.Debug("uploadCertificate");
            log.Debug("Upload certificate request");
            var httpRequest = HttpContext.Request;
            // With no files, result is still false, so the reply is 200 carrying the failure
            // message.
            if (httpRequest.Form.Files.Count <= 0) return Ok(result ? "Upload Certificate success" : "Can't upload certificate!");

            // Files are handled in order. The first file with a wrong extension ends the loop with
            // 400, and files before it have already been uploaded. The final message reflects only
            // the last file's result.
            foreach (var file in httpRequest.Form.Files)
            {
                // EndsWith(string) is case-sensitive, so a file named "cert.PFX" is rejected.
                if (!file.FileName.EndsWith(".pfx")) return BadRequest("Bad file extension");
                result = CertificateGeneratorService.UploadCertificateFile(file);
                // MessageAfterRunCommand is service state left by the upload call; any lowercase
                // "error" in it turns the reply into 400.
                if (CertificateGeneratorService.MessageAfterRunCommand.Contains("error")) return BadRequest("Cannot upload certificate");
            }
            return Ok(result ? "Upload Certificate success" : "Can't upload certificate!");
        }

        [Route("api/acoweb/uploadPrivateKey")]
        [HttpPost]
        public async Task<IActionResult> UploadPrivateKey()
        {
            var user = GetTokenFromHeader();
            var result = false;
            log.Debug("uploadPrivateKey");
            log.Debug("Upload private key request");
            var httpRequest = HttpContext.Request;
            if (httpRequest.Form.Files.Count <= 0) return Ok(result ? "Upload Private Key success" : "Can't upload private key!");

            foreach (var file in httpRequest.Form.Files)
            {
                // Same flow as the certificate upload, but only names ending in .key are accepted.
                if (!file.FileName.EndsWith(".key")) return BadRequest("Bad file extension");
                result = CertificateGeneratorService.UploadKeyFile(file);
                if (CertificateGeneratorService.MessageAfterRunCommand.Contains("error")) return BadRequest("Cannot upload private key");
            }
            return Ok(result ? "Upload Private Key success" : "Can't upload private key!");
        }

        [Route("api/acoweb/uploadCARoot")]
        [HttpPost]
        public async Task<IActionResult> UploadCARoot()
        {
            var user = GetTokenFromHeader();
            var result = false;
            log.Debug("uploadCARoot");
            log.Debug("Upload CA Root request");
            var httpRequest = HttpContext.Request;
            if (httpRequest.Form.Files.Count <= 0) return Ok(result ? "Upload CA Root success" : "Can't upload CA Root!");

            foreach (var file in httpRequest.Form.Files)
            {
                // CA root material is accepted only as a .zip archive, then checked through the
                // same shared service message.
                if (!file.FileName.EndsWith(".zip")) return BadRequest("Bad file extension");
                result = CertificateGeneratorService.UploadCARoot(file);
                if (CertificateGeneratorService.MessageAfterRunCommand.Contains("error")) return BadRequest("Cannot upload CA Root");
            }

            return Ok(result ? "Upload CA Root success" : "Can't upload CA Root!");
        }
    }
}
