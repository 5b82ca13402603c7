/*
 * Serves HTTP endpoints that list, search, create, edit and delete update records, upload an
 * update executable, and download update files or generated group installers. Most actions read
 * the tenant id from the token in the request header and pass it to the singleton
 * AvailableUpdatesModel, so each tenant sees and changes only its own records. Stored files sit
 * under the "updatesPath" app setting, and uploads are first written under "updatesTempPath".
 * After an upload or a delete, UpdateGroupsWithLastClients removes .exe files whose embedded group
 * id and version no longer match that group's assigned update.
 */
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Group = ValraNix.API.Entities.Group;

namespace ValraNix.API.Controllers
{
    /// <summary>
    /// Every action follows the same pattern: query the model, log any exception with log4net, and
    /// answer 400 with a short Spanish message.
    /// </summary>
    public class AvailableUpdatesController : BaseController
    {
        // logger
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [Route("api/availableupdates/{offset}/{max}")]
        [HttpGet]
        public IActionResult Get(int offset, int max)
        {
            log.Debug("GET: api/AvailableUpdates");

            var token = GetTokenFromHeader();

            Page<AvailableUpdateView> result = null;

            try
            {
                // Returns one page of update views for the caller's tenant, starting at offset and
                // holding up to max items.
                result = AvailableUpdatesModel.GetInstance().GetAvailableUpdatesView(offset, max, token.TenantId);
            }
            catch (Exception e)
            {
                log.Error("AvailableUpdatesController :  " + e.ToString());
                return BadRequest("problema al obtener en el datastore");
            }
            return Ok(result);
        }

        [Route("api/availableupdates/search/{offset}/{max}")]
        [HttpPost]
        public IActionResult Search([FromBody] string query, int offset, int max)
        {
            log.Debug("GET: api/availableupdates/search");

            var token = GetTokenFromHeader();

            Page<AvailableUpdateView> result = null;

            try
            {
                // The query comes from the JSON body as a single string, while paging comes from
                // the route, so a client must send a quoted JSON string.
                result = AvailableUpdatesModel.GetInstance().Search(query, offset, max, token.TenantId);
            }
            catch (Exception e)
            {
                log.Error("AvailableUpdatesController :  " + e.ToString());
                return BadRequest("problema al obtener en el datastore");
            }
            return Ok(result);
        }

        /// <summary>
        /// ASP.NET Core matches route values to parameters without regard to case, so {Version}
        /// binds to the version parameter.
        /// </summary>
        [Route("api/availableupdates/{Version}")]
        [HttpGet]
        public IActionResult GetUpdatesByVersion(string version)
        {
            log.Debug("GET: api/availableupdates : " + version);

            var token = GetTokenFromHeader();

            AvailableUpdate availableUpdate = null;

            try
            {
                availableUpdate = AvailableUpdatesModel.GetInstance().GetAvailableUpdateByVersionAndTenantId(version, token.TenantId);
            }
            catch (Exception e)
            {
                log.Error("AvailableUpdatesController :  " + e.ToString());
                return BadRequest("problema al obtener en el datastore");
            }
            return Ok(availableUpdate);
        }

        [Route("api/availableupdates/")]
        [HttpPost]
        public IActionResult Post([FromBody]AvailableUpdate value)
        {
            log.Debug("POST: api/availableupdates/");
            var token = GetTokenFromHeader();

            AvailableUpdate au = null;

            try
            {
                // Names must be unique within a tenant, so the record is looked up by name before
                // anything is created; a failed lookup ends the request before insertion.
                au = AvailableUpdatesModel.GetInstance().GetAvailableUpdateByNameAndTenantId(value.Name, token.TenantId);
            }
            catch (Exception e)
            {
                log.Error("AvailableUpdatesController : error búscandoo la actualización por nombre y uuid de tenant: " + value.Name + " : " + e.ToString());
                return new BadRequestObjectResult("problema en metodo post");
            }

            // A match of any kind means the name is taken; no id comparison is needed here because
            // the record is new.
            if (au != null)
                return new BadRequestObjectResult("nombre de la actualización en uso, seleccione otro por favor");

            AvailableUpdate result = null;
            try
            {
                result = AvailableUpdatesModel.GetInstance().AddAvailableUpdate(value, token.TenantId);
            }
            catch (Exception e)
            {
                log.Error("AvailableUpdatesController :  " + e.ToString());
                return BadRequest("error al crear una actualizacón");
            }

            return Ok(result);
        }

        [Route("api/availableupdates/uploadfile/{id}")]
        [RequestSizeLimit(200000000)]
        [HttpPost]
        public async System.Threading.Tasks.Task<IActionResult> UploadUpdateFile(string id)
        {
            try
            {
                log.Debug("update id: " + id);

                string filename;
                // Both settings are joined to the file name by plain concatenation, so each value
                // must end with a path separator to name a file inside that folder.
                string origenPath = System.Configuration.ConfigurationManager.AppSettings["updatesPath"];
                string tempPath = System.Configuration.ConfigurationManager.AppSettings["updatesTempPath"];

                var request = this.HttpContext.Request;

                log.Debug("Request: " + request);

                var accessToken = GetTokenFromHeader();

                // The record that the route id points to is loaded once; its Version and Path
                // change below for each uploaded file and it is saved back.
                var update = AvailableUpdatesModel.GetInstance().GetAvailableUpdates(id, accessToken.TenantId);

                log.Debug("holaaaaaaaaaaaaaaaaaaaaa");

                if (request.Form.Files.Count > 0)
                {
                    log.Debug("sizeform: " + request.Form.Files.Count);

                    foreach (var file in request.Form.Files)
                    {
                        if (file != null)
                        {
                            // The extension is dropped, so "client_2.1.0.exe" is stored and later
                            // looked up as "client_2.1.0".
                            filename = System.IO.Path.GetFileNameWithoutExtension(file.FileName);

                            string path;
                            path = tempPath + filename;

                            log.Debug("UpdateFile : ruta temporal " + path);

                            // copy the file temp to destination
                            using (var tempStream = new System.IO.FileStream(path, System.IO.FileMode.Create))
                            {
                                // The upload is first written to the temporary folder, only so
                                // that its name can be inspected; that copy is deleted further
                                // down.
                                await file.CopyToAsync(tempStream);
                            }

                            // get version from file name
                            var info = new System.IO.FileInfo(path);

                            // The version is the second underscore-separated part of the name:
                            // "client_2.1.0" splits into "client" and "2.1.0". A name without an
                            // underscore makes index 1 throw, which the outer catch turns into a
                            // 400.
                            string[] filenames = info.Name.Split('_');

                            log.Debug("UpdateFile : filename splited " + filenames[1]);
                            var version = filenames[1];

                            AvailableUpdate au = null;
                            try
                            {
                                // A lookup failure is only logged, leaving au null, which makes
                                // the file be copied to the updates folder as if it were new.
                                au = AvailableUpdatesModel.GetInstance().GetAvailableUpdateByVersionAndByNameAndByFileNameAndTenantId(version, update.Name, filename, accessToken.TenantId);
                            }
                            catch (Exception e)
                            {
                                log.Error("AvailableUpdatesController : update versión y nombre "+version+" : "+update.Name+" : "+filename+" in use : "+e.ToString());
                            }

                            // The copy is skipped only when a stored record has this same version,
                            // name, file name and the id from the route, meaning this exact file
                            // is already in place for this update.
                            if (au != null && au.Version.Equals(version) && au.Name.Equals(update.Name) && au.Path.Equals(filename) && au.Id.Equals(id))
                            {
                                log.Debug("no hacer nada con el directorio central de acos; el filename es el mismo de la actualización para esa versión");
                            }
                            else
                            {
                                // copy the file updates path
                                path = origenPath + filename;

                                // FileMode.Create overwrites any file already stored under the
                                // same name.
                                using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Create))
                                {
                                    await file.CopyToAsync(stream);
                                }

                                log.Debug("UpdateFile : actualización para una versión determinada:" + filename);
                            }

                            // The temporary copy is removed on both branches once the version has
                            // been read from it.
                            info.Delete();

                            //update version in the document 
                            update.Version = version;

                            //update filename in the document
                            update.Path = filename;
                        }
                        // update the document
                        AvailableUpdatesModel.GetInstance().UpdateAvailableUpdate(id, update, accessToken.TenantId);

                    }
                }

                // update groups
                this.UpdateGroupsWithLastClients();

                // Group cleanup runs even when the form had no files, and the record is returned
                // as loaded or as last modified.
                return Ok(update);
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
            // Reached only when something in the try block threw, including a missing underscore
            // in a file name.
            return BadRequest("error al subir update");

        }

        [Route("api/availableupdates/getupdate/{version}")]
        [HttpGet]
        public IActionResult GetUpdate(string version)
        {
            var token = GetTokenFromHeader();

            AvailableUpdate availableUpdate = null;
            try
            {
                // A lookup that throws maps to "no update with this version"; a lookup that
                // returns null without throwing is not handled here.
                availableUpdate = AvailableUpdatesModel.GetInstance().GetAvailableUpdateByVersionAndTenantId(version, token.TenantId);
            }
            catch (Exception e)
            {
                log.Error("AvailableUpdatesController : AvailableUpdatesController : error al obtener el update con la versión "+version+" : " + e.ToString());
                return BadRequest("no existe update con ésta versión");
            }

            // get from updates directory
            var updates_origen_path = ConfigurationManager.AppSettings["updatesPath"];
            // Here a "/" is added between folder and file name, unlike the upload, which writes
            // origenPath + filename with nothing between them.
            string path = updates_origen_path + "/" + availableUpdate.Path;

            log.Debug("ruta del directorio de actualizaciones");

            // The stored Path has no extension, so ".exe" is added back for the name the client
            // saves.
            string filename = availableUpdate.Path + ".exe";

            System.IO.FileStream stream = null;
            try
            {
                // Only a missing file is turned into a 400; other I/O errors propagate out of the
                // action.
                stream = new System.IO.FileStream(path, System.IO.FileMode.Open);
            }
            catch (System.IO.FileNotFoundException e)
            {
                log.Error("AvailableUpdatesController : no se encontró el archivo de la actualización : " + e.ToString());
                return BadRequest("no existe el archivo de la actualización");
            }

            stream.Position = 0;

            var result = new byte[stream.Length];

            // Read may return fewer bytes than asked for, so the loop keeps reading into the
            // remaining part of the buffer until index reaches the stream length. Files over
            // Int32.MaxValue bytes cannot be counted by the Convert call.
            for (int index = 0; index < stream.Length; index += stream.Read(result, index, Convert.ToInt32(stream.Length) - index));
            stream.Dispose();

            var res = new FileContentResult(result, "application/octet-stream");

            res.FileDownloadName = filename;

            return res;
        }

        /// <summary>
        /// Download file for installer of profile or proxy
        /// </summary>
        [Route("api/availablefiles/getfile/{fileType}/{groupId}")]
        [HttpGet]
        public IActionResult GetFile(string fileType/*profile or proxy*/, string groupId)
        {
            // This endpoint takes no header token, so the group is loaded by id alone without any
            // tenant check.
            string fileName = "";

            //Get the group settings
            Group group = GroupModel.GetInstance().GetGroup(groupId);

            // The file is made and read under the lock of its maker, so that no other request replaces it meanwhile.
            lock (ClientPackageGeneratorService.filesLock)
            {
                // Only the exact string "proxy" selects the installer; any other value, including
                // a typo, builds a profile using the request's host.
                if (fileType == "proxy")
                {
                    fileName = ClientPackageGeneratorService.GetInstallerForGroup(group);
                }
                else
                {
                    fileName = ClientPackageGeneratorService.GenerateProfile(group, this.HttpContext.Request.Host.ToString());
                }

                log.Debug("GetFile fileName");

                System.IO.FileStream stream = null;
                try
                {
                    // The generated file is read from the packages subfolder of "updatesPath",
                    // named by whatever the generator returned.
                    stream = new System.IO.FileStream(ConfigurationManager.AppSettings["updatesPath"] + ClientPackageGeneratorService.PACKAGES_FOLDER + fileName, System.IO.FileMode.Open);
                }
                catch (System.IO.FileNotFoundException e)
                {
                    log.Error("AvailableUpdatesController : no se encontró el archivo solicitado : " + e.ToString());
                    return BadRequest("no existe el archivo solicitado");
                }

                stream.Position = 0;

                var result = new byte[stream.Length];

                // The whole file is read into memory while the lock is still held, so a concurrent
                // request cannot regenerate it partway through the read.
                for (int index = 0; index < stream.Length; index += stream.Read(result, index, Convert.ToInt32(stream.Length) - index)) ;
                stream.Dispose();

                var res = new FileContentResult(result, "application/octet-stream");

                // Proxy installers keep their generated name plus ".exe", while every profile
                // download is offered to the client as "Setup.exe".
                res.FileDownloadName = (fileType.Equals("proxy") ? fileName + ".exe" : "Setup.exe");

                return res;
            }
        }

        [Route("api/availableupdates/{id}")]
        [HttpPut]
        public IActionResult Put(string id, [FromBody]AvailableUpdate value)
        {
            log.Debug("PUT: api/availableupdates/" + value.Version);

            var token = GetTokenFromHeader();

            AvailableUpdate availableUpdate = null;

            // This lookup sits outside any try block, so an exception here propagates instead of
            // becoming a 400.
            availableUpdate = AvailableUpdatesModel.GetInstance().GetAvailableUpdateByNameAndTenantId(value.Name, token.TenantId);

            if (availableUpdate != null)
            {
                // Keeping the record's own name is allowed; only a record with a different id that
                // holds the new name blocks the change.
                if (availableUpdate.Name != null && availableUpdate.Id != id)
                    return new BadRequestObjectResult("nombre de la actualización en uso, seleccione otro por favor");
            }

            AvailableUpdate result = null;
            try
            {
                result = AvailableUpdatesModel.GetInstance().UpdateAvailableUpdate(id, value, token.TenantId);
            }
            catch (Exception e)
            {
                log.Error("AvailableUpdatesController : error al modificar available update :  " + e.ToString());
                return BadRequest("update no se pudo actualizar");
            }

            // A null from the model means nothing was changed, which is reported as 400 rather
            // than 404.
            if (result != null)
            {
                return Ok(result);
            }

            log.Debug("error al momento de actualizar un update");

            return new BadRequestObjectResult("error al modificar update");
        }

        [Route("api/availableupdates/{id}")]
        [HttpDelete]
        public IActionResult Delete(string id)
        {
            log.Debug("Buscando si ese update se usa en algún método d einstalación xD "+id);

            var token = GetTokenFromHeader();

            var result = AvailableUpdatesModel.GetInstance().GetAvailableUpdate(id);

            // A missing record and one owned by another tenant give the same 400, so the response
            // does not reveal which case applied.
            if (result == null || result.TenantId != token.TenantId)
            {
                return new BadRequestObjectResult("error al eliminar un available update");
            }

            // delete file from directory
            var origenPath = ConfigurationManager.AppSettings["updatesPath"];
            string path = origenPath + result.Path;

            var file = new System.IO.FileInfo(path);

            // The stored file is deleted only when the count returned for this version is exactly
            // 1. With 2 or more, the file stays for the other records.
            var count = AvailableUpdatesModel.GetInstance().GetAvailableUpdateByVersion(result.Version);


            if (count == 1)
            {
                file.Delete();
            }

            // The record is removed after the file, so a failed removal can leave a record whose
            // file is already gone.
            if (!AvailableUpdatesModel.GetInstance().RemoveAvailableUpdate(id))
            {
                return new NotFoundObjectResult(id);
            }
            // Group cleanup runs only after a successful removal.
            this.UpdateGroupsWithLastClients();

            return new OkObjectResult("update eliminado miéntras no se usa");
        }

        private void UpdateGroupsWithLastClients()
        {
            //clean updates directory from old updates
            var updates = AvailableUpdatesModel.GetInstance().GetAvailableUpdates();

            var updatesOriginPath = ConfigurationManager.AppSettings["updatesPath"];

            // Only .exe files directly in the updates folder are considered; subfolders such as
            // the packages folder are not scanned.
            string[] files = System.IO.Directory.GetFiles(updatesOriginPath, "*.exe");

            string[] fileEntries = files.Select(srcPath => System.IO.Path.GetFileName(srcPath)).ToArray();


            var groups = new System.Collections.Generic.List<Group>();
            // obtener los uuids de los grupos que ya no corresponden a los uuids de los updates

            foreach( var update in updates)
            {
                // Groups are collected for every update in every tenant, so cleanup applies to the
                // whole folder and not just the caller's tenant.
                groups.AddRange(GroupModel.GetInstance().GetGroupsByUpdateRaw(update.Id));
            }

            //eliminar archivos del directorio temporal de updates que ya no corresponden al uuid del update relacionado con un grupo
            for (int i = 0; i < fileEntries.Length; i++)
            {
                var fileName = fileEntries[i];

                foreach (var group in groups)
                {
                    // A file counts as belonging to a group when the text taken from its name
                    // equals the group id; names starting with "Setup" give "" and never match.
                    if (GetFileUUID(fileName) == group.Id)
                    {
                        // obtener el update asociado al version del nombre del archivo 
                        var update = AvailableUpdatesModel.GetInstance().GetAvailableUpdate(group.AvailableVersion);

                        // sólo se debe eliminar el archivo si el update dentro del documento grupos es diferente al nombre del archivo actual en la colección de updates 
                        if (update.Version != GetFileVersion(fileName))
                        {
                            // The path is built with "/" between folder and name, matching how the
                            // file list was read from the same folder.
                            var deleteFile = new System.IO.FileInfo(updatesOriginPath + "/" + fileName);

                            deleteFile.Delete();
                        }
                    }
                }
            }
        }

        /**
         * OBTENER UUID DE UN ARCHIVO 
         * X_fileName
         * obtener uuid de un nombre de archivo
         **/
        private string GetFileUUID(string nombreArchivo)
        {
            string uuid = "";
            try
            {
                // Generated profile files named "Setup..." are excluded from matching by returning
                // an empty id.
                if (nombreArchivo.StartsWith("Setup"))
                {
                    return "";
                }

                // The pattern captures text that starts right after an underscore and ends just
                // before a dot. The leftmost match wins and the greedy part stops at the last dot,
                // so "a_b_c.exe" gives "b_c" and "x_abc.exe" gives "abc".
                Regex r = new Regex(@"(?<=\_)([^\/:*?<>|]+)(?=\.)");

                var m = r.Match(nombreArchivo);
                // With no match, Value is "", so a name without an underscore or a dot yields an
                // empty id.
                uuid = m.Value;

            }
            catch (Exception)
            {
                uuid = "";
            }

            return uuid;
        }

        /**
         * OBTENER VERSIÓN DE UN ARCHIVO 
         * x_fileName
         * obtener versión de un nombre de archivo
         **/
        private string GetFileVersion(string nombreArchivo)
        {
            string version = "";
            try
            {
                // This is the same pattern as in GetFileUUID, so for "x_abc.exe" it also returns
                // "abc", and for "a_b_c.exe" it returns "b_c".
                Regex r = new Regex(@"(?<=\_)([^\/:*?<>|]+)(?=\.)");

                var m = r.Match(nombreArchivo);
                version = m.Value;
        
            }
            catch (Exception)
            {
                // With no match, Value is already ""; the catch only covers exceptions, such as a
                // null name.
                version = "";
            }

            return version;
        }
    }
}
