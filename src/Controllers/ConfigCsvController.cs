/*
 * Handles CSV directory data over HTTP: uploads are saved under the configured CSVPath folder with
 * a timestamp suffix, validated, and then linked to a directory source by name. Downloads read
 * either a stored CSV or a freshly written template back from that same folder. Cleanup deletes
 * "_Temp.csv" files there that no directory source refers to, and each upload loop pass also runs
 * it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;
using ValraNix.ControlSources;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace ValraNix.API.Controllers
{
    public class ConfigCsvController : BaseController
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

#pragma warning disable 1998
        [Route("api/uploadCSV/{id}"), HttpPost]
        public async Task<IActionResult> UploadCsv(string id)
#pragma warning restore 1998
        {
            GetTokenFromHeader();

            var request = HttpContext.Request;
            // One stamp is taken per request, so every file in the same upload shares the same
            // fourteen-digit yyyyMMddHHmmss suffix.
            var date = DateTime.Now.ToString("yyyyMMddHHmmss");
            // Stays null when the form has no files, so the response then carries a null name.
            string fileName = null;
            if (request.Form.Files.Count > 0)
            {
                log.Debug("[ConfigCsvController][uploadCSV] request files");
                string uploadDirctionaryPath = ConfigurationManager.AppSettings["CSVPath"];
                fileName = "";
                log.Debug("[ConfigCsvController][uploadCSV] upload CSV files ");
                foreach (IFormFile file in request.Form.Files)
                {
                    var uploadName = Path.GetFileNameWithoutExtension(file.FileName);
                    // For an upload named "staff.csv", the extension is dropped and re-added,
                    // giving CSVPath + "staff_" + stamp + ".csv"; CSVPath must therefore end with
                    // a separator.
                    var path = uploadDirctionaryPath + uploadName + "_" + date + ".csv";
                    var configCsv = new ConfigCSVService();
                    // The stored name has no extension, which matches how CleanCsv looks names up
                    // and how GetDirectoryCsv adds ".csv" back.
                    fileName = uploadName + "_" + date;
                    try
                    {
                        using (var fileStream = new FileStream(path, FileMode.Create))
                        {
                            file.CopyTo(fileStream);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed save is only logged, and processing still goes on to validation
                        // and the directory update.
                        log.Error("[ConfigCsvController][uploadCSV] save csv file error: " + e);
                    }

                    // Validation reads the uploaded form file itself, not the copy written to disk
                    // above.
                    var response = configCsv.ValidateCSV(file);

                    if (response.code != StatusCodes.Status200OK)
                    {
                        log.Debug("[ConfigCsvController][UploadCsv] Validate csv file error code: " +
                                  response.code);
                        // Returning here stops any later files, while directory sources already
                        // updated for earlier files keep their new name.
                        return BadRequest(response.Message);
                    }


                    DirectorySource directory = DirectorySourceModel.GetInstance().GetDirectorySource(id);
                    // With several files, each pass overwrites this field, so the last file's name
                    // is the one kept and returned.
                    directory.RemoteCSVPath = fileName;
                    DirectorySourceModel.GetInstance().UpdateDirectorySource(id, directory, directory.TenantId);
                    
                    log.Debug("[ConfigCsvController][uploadCSV] upload remote csv path");

                    CleanCsv();
                }
            }

            return Ok(fileName);
        }

        [Route("api/getDirectoryCSV/{id}/{isCsvTemplate}"), HttpGet, Produces("application/csv")]
        public IActionResult GetDirectoryCsv(string id, string isCsvTemplate = "false")
        {
            String path;
            string fileName;

            // bool.Parse accepts only "true" or "false" in any letter case; other values throw.
            if (!bool.Parse(isCsvTemplate))
            {
                String csvPath = ConfigurationManager.AppSettings["CSVPath"];
                // Only the last path segment of the id is kept before it is joined to CSVPath.
                id = Path.GetFileName(id);
                // The check uses Contains rather than an ending test: "abc" becomes "abc.csv", and
                // any id containing ".csv" anywhere is used unchanged.
                path = csvPath + (id.Contains(".csv") ? id : id + ".csv");
                fileName = id.Contains(".csv") ? id : id + ".csv";
            }
            else
            {
                String csvPath = ConfigurationManager.AppSettings["CSVPath"];
                path = csvPath + "template.csv";
                fileName = "template.csv";

                log.Debug("[ConfigCsvController][getDirectoryCSV] create template");
                // The template file is overwritten on each request, since append is false.
                using (var stream = new StreamWriter(path, false))
                {
                    stream.WriteLine(
                        @"firstname,lastname,title,mailid,department,homephone,mobile,telephonenumber"
                    );
                    stream.WriteLine(
                        @"John,Smith,Receptionist,john.smith@example.com,Front desk,5550100,5550101,1001");
                    stream.Close();
                    log.Debug("[ConfigCsvController][getDirectoryCSV] finish create template");
                }
            }


            log.Debug("[ConfigCsvController][getDirectoryCSV] get csv file");

            FileStream fs = null;
            try
            {
                fs = new FileStream(path, FileMode.Open);
            }
            catch (FileNotFoundException e)
            {
                log.Error("[ConfigCsvController][getDirectoryCSV] error: " + e);
                // Only a missing file is caught here; other open errors propagate.
                return null;
            }

            fs.Position = 0;
            int numBytesRead = 0;
            byte[] bytes = new byte[fs.Length];
            // Read may return fewer bytes than asked, so the loop keeps reading at the current
            // offset until the whole length is filled.
            while (numBytesRead < fs.Length)
            {
                numBytesRead += fs.Read(bytes, numBytesRead, Convert.ToInt32(fs.Length) - numBytesRead);
            }

            fs.Dispose();

            FileContentResult result = new FileContentResult(bytes, "application/csv");

            result.FileDownloadName = fileName;
            return result;
        }

        [Route("api/cleanCSV"), HttpDelete]
        public IActionResult CleanCsv()
        {
            log.Debug("[ConfigCsvController][cleanCSV] delete temp csv remote csv file");
            string uploadDirctionaryPath = ConfigurationManager.AppSettings["CSVPath"];
            DirectoryInfo dir = new DirectoryInfo(uploadDirctionaryPath);
            // Only names ending in "_Temp.csv" are candidates; timestamped uploads do not match
            // this pattern.
            FileInfo[] files = dir.GetFiles(@"*_Temp.csv");

            int count = 0;
            for (int i = 0; i < files.Length; i++)
            {
                var file = files[i];
                if (!DirectorySourceModel.GetInstance()
                    .ExistDirectorySourceByCSV(Path.GetFileNameWithoutExtension(file.Name)))
                {
                    log.Debug("[ConfigCsvController][cleanCSV] delete temp csv file");
                    file.Delete();
                    count++;
                }
            }

            // The count covers only the files actually deleted, not the candidates skipped because
            // a directory source still uses them.
            return Ok("delete csv temp file count: " + count);
        }
    }
}
