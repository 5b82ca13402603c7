namespace ValraNix.API.Entities
{
    /// <summary>
    /// One directory entry: a row of a directory CSV file (read by header name with CsvHelper in DepartmentModel)
    /// or an LDAP entry mapped by LDAPService.getDataMappedFields.
    /// </summary>
    public class DirectoryEntryCSV
    {
        private string _firstname;
        private string _lastname;
        private string _title;
        private string _mailid;
        private string _department;
        private string _homephone;
        private string _mobile;
        private string _telephonenumber;

        /// <summary>
        /// The property names are the CSV header names CsvHelper matches, so renaming one stops
        /// that column from being read.
        /// </summary>
        public string firstname { get => _firstname; set => _firstname = value; }
        public string lastname { get => _lastname; set => _lastname = value; }
        public string title { get => _title; set => _title = value; }
        public string mailid { get => _mailid; set => _mailid = value; }
        public string department { get => _department; set => _department = value; }
        public string homephone { get => _homephone; set => _homephone = value; }
        public string mobile { get => _mobile; set => _mobile = value; }
        /// <summary>
        /// Phone numbers are strings, so leading zeros and a leading "+" are kept.
        /// </summary>
        public string telephonenumber { get => _telephonenumber; set => _telephonenumber = value; }
    }
}
