using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services;
using log4net;
using Microsoft.AspNetCore.Mvc;
using valranix.Services.security;

namespace ValraNix.API.Controllers
{
    public class FtpController : BaseController
    {
        /// <summary>
        /// A single logger named after the declaring type, shared by every action in this
        /// controller.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Method

        /// <summary>
        ///     API to view all the ftps
        /// </summary>
        [Route("api/ftp")]
        [HttpGet]
        public IActionResult Get()
        {
            _log.Debug("GET API ftp");
            IList<FTPView> ftps = null;
            try
            {
                // If GetFTPs throws, the error is only logged and the response is still 200, with
                // a null body.
                ftps = FTPModel.GetInstance().GetFTPs();
            }
            catch (Exception ex)
            {
                _log.Error("Appliances Get " + ex.ToString());
            }
            return Ok(ftps);
        }


        /// <summary>
        ///     API to view a single ftp
        /// </summary>
        [Route("api/ftp/{Id}")]
        [HttpGet]
        public IActionResult Get(string Id)
        {
            _log.Debug("GET API ftp");
            FTP ftp = null;
            try
            {
                // Whatever GetFTP returns, including null, is sent with status 200; if it throws,
                // the error is logged and the body is null.
                ftp = FTPModel.GetInstance().GetFTP(Id);
            }
            catch (Exception ex)
            {
                _log.Error("Get Ftp id " + Id + " " + ex.ToString());
            }
            return Ok(ftp);
        }

        /// <summary>
        ///     Send file endpoint, currently does nothing
        /// </summary>
        [Route("api/ftp/sendfile")]
        [HttpGet]
        public void sendFile()
        {
        }

        /// <summary>
        ///     Add a new ftp to the database
        /// </summary>
        /// <param name="value">ftp details to be added</param>
        [Route("api/ftp")]
        [HttpPost]
        public IActionResult Post([FromBody]FTP value)
        {
            _log.Debug("POST API ftp");
            // The name-uniqueness lookup runs before the try block, so an exception raised here is
            // not turned into the generic BadRequest further down.
            if(FTPModel.GetInstance().GetFTPByName(value.Name) != null)
            {
                return BadRequest("ftp name already exists.");
            }

            try
            {
                // Runs before the checks, so the path test and the stored record both see the
                // slash-terminated path.
                simplifyPath(value);

                bool isValidConnection = false;

                //SFTP specific checks
                if (value.IsSecure)
                {
                    //Port number is mandatory 
                    if(value.Port==0)
                    {
                        isValidConnection = false;
                        string errorMsg=null;
                        if (value.Port == 0)
                        {
                            errorMsg = "Port number is mandatory for SFPT";
                        }
                        else if (value.SshHostKeyFingerprint == null)
                        {
                            errorMsg = "SshHostKeyFingerprint is mandatory for SFTP";
                        }
                        // A port of 0 is treated as not supplied for SFTP, and the request is
                        // rejected before any connection attempt.
                        return BadRequest(errorMsg);
                    }
                    //Sftp connection check
                    isValidConnection = FtpService.isValidSftp(value, true);
                    if (isValidConnection is false)
                        return BadRequest("Unable to connect SFTP with given connection details");
                    //single file check
                    string ftpStatus = FtpService.fileExistsSftp(value.Path, null, value, true);
                    // fileExistsSftp returns a status string; any value other than FILE_EXISTS is
                    // passed back to the client unchanged as the 400 message.
                    if (!ftpStatus.Equals(FtpService.FILE_EXISTS))
                    {
                        return BadRequest(ftpStatus);
                    }
                }
                else
                {
                    isValidConnection = FtpService.isValidConnection("ftp://" + value.HostName, value.Port,
                        value.UserName, value.Password);
                    if (isValidConnection is false)
                        return BadRequest("Unable to connect FTP with given connection details");

                    bool ftpStatus = single_path_test(value);
                    if (ftpStatus is false)
                    {
                        return BadRequest("Invalid FTP details (incorrect filename)");
                    }
                }

                if (isValidConnection)
                {
                    var ftp = FTPModel.GetInstance().AddFTP(value);
                    return Ok(ftp);
                }
                else
                {
                    return BadRequest("Failed to authenticate FTP");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Add ftp " + ex.ToString());
                return BadRequest("Get error while add new ftp.");
            }
        }

        /// <summary>
        ///     Update a ftp
        /// </summary>
        /// <param name="id">ftp id</param>
        /// <param name="value">ftp details which needed to be updated</param>
        [Route("api/ftp/{id}")]
        [HttpPut]
        public IActionResult Put(string id, [FromBody]FTP value)
        {
            _log.Debug("PUT API ftp name " + value.Name);
            
            var anotherFTP = FTPModel.GetInstance().GetFTPByName(value.Name);
            
            // A name clash is allowed only when the matching record is this same id, so renaming
            // record A to a name owned by record B returns 400.
            if (anotherFTP != null && anotherFTP.Name != null)
            {
                if(anotherFTP.Id != id)
                    return BadRequest("ftp name already exists.");
            }

            try
            {
                FTP config = FTPModel.GetInstance().GetFTP(id);

                // if the password is not modified decrpt from DB so it can be encrpted again
                bool isModified = true;
                // When the client sends back the stored password unchanged, it is decrypted with
                // EncryptProxy, so the connection tests and UpdateFTP receive the plain value.
                if (value.Password == config.Password)
                {
                    value.Password = EncryptProxy.Decrypt(value.Password);
                    isModified = false;
                }

                simplifyPath(value);

                bool isValidConnection = false;

                //SFTP related checks
                if (value.IsSecure)
                {
                    //Port number is mandatory 
                    if (value.Port == 0)
                    {
                        isValidConnection= false;
                        string errorMsg = null;
                        if (value.Port == 0)
                        {
                            errorMsg = "Port number is mandatory for SFPT";
                        }
                        return BadRequest(errorMsg);
                    }
                    //Sftp connection check
                    isValidConnection = FtpService.isValidSftp(value, true);
                    if (isValidConnection is false)
                        return BadRequest("Unable to connect SFTP with given connection details");
                    string ftpStatus = FtpService.fileExistsSftp(value.Path, null, value, true);
                    if (!ftpStatus.Equals(FtpService.FILE_EXISTS))
                    {
                        return BadRequest(ftpStatus);
                    }
                }
                else
                {
                    isValidConnection = FtpService.isValidConnection(value.HostName, value.Port, value.UserName, value.Password);
                    if (isValidConnection is false)
                        return BadRequest("Unable to connect FTP with given connection details");

                    bool ftpStatus = single_path_test(value);
                    if (ftpStatus is false)
                    {
                        return BadRequest("Invalid FTP details (incorrect filename)");
                    }
                }

                if (isValidConnection)
                {
                    // A null result from UpdateFTP is mapped to a 400 rather than a 404.
                    FTP result = FTPModel.GetInstance().UpdateFTP(id, value);
                    if (result == null)
                    {
                        _log.Error("Can not update ftp id");
                        return BadRequest("Can not update ftp id");
                    }
                    return Ok(result);
                }
                else
                {
                    return BadRequest("Failed to authenticate FTP");
                }

            }
            catch (Exception ex)
            {
                _log.Error("Update Ftp " + ex.ToString());
                return BadRequest("Get error while updating ftp.");
            }

        }
        /// <summary>
        ///     Delete the ftp from the database
        /// </summary>
        /// <param name="id">ftp to be deleted </param>
        [Route("api/ftp/{id}")]
        [HttpDelete]
        public IActionResult Delete(string id)
        {
            _log.Debug("DELETE API ftp " + id);
            // The existence check comes first, so an unknown id returns 400 "Can not find ftp
            // id."; only a later false from RemoveFTP yields 404.
            FTP ftp = FTPModel.GetInstance().GetFTP(id);
            if (ftp == null)
            {
                _log.Error("Can not find ftp " + id);
                return BadRequest("Can not find ftp id.");
            }

            if (!FTPModel.GetInstance().RemoveFTP(id))
            {
                _log.Error("Can not find ftp " + id);
                return NotFound(HttpStatusCode.NotFound);
            }

            return Ok("FTP removed sucessfully.");
        }

        /// <summary>
        /// Returns true only when the path is exactly "//", or when it starts with "//" and
        /// FtpService.fileExists finds the target. Empty, null, "\\" and any path that does not
        /// start with "//" give false.
        /// </summary>
        private static bool single_path_test(FTP ftp)
        {
            if (!ftp.HostName.StartsWith("ftp://"))
            {
                ftp.HostName = "ftp://" + ftp.HostName;
            }
            string test_path = "";
            if (ftp.Path != "" && ftp.Path != null && ftp.Path != "\\" && ftp.Path != @"//")
            {
                if (ftp.Path.StartsWith(@"//"))
                {
                    // The URL is built as host, then ":port" only when the port is above 0, then
                    // the path; a port of 0 leaves the port off.
                    test_path = ftp.HostName + (ftp.Port > 0 ? ":" + ftp.Port : "") + ftp.Path;
                }
                else
                {
                    return false;
                }
                // Drops the final character, which is the trailing slash simplifyPath added; for
                // example, a path of "//a/b.txt/" (10 characters) becomes "//a/b.txt" after
                // Remove(9).
                bool fileExistsFTP = FtpService.fileExists(test_path.Remove(test_path.Length - 1), ftp.UserName, ftp.Password);
                if (!fileExistsFTP)
                {
                    
                    return false;
                }
                return true;
            }

            if (ftp.Path == @"//")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends "/" only to paths that start with "/" and do not already end with one, so
        /// "/dir/f.txt" becomes "/dir/f.txt/". Null paths and paths without a leading slash are
        /// left unchanged.
        /// </summary>
        private static void simplifyPath(FTP ftpDetails)
        {
            if (ftpDetails.Path != null && ftpDetails.Path.StartsWith("/"))
            {
                if (!ftpDetails.Path.EndsWith("/"))
                {
                    ftpDetails.Path = ftpDetails.Path + "/";
                }
            }
        }
        #endregion
    }

    public class SearchQuery { public String query { get; set; }}
}
