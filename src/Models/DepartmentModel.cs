/*
 * Builds a de-duplicated list of Department objects from whichever directory source type the
 * caller passes: a CSV file, a CUCM AXL web service, LDAP, MSSQL, MySQL or a UDS HTTP endpoint.
 * Three public overloads all funnel into one private method, which switches on the source type and
 * either parses entries itself (CSV, CUCM, UDS) or delegates to a per-source service (LDAP, SQL).
 * The model is a lazily created singleton, and it also holds a cache dictionary keyed by directory
 * source id that callers can clear per source or entirely. Most failures are logged rather than
 * thrown, so callers must handle a null or partial result.
 */
using mirovik.console.services;
using CsvHelper;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using valranix.Entities;
using valranix.Services;
using ValraNix.API.Entities;
using ValraNix.API.Services;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml;
using valranix.Services.security;

namespace ValraNix.API.Models
{
    public class DepartmentModel
    {
        /// <summary>
        /// Logger named after the declaring type; every error path below writes through it instead
        /// of rethrowing.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Lazily created in GetInstance; the constructor is private, so that method is the only
        /// way to obtain the model.
        /// </summary>
        private static DepartmentModel Instance = null;
        /// <summary>
        /// Maps a directory source id to its list of departments; the two clear methods below
        /// remove one key or all keys.
        /// </summary>
        private Dictionary<String, List<Department>> departmentCache = new Dictionary<string, List<Department>>();

        private DepartmentModel(){}
        public static DepartmentModel GetInstance()
        {
            // Creates the instance on first call; later calls return the same object, so the cache
            // dictionary is shared by all callers.
            if (Instance == null)
                Instance = new DepartmentModel();
            return Instance;
        }

        public void clearDepartmentCache(String idDirectorySource)
        {
            // Removing a key that is not present is a no-op, so unknown ids are ignored.
            if (departmentCache.ContainsKey(idDirectorySource))
            {
                departmentCache.Remove(idDirectorySource);
            }
        }

        public void clearAllDepartmentCache()
        {
            departmentCache.Clear();
        }

        /**
         * Function to get a list of departments from the diferents source (CSV, LDAPAD, MSSQL, MYSQL, UDS, CUCM).
         * We define a source in the Configuration tab depend the option that you select in the Dropdown field.
         * and each one of these source has a attribute with the name Department, this is how we get
         * each department and then put in a list to present in the html table
         * @params -> String configurationId : we send the configurationId, to get some source info from the Configurations. ex. Cucm
         **/
        public List<Department> getDepartmentByConfigAndDS(String configurationId, DirectorySource directorySource)
        {
            // Passes neither a query nor a selection, so the SQL branches receive a null query.
            return getDepartmentByConfigDSAndQuery(configurationId, directorySource, null, null);
        }

        /**
         * Function to get a list of departments from the diferents source (CSV, LDAPAD, MSSQL, MYSQL, UDS, CUCM).
         * We define a source in the Configuration tab depend the option that you select in the Dropdown field.
         * and each one of these source has a attribute with the name Department, this is how we get
         * each department and then put in a list to present in the html table
         * @params -> String configurationId : we send the configurationId, to get some source info from the Configurations. ex. Cucm
         * @params -> String query : We send the query to be execute into the bbdd
         **/
        public List<Department> getDepartmentByConfigAndDS(String configurationId, DirectorySource directorySource, String query)
        {
            // The query is used only by the MSSQL and MySQL branches, and only when no selected
            // departments are given.
            return getDepartmentByConfigDSAndQuery(configurationId, directorySource, query, null);
        }

        /**
         * Function to get a list of departments from the diferents source (CSV, LDAPAD, MSSQL, MYSQL, UDS, CUCM) and selected department.
         * We define a source in the Configuration tab depend the option that you select in the Dropdown field.
         * and each one of these source has a attribute with the name Department, this is how we get
         * each department and then put in a list to present in the html table
         * @params -> String configurationId : we send the configurationId, to get some source info from the Configurations. ex. Cucm
         * @params -> List<String> selectedDepartments : the departments selected to filter the query into the bbdd
         **/
        public List<Department> getDepartmentByConfigAndDS(String configurationId, DirectorySource directorySource, List<String> selectedDepartments)
        {
            // A non-null selection makes the SQL branches filter by these names instead of by a
            // query; other source types ignore it.
            return getDepartmentByConfigDSAndQuery(configurationId, directorySource, null, selectedDepartments);
        }

        /// <summary>
        /// Returns null when the source type has no branch, when CUCM configuration or LDAP
        /// settings are incomplete, or when an SQL or LDAP call throws before assigning; CSV and
        /// UDS always start with an empty list, which may stay empty.
        /// </summary>
        private List<Department> getDepartmentByConfigDSAndQuery(String configurationId, DirectorySource directorySource, String query, List<String> selectedDepartments)
        {
            List<Department> departments = null;

            // Default attribute or column name; only the MSSQL and MySQL branches replace it from
            // the field mapping.
            String departmentName = "Department";
            String[] fields;

            DirectorySourceType dsType;

            // Fetched for every source type, but only the CUCM branch reads it, and that branch
            // checks it for null.
            ValraNix.API.Entities.Configuration configuration = ConfigurationModel.GetInstance().GetConfiguration(configurationId);

            dsType = directorySource.DirectorySourceType;

            switch (dsType)
            {
                case DirectorySourceType.CSV:
                    String csvUploadPath = ConfigurationManager.AppSettings["RouteCSVRemote"];
                    // Path is the app-setting prefix plus the source's name plus an extension,
                    // e.g. prefix "C:\csv\" and name "dir1" give "C:\csv\dir1.csv"; a missing file
                    // raises an IOException caught below.
                    String remoteCSVPath = csvUploadPath + directorySource.RemoteCSVPath + ".csv";
                    CsvReader csv = null;

                    departments = new List<Department>();
                    try
                    {
                        using (StreamReader sr = new StreamReader(remoteCSVPath))
                        {
                            csv = new CsvReader(sr);
                            // GetRecords is lazy, so header and field errors surface while the
                            // foreach runs, inside the inner try.
                            IEnumerable<DirectoryEntryCSV> entries = csv.GetRecords<DirectoryEntryCSV>();

                            try 
                            {
                                // Skips blanks and any value equal to "Department", so a value
                                // that repeats the column name is not listed; the value is trimmed
                                // only after these checks.
                                foreach (DirectoryEntryCSV directoryEntryCSV in entries)
                                {
                                    /* validate that the department doesn't exists and
                                     * this if the department isn't blank 
                                     */
                                    if (directoryEntryCSV.department != null && !"".Equals(directoryEntryCSV.department) && !directoryEntryCSV.department.Equals(departmentName))
                                    {
                                        Department d = new Department();
                                        d.Id = directoryEntryCSV.department.Trim();
                                        d.Name = directoryEntryCSV.department.Trim();

                                        // Contains uses Department's equality, so duplicates are
                                        // skipped only as far as that type compares Id and Name.
                                        if (!departments.Contains(d))
                                        {
                                            departments.Add(d);
                                        }
                                    }
                                }
                            }
                            catch (CsvHelper.MissingFieldException mFE)
                            {
                                // A missing field stops enumeration but keeps the departments
                                // already added, so the method returns a partial list.
                                log.Error("Error while getting Department list from CSV -->" + mFE.Message + "==>" + mFE.Source);

                            }
                        }

                    }
                    catch (IOException io)
                    {
                        log.Error("IOError while getting Department list from CSV -->" + io.Message + "==>" + io.Source);
                    }
                    break;
                case DirectorySourceType.CUCM:
                    // All three values must be non-empty before any call is made; otherwise
                    // departments stays null for this source.
                    if ( configuration != null && !String.IsNullOrEmpty(configuration.CucmServer1) && !String.IsNullOrEmpty(configuration.CucmApplicationUsername) && !String.IsNullOrEmpty(configuration.CucmApplicationPassword))
                    { 
                        CallManagerService service = new CallManagerService();
                        departments = new List<Department>();

                        String ipForWebServices = configuration.IpToUseForAxlCUCM;

                        // When no AXL address is configured, the service is asked to find a
                        // working one from the three AXL servers and NAT addresses; if that also
                        // yields nothing, an empty list is returned.
                        if (string.IsNullOrWhiteSpace(ipForWebServices))
                        {
                            ipForWebServices = service.validateAxlAndCUCMConfig(
                                                                    configuration.AxlServer1, 
                                                                    configuration.AxlServer2, 
                                                                    configuration.AxlServer3, 
                                                                    configuration.AxlServiceUsername, 
                                                                    configuration.AxlServicePassword, 
                                                                    configuration.CucmNatAddress, 
                                                                    configuration.CucmNatAddress2, 
                                                                    configuration.CucmNatAddress3, 
                                                                    configuration.Id);
                        }

                        if (!string.IsNullOrWhiteSpace(ipForWebServices))
                        {
                            XmlDocument xmlDepartments = null;
                            XmlNodeList xmlNodeDepartments = null;

                            try
                            {
                                // The stored AXL password is decrypted only for this call; any
                                // failure in the request or parsing leaves xmlNodeDepartments
                                // null, so an empty list results.
                                xmlDepartments = EndUserService.Instance.GetDepartments(ipForWebServices, configuration.AxlServiceUsername, EncryptProxy.Decrypt(configuration.AxlServicePassword));
                                // Selects the lowercase "department" elements; each one's
                                // capitalised "Department" child element carries the name.
                                xmlNodeDepartments = xmlDepartments.GetElementsByTagName("department");
                            }
                            catch (Exception e)
                            {
                                log.Error("Error while getting Department list from CUCM -->" + e.Message + "==>" + e.Source);
                            }

                            if (xmlNodeDepartments != null && xmlNodeDepartments.Count > 0)
                            {
                                foreach (XmlNode xmlNodeDepartment in xmlNodeDepartments)
                                {
                                    // The try is per node, so one malformed entry is logged and
                                    // skipped without stopping the rest.
                                    try
                                    {
                                        if (!string.IsNullOrEmpty(xmlNodeDepartment.InnerXml))
                                        {
                                            // The XmlNode indexer returns the first child element
                                            // with that name or null, so a missing child becomes
                                            // an empty string and is skipped.
                                            string xmlDepartmentText = xmlNodeDepartment[departmentName] != null ? xmlNodeDepartment[departmentName].InnerText : "";

                                            if (xmlDepartmentText.Trim() != "")
                                            {
                                                Department depart = new Department(xmlDepartmentText.Trim(), xmlDepartmentText.Trim());

                                                if (!departments.Contains(depart))
                                                {
                                                    departments.Add(depart);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        log.Error("Error while getting Department list from CUCM -->" + e.Message + "==>" + e.Source);
                                    }
                                }
                            }
                        }
                    }
                    
                    break;
                case DirectorySourceType.LDAP:
                    // All four settings must be non-null; otherwise departments stays null.
                    if (directorySource.ConnectionString != null && directorySource.Username != null && directorySource.Password != null && directorySource.SearchFilter != null)
                    {
                        try
                        {
                            String decodedPass = EncryptProxy.Decrypt(directorySource.Password);
                            // The decrypted password is written back onto the passed
                            // directorySource, so the caller's object holds the decrypted value
                            // after this call.
                            directorySource.Password = decodedPass;
                            // LDAPService supplies the whole list; no trimming or de-duplication
                            // is done here.
                            departments = LDAPService.getValuesOfOneAttribute(directorySource, departmentName);
                        }catch (Exception e)
                        {
                            log.Error("Error while getting Department list from LDAP -->" + e.Message + "==>" + e.Source);
                        }
                    }


                    break;
                case DirectorySourceType.MSSQL:
                    // The field mapping is a ";;"-separated list such as
                    // "Name;;DeptDepartment;;Phone", giving three entries. A null mapping throws
                    // here, outside the try, and the exception reaches the caller.
                    fields = directorySource.FieldMapping.Split(new string[] { ";;" }, System.StringSplitOptions.None);
                    
                    for (int i = 0; i < fields.Length; i++)
                    {
                        // An entry that contains "Department" but is not exactly that word names
                        // the real column: "DeptDepartment" becomes "Dept". If several entries
                        // match, the last one wins; if none match, "Department" is kept.
                        if (fields[i].Contains("Department") && !fields[i].Equals("Department"))
                        {
                            departmentName = fields[i].Replace("Department", "");
                        }
                    }

                    // Decryption and service construction also sit outside the try, so their
                    // exceptions reach the caller.
                    String decodedPassMsSql = EncryptProxy.Decrypt(directorySource.Password);
                    MSSQLService msSqlService = new MSSQLService(directorySource.ConnectionString, directorySource.Username, decodedPassMsSql);
                    try {
                        // A selection takes precedence: when both a query and a selection are
                        // supplied, the query is ignored.
                        if(selectedDepartments != null){
                            departments = msSqlService.getListEntityDepartments(directorySource.SearchFilter, departmentName, selectedDepartments);                            
                        } else {                            
                            departments = msSqlService.getListEntityDepartments(directorySource.SearchFilter, departmentName, query);                            
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed query leaves departments null rather than empty.
                        log.Error("Error while getting Department list from MSSQL -->" + e.Message + "==>" + e.Source);
                    }
                    break;
                case DirectorySourceType.MYSQL:
                    // Same column-name derivation as the MSSQL branch, e.g. "Name;;DeptDepartment"
                    // yields the column "Dept".
                    fields = directorySource.FieldMapping.Split(new string[] { ";;" }, System.StringSplitOptions.None);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (fields[i].Contains("Department") && !fields[i].Equals("Department"))
                        {
                            departmentName = fields[i].Replace("Department", "");
                        }
                    }

                    String decodedPassMySql = EncryptProxy.Decrypt(directorySource.Password);
                    MySQLService mySqlService = new MySQLService(directorySource.ConnectionString, directorySource.Username, decodedPassMySql);
                    try {
                        // As with MSSQL, the selection wins over the query when both are present.
                        if(selectedDepartments != null){
                            departments = mySqlService.getListEntityDepartments(directorySource.SearchFilter, departmentName, selectedDepartments);                            
                        } else {                            
                            departments = mySqlService.getListEntityDepartments(directorySource.SearchFilter, departmentName, query);                            
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Error while getting Department list from MySQL -->" + e.Message + "==>" + e.Source);
                    }
                    break;
                case DirectorySourceType.UDS: 
                    departments = new List<Department>();
                    // Appends a fixed suffix to the configured UDS base URL; the base must already
                    // end with whatever separator the endpoint expects.
                    String url = directorySource.UDSUrl + "eptList";
                    String xmlString = HttpService.Request(url, "GET", null);
                    XmlDocument root = new XmlDocument();
                    // The request and XML parsing are outside the try, so a failed request or
                    // malformed XML throws to the caller.
                    root.LoadXml(xmlString);
                    // Converts the XML to JSON so that the end users can be walked as JObject and
                    // JArray tokens.
                    String endUsersJson = JsonConvert.SerializeXmlNode(root);
                    JObject endUsersDocument = JObject.Parse(endUsersJson);
                    // Checks each level of the path, so a response without endUsers or endUser
                    // entries returns an empty list.
                    if (endUsersDocument != null && endUsersDocument["endUsers"] != null && endUsersDocument["endUsers"]["endUser"] != null)
                    {
                        try
                        {
                            // one end user is converted to an object, several to an array
                            foreach (JToken item in endUsersDocument["endUsers"]["endUser"] as JArray ?? new JArray(endUsersDocument["endUsers"]["endUser"]))
                            {
                                // If an entry is not a JSON object, this cast throws, and the
                                // catch below ends the whole loop with the departments gathered so
                                // far.
                                JObject endUser = (JObject)item;
                                // Uses the default "Department" key; if an entry lacks it,
                                // ToString on the null token throws, and the loop stops with a
                                // partial list.
                                string xmlDepartmentText = endUser[departmentName].ToString();

                                if (xmlDepartmentText != null && !xmlDepartmentText.Trim().Equals(""))
                                {
                                    Department department = new Department();
                                    department.Id = xmlDepartmentText.Trim();
                                    department.Name = xmlDepartmentText.Trim();

                                    // De-duplicates by Department equality, as in the CSV and CUCM
                                    // branches.
                                    if (!departments.Contains(department)){
                                        departments.Add(department);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                            log.Error("Error while getting Department list from UDS -->" + e.Message + "==>" + e.Source);
                        }
                    }
                    break;

            }


            // May be null, empty or partial depending on the branch and where it failed, as
            // described above.
            return departments;
        }
    }
}
