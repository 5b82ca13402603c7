/*
 * Serves, replaces and clears logo images stored as files in one directory, which getDiskLocation
 * resolves for every endpoint. Uploaded logos are written as acoco_logo_{type}_{extension}.
 * Readers look for a .jpg or .png whose name starts with acoco_logo_{type}_, and fall back to
 * acoco_logo_{type}.png, which has no trailing underscore. Each endpoint first asks LicenseService
 * whether a feature named through configuration.GetString is enabled. The authenticated endpoints
 * return BadRequest when it is not, while the web endpoint still serves the fallback file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;
using valranix.Utils;
using log4net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Quartz;

namespace ValraNix.API.Controllers
{
    public class BrandingController : BaseController
    {
        public static IScheduler scheduler;
        
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns the custom logo for type if one exists, else the fallback .png, else NotFound; a
        /// token is read from the Authorization header before any file work.
        /// </summary>
        [Route("api/branding/{type}")]
        [HttpGet]
        public IActionResult GetImage(string type)
        {
            if (LicenseService.Current().isFeatureEnabled(configuration.GetString(49791)))
            {
                Token token = GetTokenFromHeader();
                string tenantId = token.TenantId;
                string diskLocation = getDiskLocation();
                DirectoryInfo dir = new DirectoryInfo(diskLocation);
                // The wildcard also returns fallback files such as acoco_logo_ce0.png, but the
                // prefix test below needs an underscore after type, so for type ce0 only
                // acoco_logo_ce0_.png matches and acoco_logo_ce0.png does not.
                var files = dir.GetFiles("acoco_logo_*");
                FileStream fs = null;

                string mimeType = null;
                string name = null;

                for (int i = 0; i < files.Length; i++)
                {
                    var file = files[i];
                    if (file != null)
                    {
                        if (file.Extension != null)
                        {
                            if (file.Extension.Equals(".jpg") || file.Extension.Equals(".png"))
                            {
                                if (file.Name.StartsWith("acoco_logo_" + type + "_"))
                                {
                                    mimeType = FileExtension.GetMimeTypeFromExtension(file.Extension);
                                    name = file.Name;
                                    fs = file.OpenRead();

                                    // The first match in GetFiles order wins, which is why uploads
                                    // delete any older .jpg or .png of the same type.
                                    break;
                                }
                            }
                        }
                    }
                }

                if (fs == null)
                {
                    // Path.GetFileName keeps only the last segment of type, so a type of x/ce0
                    // still looks for acoco_logo_ce0.png inside diskLocation.
                    string defaultLogoPath = diskLocation + "/acoco_logo_" + Path.GetFileName(type) + ".png";

                    if (System.IO.File.Exists(defaultLogoPath))
                    {
                        fs = System.IO.File.OpenRead(defaultLogoPath);
                        mimeType = FileExtension.GetMimeTypeFromExtension(".png");
                        // fs.Name holds the full path; removing the directory and the slash leaves
                        // acoco_logo_ce0.png as the download name.
                        name = fs.Name != null ? fs.Name.Replace(diskLocation + "/", "") : "";
                    }
                }

                if (fs != null && mimeType != null)
                {
                    FileStreamResult fsr = new FileStreamResult(fs, mimeType);
                    fsr.FileDownloadName = name;

                    return fsr;
                }

                return NotFound();
            }

            return BadRequest("License not enabled");
        }

        [Route("api/branding/{type}")]
        [DisableRequestSizeLimit]
        [HttpPost]
        public async Task<IActionResult> Image(string type)
        {
            if (LicenseService.Current().isFeatureEnabled(configuration.GetString(64343)))
            {
                if (!type.Equals("ce0") && !type.Equals("ce1"))
                {
                    return BadRequest("Bad Logo Request");
                }

                // A file name without extension is refused before the current logo is deleted.
                if (HttpContext.Request.HasFormContentType && HttpContext.Request.Form.Files.Count > 0 && !Path.HasExtension(HttpContext.Request.Form.Files[0].FileName))
                {
                    return BadRequest("Cannot save " + type);
                }

                log.Debug("Branding image request");
                try
                {
                    Token token = GetTokenFromHeader();
                    User user = UserModel.GetInstance().GetUserByEmail(token.LoginId);
                    string diskLocation = getDiskLocation();

                    DirectoryInfo dir = new DirectoryInfo(diskLocation);
                    // Only this type's custom files are listed, so the other type and the fallback
                    // files, which lack the underscore after type, are left alone.
                    var files = dir.GetFiles("acoco_logo_" + type + "_*");

                    FileInfo actualFile = null;

                    for (int i = 0; i < files.Length; i++)
                    {
                        actualFile = files[i];
                        if (actualFile != null)
                        {
                            if (actualFile.Extension != null)
                            {
                                if (actualFile.Extension.Equals(".jpg") || actualFile.Extension.Equals(".png"))
                                {
                                    // Deleting both .jpg and .png before the write keeps at most
                                    // one custom file per type, so the GET endpoints cannot pick a
                                    // stale logo with the other extension.
                                    actualFile.Delete();
                                }
                            }
                        }
                    }

                    var request = HttpContext.Request;

                    string finalPath = "";

                    try
                    {
                        // With no files in the form, the old logo has already been deleted and Ok
                        // is returned, so readers fall back to acoco_logo_{type}.png.
                        if (request.Form.Files.Count > 0)
                        {
                            log.Debug("Branding uploading file");

                            foreach (var imageFile in request.Form.Files)
                            {
                                var extension = Path.GetExtension(imageFile.FileName);
                                
                                // Path.GetExtension keeps the dot, so logo.png uploaded as ce0
                                // becomes acoco_logo_ce0_.png, which the GET prefix
                                // acoco_logo_ce0_ matches; FileMode.Create overwrites an existing
                                // file of that name.
                                finalPath = diskLocation + "/acoco_logo_" + type + "_" + extension;
                                using (var fileStream = new FileStream(finalPath, FileMode.Create))
                                {
                                    imageFile.CopyTo(fileStream);
                                    // Leaving the loop after the first copy means only one file of
                                    // the form is stored.
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures while reading the form or writing the file become BadRequest,
                        // while failures while listing or deleting reach the outer catch and are
                        // rethrown.
                        log.Error("Cannot Save Branding Image " + ex);
                        return BadRequest("Cannot save " + type);
                    }

                    return Ok();
                }
                catch (Exception)
                {
                    throw;
                }
            }

            return BadRequest("License not enabled");
        }

        [Route("api/brandig/reset")]
        [HttpDelete]
        public IActionResult resetImage()
        {
            if (LicenseService.Current().isFeatureEnabled(configuration.GetString(65362)))
            {
                try
                {
                    String diskLocation = getDiskLocation();
                    DirectoryInfo dir = new DirectoryInfo(diskLocation);
                    var files = dir.GetFiles("acoco_logo_*");

                    FileInfo actualFile;

                    for (int i = 0; i < files.Length; i++)
                    {
                        actualFile = files[i];
                        actualFile.Delete();
                    }

                    return Ok();
                }
                catch (Exception)
                {
                    return BadRequest("Cannot delete branding image");
                }
            }

            return BadRequest("License not enabled");
        }
        
        [Route("api/branding/web/{type}")]
        [HttpGet]
        public IActionResult GetImageForWeb(string type)
        {
            bool licensed = false;
            try
            {
                // An exception from the license check is logged and treated as unlicensed instead
                // of failing the request.
                licensed = LicenseService.Current().isFeatureEnabled(configuration.GetString(65126));
            }
            catch (Exception)
            {
                log.Error(configuration.GetString(65039));
            }

            String diskLocation = getDiskLocation();
            DirectoryInfo dir = new DirectoryInfo(diskLocation);
            FileStream fs = null;

            string mimeType = null;
            string name = null;

            if (licensed)
            {
                var files = dir.GetFiles("acoco_logo_*");

                for (int i = 0; i < files.Length; i++)
                {
                    var file = files[i];
                    if (file != null)
                    {
                        if (file.Extension != null)
                        {
                            if (file.Extension.Equals(".jpg") || file.Extension.Equals(".png"))
                            {
                                if (file.Name.StartsWith("acoco_logo_" + type + "_"))
                                {
                                    mimeType = FileExtension.GetMimeTypeFromExtension(file.Extension);
                                    name = file.Name;
                                    fs = file.OpenRead();

                                    break;
                                }
                            }
                        }
                    }
                }
            }
            
            // Reached when the license check is off or no custom file matched, so custom uploads
            // are never served without the license.
            if (!licensed || (fs == null))
            {
                string defaultLogoPath = diskLocation + "/acoco_logo_" + Path.GetFileName(type) + ".png";

                if (System.IO.File.Exists(defaultLogoPath))
                {
                    fs = System.IO.File.OpenRead(defaultLogoPath);
                    mimeType = FileExtension.GetMimeTypeFromExtension(".png");
                    name = fs.Name != null ? fs.Name.Replace(diskLocation + "/", "") : "";
                }
            }

            if (fs != null && mimeType != null)
            {
                FileStreamResult fsr = new FileStreamResult(fs, mimeType);
                fsr.FileDownloadName = name;

                return fsr;
            }

            return NotFound();
        }
        
        /// <summary>
        /// Resolves the logo directory from an app setting whose key comes from
        /// configuration.GetString. When that setting is empty or names a directory that does not
        /// exist, it uses wroot/Content/Images under the current working directory.
        /// </summary>
        private string getDiskLocation()
        {
            String diskLocation = System.Configuration.ConfigurationManager.AppSettings[configuration.GetString(64546)];
            if (string.IsNullOrEmpty(diskLocation) || !System.IO.Directory.Exists(diskLocation))
            {
                diskLocation = System.IO.Directory.GetCurrentDirectory();
                diskLocation += Path.DirectorySeparatorChar + "wroot" + Path.DirectorySeparatorChar + "Content" + Path.DirectorySeparatorChar + "Images";
            }

            // A missing directory is only logged and the path is still returned, so callers that
            // list the directory get a DirectoryNotFoundException from GetFiles.
            if (!System.IO.Directory.Exists(diskLocation))
                log.Error("Not able to load config due to no config folder found at "+ diskLocation + ". Actual Directory : "+ System.IO.Directory.GetCurrentDirectory());

            return diskLocation;
        }
    }
}
