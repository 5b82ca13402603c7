/*
 * Serves HTTP endpoints that read, create, update, delete, import and export a tenant's SAML
 * single sign-on configuration. Every action reads the caller's token through GetTokenFromHeader
 * and uses its TenantId to scope lookups and writes, while storage goes through the SSOModel
 * singleton. Create, update and import check the required fields and that the certificate parses
 * through ValidateCertificate. They fill the signing and encryption certificate slots, persist the
 * record, then call ShellServices.RestartTomcat and report success only if that returns true.
 * Import reads uploaded IdP metadata XML through IdPMetadataParser, and export turns the stored
 * record back into SP metadata XML.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;
using ValraNix.API.Services.security;
using valranix.Entities;
using valranix.Services;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

namespace ValraNix.API.Controllers
{
    public class SSOController : BaseController
    {
        /// <summary>
        /// One logger per declaring type, shared by every request handled by this controller.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        [Route("api/sso")]
        [HttpGet]
        public IActionResult GetByTennant()
        {
           
            // The tenant comes only from the token, never from the route or query.
            Token token = GetTokenFromHeader();
            string tenantId = token.TenantId;
            log.Debug("SSOController: GetByTennant " + tenantId);
            SSO res = null;
            try {
                // Any exception is logged and swallowed, so a failure and a missing record both
                // answer 200 with a null body.
                res = SSOModel.GetInstance().GetSSOByTenant(tenantId);
            }catch(Exception ex)
            {
                log.Error("ERROR on get sso  tenant "+ tenantId + "," + ex.ToString());
            }
            return Ok(res);
           
        }


        [Route("api/sso/{id}")]
        [HttpGet]
        public IActionResult Get(string id)
        {
            log.Debug("SSOController: Get " + id);
            string tenantId = GetTokenFromHeader().TenantId;
            SSO res = null;
            try
            {
                res = SSOModel.GetInstance().GetSSO(id);
                // A record whose TenantId differs from the caller's is hidden by nulling it. A
                // record with a null TenantId is returned to any tenant.
                if (res != null && res.TenantId != null && res.TenantId != tenantId)
                {
                    res = null;
                }
            }
            catch (Exception ex)
            {
                log.Error("ERROR on get sso "+id+ "," + ex.ToString());
            }
            // Not found, foreign and failed lookups all return 200 with a null body rather than
            // 404.
            return Ok(res);
        }


        [Route("api/sso")]
        [HttpPost]
        public IActionResult Post([FromBody] SSO value)
        {
            log.Debug("SAVE SSO");
            Token authToken = GetTokenFromHeader();
            SSO newSSO = null;
            try
            {

                // A true result from ValidateSSOName is treated as the name already being taken in
                // this tenant. The request is rejected before any field is checked.
                if (SSOModel.GetInstance().ValidateSSOName(value.Name,authToken.TenantId))
                {
                    return BadRequest(HttpStatusCode.BadRequest);
                }

                // Required fields for create. SPSingleLogoutURL is not in this list, while Put and
                // import both require it.
                if (!string.IsNullOrEmpty(value.Name) &&
                    !string.IsNullOrEmpty(value.TypeConfiguration) &&
                    !string.IsNullOrEmpty(value.IDPHost) &&
                    !string.IsNullOrEmpty(value.IDPEntityID) &&
                    !string.IsNullOrEmpty(value.IDPEndPoint) &&
                    !string.IsNullOrEmpty(value.CertificateX509) &&
                    !string.IsNullOrEmpty(value.SPEntityID) &&
                    !string.IsNullOrEmpty(value.SPMetadaURL) &&
                    !string.IsNullOrEmpty(value.SPAssertionConsumerURL) &&
                    !string.IsNullOrEmpty(value.Type)
                    )
                {
                    if (!ValidateCertificate(value.CertificateX509))
                    {
                        return StatusCode(400, "Certificate not valid");
                    }

                    // A manually entered configuration has one certificate, so it is copied into
                    // both the signing and the encryption slots.
                    value.CertificateX509Signing = value.CertificateX509;
                    value.CertificateX509Encrytion = value.CertificateX509;
                    newSSO = SSOModel.GetInstance().AddSSO(value, authToken.TenantId);
                }
                else {
                    return StatusCode(400, "Fields not valid!");
                }


            }catch(Exception ex)
            {
                log.Error("ERROR on post sso " + value.Name + "," + ex.ToString());
                return BadRequest("ERROR on add SSO!");
            }
           
            // The restart runs only after AddSSO returned without throwing. A false result gives
            // 400 but does not undo the add.
            if (ShellServices.RestartTomcat())
            {
                return Ok(newSSO);
            }
            else {
                return BadRequest("ERROR on save SSO!");
               
            }
          

        }

        [HttpPut]
        [Route("api/sso/{id}")]
        public IActionResult Put(string id, [FromBody] SSO value)
        {
            Token authToken = GetTokenFromHeader();
            // Looked up before the try block, so an exception thrown by GetSSO itself is not
            // caught by the handler below. A null result makes the old.Name access throw inside
            // the try, which yields "ERROR on update!".
            SSO old = SSOModel.GetInstance().GetSSO(id);
            
            try
            {
                // The duplicate check runs only when the name changes, so re-saving under the same
                // name is not flagged as a clash with itself.
                if (old.Name != value.Name && SSOModel.GetInstance().ValidateSSOName(value.Name, authToken.TenantId))
                {
                    log.Error("Name sso duplicated " + value.Name);
                    return BadRequest("SSO name duplicated!");
                }

                // Same rule as create, plus SPSingleLogoutURL.
                if (   !string.IsNullOrEmpty(value.Name) &&
                    !string.IsNullOrEmpty(value.TypeConfiguration) &&
                    !string.IsNullOrEmpty(value.IDPHost) &&
                    !string.IsNullOrEmpty(value.IDPEntityID) &&
                    !string.IsNullOrEmpty(value.IDPEndPoint) &&
                    !string.IsNullOrEmpty(value.CertificateX509) &&
                    !string.IsNullOrEmpty(value.SPEntityID) &&
                    !string.IsNullOrEmpty(value.SPMetadaURL) &&
                    !string.IsNullOrEmpty(value.SPAssertionConsumerURL) && 
                    !string.IsNullOrEmpty(value.SPSingleLogoutURL) &&
                    !string.IsNullOrEmpty(value.Type) 
                    )
                {
                    if (!ValidateCertificate(value.CertificateX509))
                    {
                        return StatusCode(400, "Certificate not valid");
                    }

                    value.CertificateX509Signing = value.CertificateX509;
                    value.CertificateX509Encrytion = value.CertificateX509;
                    // UpdateSSO receives the route id and the caller's tenant. A false return maps
                    // to 400 before any restart.
                    if (!SSOModel.GetInstance().UpdateSSO(id, value, authToken.TenantId))
                    {
                        return BadRequest("ERROR on update SSO!");
                    }
                }
                else {
                    return StatusCode(400, "Fields not valid!");
                }


            }catch( Exception ex)
            {
                log.Error("ERROR on update sso!" + value.Name + "," + ex.ToString());
                return BadRequest("ERROR on update!");
            }
         
            if (ShellServices.RestartTomcat())
            {
                // Returns the submitted body as modified above, not a reloaded copy of the stored
                // record.
                return Ok(value);
            }
            else {
                return BadRequest("ERROR on save SSO!");
               
            }

           

        }

        [Route("api/sso/{id}")]
        [HttpDelete]
        public IActionResult Delete(string id)
        {
           
            Token authToken = GetTokenFromHeader();
          
            log.Debug("SSOController: Remove " + id);

            // Removal is scoped by tenant. A false result returns 404 with the status enum as the
            // body, and no restart follows a delete.
            if (!SSOModel.GetInstance().RemoveSSO(id, authToken.TenantId))
            {
                log.Error("Error on delete " + id);
                return NotFound(HttpStatusCode.NotFound);
            }

            return Ok();
        }




        [Route("api/sso/import/{id}")]
        [HttpPost]
        public async Task<IActionResult> importDataFromXML(string id) {

          

            Token authToken = GetTokenFromHeader();
            string tenantId= authToken.TenantId;
            // carpeta temporal para guardar lo leido
            var directory = ConfigurationManager.AppSettings["temp_filepath"];

            var today = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            log.Debug("importDataFromXML ID :" + id);

            log.Debug("CONTENT TYPE" );
            string postStringData = "";

            HttpRequest request = HttpContext.Request;
            // nos llega un file?
            bool isFile = false;
            // Resolves the target record: first by id, then the tenant's existing record, then a
            // fresh SSO. A fresh SSO has a null Id, which later selects AddSSO instead of
            // UpdateSSO.
            SSO currentSSO = SSOModel.GetInstance().GetSSO(id);
            if (currentSSO == null) {
                currentSSO = SSOModel.GetInstance().GetSSOByTenant(tenantId);
            }
            if (currentSSO == null) {
                currentSSO = new SSO();
            }

            log.Debug("importDataFromXML ID x :");


            List<String> reportProps = new List<string>();

            // Only a form carrying at least one file is processed. Otherwise the request returns
            // 400 "ERROR! ".
            if (request.Form.Files.Count > 0)
            {
               
                log.Debug("REEEQUEST IMPORT IDP! ");
                // Each file overwrites the IdP fields of currentSSO, so when several files are
                // sent the last one to pass the checks wins.
                foreach (var file in request.Form.Files)
                {
                    var filename = Path.GetFileName(file.FileName);
                    // The setting is concatenated directly, so it must end with a separator. For
                    // example, "/tmp/" plus "idp.xml" gives "/tmp/idp.xml". Path.GetFileName drops
                    // any directory part of the client-supplied name.
                    string full_file_path = directory + filename;

                    using (var filestream = new FileStream(full_file_path, FileMode.Create)) {
                        file.CopyTo(filestream);
                    }
                        
                


                    System.Xml.XmlDocument metadataDocument = new System.Xml.XmlDocument();
                    // With no resolver, Load does not fetch external DTDs or entities referenced
                    // by the uploaded document.
                    metadataDocument.XmlResolver = null;
                    metadataDocument.Load(full_file_path);

                    // The parser returns a dictionary keyed by names such as IDPLogon, entityID
                    // and CertificateX509. A null or empty result stops the import with 400.
                    Dictionary<string, Object> metadata = IdPMetadataParser.parseXML(metadataDocument);
                    if (metadata == null || metadata.Count == 0)
                    {
                        return StatusCode(400, " Error on parser metadata confgiration.");
                    }
                    // validamos metadatos

                    if(!metadata.ContainsKey("IDPLogon") || string.IsNullOrEmpty((String)metadata["IDPLogon"])){
                        return StatusCode(400, " Metadata not contains IDP logon endpoint.");
                    }
                    if (!metadata.ContainsKey("entityID") || string.IsNullOrEmpty((String)metadata["entityID"])) {
                        return StatusCode(400, " Metadata not contains IDP entity ID.");
                    }
                    if (!metadata.ContainsKey("IDPLogon") || string.IsNullOrEmpty((String)metadata["IDPLogon"]))
                    {
                        return StatusCode(400, " Metada not contains IDP logout  endpoint.");
                    }
                    // These certificate checks reject a key that is present with an empty value. A
                    // key that is absent passes here.
                    if (metadata.ContainsKey("CertificateX509") && string.IsNullOrEmpty((String)metadata["CertificateX509"]))
                    {
                        return StatusCode(400, " Metada not contains IDP certificate.");
                    }
                    if (metadata.ContainsKey("CertificateX509Signing") && string.IsNullOrEmpty((String)metadata["CertificateX509Signing"]))
                    {
                        return StatusCode(400, " Metada not contains IDP certificate X509 Signing.");
                    }
                    if (metadata.ContainsKey("CertificateX509Encrytion") && string.IsNullOrEmpty((String)metadata["CertificateX509Encrytion"]))
                    {
                        return StatusCode(400, " Metada not contains IDP certificate X509 Encrytion.");
                    }

                   
                    // The single logon URL from the metadata fills both IDPHost and IDPEndPoint.
                    currentSSO.IDPHost = (String)metadata["IDPLogon"];
                    currentSSO.IDPEntityID = (String)metadata["entityID"];
                    currentSSO.IDPEndPoint = (String)metadata["IDPLogon"];
                    if (metadata.ContainsKey("IDPLogout")) {
                        currentSSO.IDPLogoutEndPoint = (String)metadata["IDPLogout"];
                    }
                    // When the metadata carries both a signing and an encryption certificate, the
                    // signing one also becomes the primary CertificateX509. Otherwise the single
                    // CertificateX509 fills all three slots.
                    if(metadata.ContainsKey("CertificateX509Signing") && !string.IsNullOrEmpty((String)metadata["CertificateX509Signing"])
                        && metadata.ContainsKey("CertificateX509Encrytion") && !string.IsNullOrEmpty((String)metadata["CertificateX509Encrytion"])) {

                        currentSSO.CertificateX509 = (String)metadata["CertificateX509Signing"];
                        currentSSO.CertificateX509Signing = (String)metadata["CertificateX509Signing"];
                        currentSSO.CertificateX509Encrytion = (String)metadata["CertificateX509Encrytion"];
                    }else
                         {
                               currentSSO.CertificateX509 =(String)metadata["CertificateX509"];
                               currentSSO.CertificateX509Signing =currentSSO.CertificateX509;
                               currentSSO.CertificateX509Encrytion= currentSSO.CertificateX509;
                         }

                 
                }


                // The SP-side values come from plain form fields. They are set once after the file
                // loop, so they apply on top of whatever metadata was read.
                currentSSO.Name = request.Form["name"];
                currentSSO.SPEntityID = request.Form["spentity"];
                currentSSO.SPMetadaURL = request.Form["spmetadataurl"];
                currentSSO.SPAssertionConsumerURL = request.Form["spassertionurl"];
                currentSSO.SPSingleLogoutURL = request.Form["spsingleLogout"];
                currentSSO.TypeConfiguration = "OTHER";
                // Type is taken from the form field named "id", while TypeConfiguration is fixed
                // to "OTHER" for imports.
                currentSSO.Type = request.Form["id"];
                // Case-insensitive match on "true": "TRUE" gives true, while "1", "yes" or a
                // missing field give false.
                currentSSO.Enabled = !String.IsNullOrEmpty(request.Form["enabled"]) && "true".Equals(((String)request.Form["enabled"]).ToLower());

                // The required-field rule matches Put and is applied to the merged result of
                // metadata and form values.
                if (String.IsNullOrEmpty(currentSSO.Name) ||
                    String.IsNullOrEmpty(currentSSO.TypeConfiguration) ||
                    String.IsNullOrEmpty(currentSSO.IDPHost) ||
                    String.IsNullOrEmpty(currentSSO.IDPEntityID) ||
                    String.IsNullOrEmpty(currentSSO.IDPEndPoint) ||
                    String.IsNullOrEmpty(currentSSO.CertificateX509) ||
                    String.IsNullOrEmpty(currentSSO.SPEntityID) ||
                    String.IsNullOrEmpty(currentSSO.SPMetadaURL) ||
                    String.IsNullOrEmpty(currentSSO.SPAssertionConsumerURL) ||
                    String.IsNullOrEmpty(currentSSO.SPSingleLogoutURL) ||
                    String.IsNullOrEmpty(currentSSO.Type)
                    )
                {
                    return StatusCode(400, "Fields required not valid.");
                }

                // Only the primary certificate goes through ValidateCertificate. The separate
                // signing and encryption values copied from metadata are stored as read.
                if (!ValidateCertificate(currentSSO.CertificateX509))
                {
                    return StatusCode(400, "Certificate not valid");
                }

                // Groups are replaced, not merged. Each form key starting with "group_" adds its
                // value, so group_0=Admins and group_1=Users yield two entries.
                currentSSO.Groups = new List<string>();

                foreach(var part in request.Form)
                {
                    if (part.Key.StartsWith("group_")) {
                        currentSSO.Groups.Add(part.Value);
                    }
                }

                // A null Id means no stored record was found above, so the record is added.
                // Otherwise it is updated under its own Id rather than the route id.
                if (currentSSO != null && currentSSO.Id == null)
                {
                    SSO newSSO = SSOModel.GetInstance().AddSSO(currentSSO, authToken.TenantId);
                    if (newSSO == null)
                    {
                        return BadRequest("ERROR on save SSO!");
                    }

                }
                else if (!SSOModel.GetInstance().UpdateSSO(currentSSO.Id, currentSSO, authToken.TenantId))
                {
                    return BadRequest("ERROR on save SSO!");
                }

                // Runs only after a successful add or update. A failed restart leaves the saved
                // record in place but answers 400.
                bool restartTomcat = ShellServices.RestartTomcat();
                if (restartTomcat)
                {
                    return Ok(currentSSO);
                }
                else
                {
                    return BadRequest("An error occurred while restarting Tomcat!");
                }


            }
            else {
                log.Debug("REEEQUEST NO FILES!" + postStringData);
                return BadRequest("ERROR! ");
            }
         
        }


        [Route("api/sso/export")]
        [HttpGet, Produces("application/xml")]
        public IActionResult Get()
        {
            // lemos tenant
            Token authToken = GetTokenFromHeader();
            string tenantId = authToken.TenantId;
            SSO sso = null;
            Dictionary<String, Object> settings = null;

            String strMetadata = null;
            FileContentResult result = null;
            try
            {
                
                // A lookup exception is logged and leaves sso null, which leads to the "Error
                // getting configuration!" response below.
                sso = SSOModel.GetInstance().GetSSOByTenant(tenantId);

            }
            catch (Exception ex)
            {
                log.Error("ERROR on get sso  tenant " + tenantId + "," + ex.ToString());
            }

            if (sso != null)
            {

                // The stored record is turned into a settings dictionary, then into Saml2Settings,
                // whose getSPMetadata produces the SP metadata XML string.
                settings = IdPMetadataParser.parserMongoEntity(sso);
                Saml2Settings samlSettings = IdPMetadataParser.injectIntoSettings(settings);


                strMetadata = samlSettings.getSPMetadata();

            }
            else {
                return BadRequest("Error getting configuration!");
            }
            if (strMetadata != null)
            {
                // The XML is sent as UTF-8 bytes in a download named after the record. For
                // example, Name "Corp" gives "SSOConfiguration-Corp.xml".
                var stream = Encoding.UTF8.GetBytes(strMetadata);
                result = new FileContentResult(stream, "application/xml");
                result.FileDownloadName = "SSOConfiguration-"+sso.Name+".xml";
                return result;
            }
            else
            {

                return BadRequest("Error getting configuration!2");
            }

        }

        /// <summary>
        /// Accepts a Base64 string of certificate bytes; whitespace inside the Base64 is ignored by
        /// FromBase64String. PEM text with "-----BEGIN" lines, a null value or bytes that do not
        /// load as a certificate all end in the catch and return false. The loaded certificate is
        /// discarded: success means only that it parsed, with no chain or date check.
        /// </summary>
        private Boolean ValidateCertificate(String cert)
        {
            Boolean isCertificated = false;
            try
            {
                var binaryCertificate = Convert.FromBase64String(cert);
                var myCert = new X509Certificate2(binaryCertificate);
                isCertificated = true;

            }
            catch (Exception)
            {
                log.Error("Certificate Error" );
                isCertificated = false;
            }

            return isCertificated;
        }

    }
}
