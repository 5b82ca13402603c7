using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CsvHelper;
using log4net;
using Microsoft.AspNetCore.Http;
using ValraNix.API.Entities;

namespace ValraNix.ControlSources
{
    /// <summary>
    /// Checks a directory CSV file uploaded for a CSV directory source (api/uploadCSV/{id}) before it is used:
    /// it must be read by DepartmentModel (CsvHelper, default configuration, records of <see cref="DirectoryEntryCSV"/>),
    /// so it needs a header row naming the columns firstname, lastname, title, mailid, department, homephone, mobile,
    /// telephonenumber (as written, any order, other columns allowed) and at least one entry.
    /// </summary>
    public class ConfigCSVService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly string[] RequiredColumns =
        {
            "firstname", "lastname", "title", "mailid", "department", "homephone", "mobile", "telephonenumber"
        };

        /// <summary>
        /// Reads the file as DepartmentModel will. code 200 with the entries in dataObject when it can be used;
        /// 415 when the file is not a .csv; 400 (with the reason in Message) when it is empty, lacks columns
        /// or a row cannot be read.
        /// </summary>
        public ResponseData<DirectoryEntryCSV> ValidateCSV(IFormFile file)
        {
            var response = new ResponseData<DirectoryEntryCSV>();

            // The null and zero-length check comes before the extension check, so a missing file
            // is never dereferenced.
            if (file == null || file.Length == 0)
                return Refuse(response, StatusCodes.Status400BadRequest, "The CSV file is empty.");
            if (!string.Equals(Path.GetExtension(file.FileName), ".csv", StringComparison.OrdinalIgnoreCase))
                return Refuse(response, StatusCodes.Status415UnsupportedMediaType, "The file " + file.FileName + " is not a .csv file.");

            try
            {
                // A byte order mark, if present, picks the encoding and is not part of the first
                // header name; otherwise UTF-8 is used.
                using (var reader = new StreamReader(file.OpenReadStream(), Encoding.UTF8, true))
                {
                    var csv = new CsvReader(reader);
                    // The first row is taken as the header. An input with no rows at all makes
                    // Read return false.
                    if (!csv.Read() || !csv.ReadHeader())
                        return Refuse(response, StatusCodes.Status400BadRequest, "The CSV file has no header row.");

                    var header = csv.Context.HeaderRecord ?? new string[0];
                    // Contains compares exactly and with case, so a column "FirstName" does not
                    // satisfy "firstname".
                    var missing = RequiredColumns.Where(c => !header.Contains(c)).ToList();
                    if (missing.Count > 0)
                        return Refuse(response, StatusCodes.Status400BadRequest,
                            "The CSV file lacks the column(s): " + string.Join(", ", missing) +
                            ". The header row must name: " + string.Join(",", RequiredColumns) + ".");

                    var entries = new List<DirectoryEntryCSV>();
                    while (csv.Read())
                    {
                        // Rows whose fields are all blank, such as trailing empty lines, are
                        // skipped. They do not count toward the entries.
                        if (csv.Context.Record == null || csv.Context.Record.All(string.IsNullOrWhiteSpace))
                            continue;
                        entries.Add(csv.GetRecord<DirectoryEntryCSV>());
                    }

                    // A header with only blank rows after it is refused here rather than returned
                    // as 200 with an empty list.
                    if (entries.Count == 0)
                        return Refuse(response, StatusCodes.Status400BadRequest, "The CSV file has no entries.");

                    response.code = StatusCodes.Status200OK;
                    response.Message = entries.Count + " entries";
                    response.dataObject = entries;
                    log.Debug("[ConfigCSVService][ValidateCSV] " + file.FileName + ": " + entries.Count + " entries");
                    return response;
                }
            }
            catch (CsvHelperException e)
            {
                log.Error("[ConfigCSVService][ValidateCSV] " + file.FileName + ": " + e);
                // ReadingContext can be null, and then the message carries no row number.
                var row = e.ReadingContext != null ? " at row " + e.ReadingContext.Row : "";
                // CsvHelper messages run over several lines of context. Only the first line goes
                // back to the caller, and the full exception is logged.
                return Refuse(response, StatusCodes.Status400BadRequest, "The CSV file cannot be read" + row + ": " + FirstLine(e.Message));
            }
            catch (Exception e) when (e is IOException || e is DecoderFallbackException)
            {
                log.Error("[ConfigCSVService][ValidateCSV] " + file.FileName + ": " + e);
                return Refuse(response, StatusCodes.Status400BadRequest, "The CSV file cannot be read: " + e.Message);
            }
        }

        /// <summary>
        /// dataObject is always set to an empty list, never null, so callers can enumerate it on
        /// every refusal.
        /// </summary>
        private static ResponseData<DirectoryEntryCSV> Refuse(ResponseData<DirectoryEntryCSV> response, int code, string message)
        {
            log.Debug("[ConfigCSVService][ValidateCSV] refused (" + code + "): " + message);
            response.code = code;
            response.Message = message;
            response.dataObject = new List<DirectoryEntryCSV>();
            return response;
        }

        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            var end = text.IndexOfAny(new[] { '\r', '\n' });
            return end < 0 ? text : text.Substring(0, end);
        }
    }
}
