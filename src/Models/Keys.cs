namespace ValraNix.API.Models
{
    /// <summary>
    /// Names and texts of the HL7 facility routes (HL7Controller): licence feature, settings, CSV file names and
    /// columns, and log and answer messages.
    /// </summary>
    public static class Keys
    {
        // Licence: LicenseService.GetValueFor(HL7IsEnable) gives a JSON object whose Value member says whether
        // the HL7 feature is on (the same shape as the "multidir" feature's {"enabled": ...}).
        public const string HL7IsEnable = "hl7";
        public const string Value = "enabled";
        public const string licenseHasError = "HL7 licence could not be read: ";
        public const string licenseHasError2 = "HL7 licence value: ";

        // Sync status given to the groups that use a facility whose name or hospital changed
        // (the same mark DirectorySourceController gives the groups of a changed directory source).
        public const string processing = "pending";

        // CSV files: folder setting (AppSettings key; the folder of the directory CSV files), temporary files
        // removed by DELETE api/cleanCSV, and the room template.
        public const string ConfigCsvClean = "CSVPath";
        /// <summary>
        /// This is a file-name pattern, not a path. It matches any name ending in "_Temp.csv"
        /// inside the CSVPath folder.
        /// </summary>
        public const string ConfigCsvParameter = "*_Temp.csv";
        public const string ConfigCsvCount = "delete csv temp file count: ";
        public const string ConfigCsvGetTemplateName = "HL7RoomsTemplate.csv";
        /// <summary>
        /// Gives "Bed,PhoneNumber,RoomNumber". The import check, its error text and the template
        /// header all build on this, so the example row below must list its values in the same
        /// order.
        /// </summary>
        public const string ConfigCsvHeaders = Bed + "," + PhoneNumber + "," + RoomNumber;
        /// <summary>
        /// One value per column, in the order of ConfigCsvHeaders.
        /// </summary>
        public const string ConfigCsvExample = "1,5551001,101";
        /// <summary>
        /// MIME type sent with the room template file.
        /// </summary>
        public const string ConfigCsvFileResult = "application/csv";
        public const string ConfigCsvGetTemplateLog = "[HL7Controller][GetTemplate] create HL7 room template";
        public const string ConfigCsvOrder = "[HL7Controller][GetTemplate] columns: " + ConfigCsvHeaders;
        public const string ConfigCsvTemplate = "[HL7Controller][GetTemplate] template written, sending it";
        public const string StartingCSVCleanup = "[HL7Controller][CleanCsv] delete temporary csv files";
        public const string CSVNotDeleted = "[HL7Controller][CleanCsv] temporary csv file used by no directory source, deleted";

        // Room CSV columns (header names, HL7RoomCSVClassMap) and the parts of the duplicate-room message:
        // message + Comma + Bed + value + ']' ... gives "..., [Bed1], [PhoneNumber5551001], [RoomNumber101]".
        public const string Bed = "Bed";
        public const string PhoneNumber = "PhoneNumber";
        public const string RoomNumber = "RoomNumber";
        public const string Comma = ", [";
        public const string semicolon = ";";
        public const string Duplicated = "Duplicated room in list, Hospital, Bed, PhoneNumber and RoomNumber are unique";

        // Room CSV import.
        public const string lenghtNotMatch = "[HL7Controller][importDataFromCsv] unexpected number of columns";
        /// <summary>
        /// Begins with " : " so it reads on from the text placed before it.
        /// </summary>
        public const string thereIsNoMatchingRow = " : no matching column in the csv file (row ";
        public const string fileIsValid = "The csv file is not valid: the columns must be " + ConfigCsvHeaders;
        public const string completeCSVImport = "csv file imported";
        public const string noCSVFiles = "[HL7Controller][importDataFromCsv] import finished, user: ";

        // Facility routes.
        public const string UserNotFound = "[HL7Controller][Get] all facilities listed";
        public const string GetFacility = "[HL7Controller][GetFacility] ";
        public const string UpdateFacilityEmpty = "[HL7Controller][UpdateFacility] ";
        public const string UpdateRoomsEmpty = "The facility could not be updated";
        public const string AddFacilityEmpty = "[HL7Controller][AddFacility]";
        public const string ValidateFacilityEmpty = "[HL7Controller] facility name refused: ";
        public const string ValidateFacilityNameEmpty = "A facility with the same name already exists";
        public const string RemoveFacilityEmpty = "[HL7Controller][DeleteFacility] ";
        public const string RemoveErrorEmpty = "[HL7Controller][DeleteFacility] conflict, facility ";
        /// <summary>
        /// Begins with a space so it reads on from the value placed before it.
        /// </summary>
        public const string thereIsNoFacilityWithId = " is used by a group";
    }
}
