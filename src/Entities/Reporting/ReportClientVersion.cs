/*
 * Pairs a client version string with a count; both are plain settable values that default to null
 * and zero.
 */
namespace ValraNix.API.Entities.Reporting
{
    public class ReportClientVersion
    {
        private string _version;
        private int _count;
        public string version 
        { 
            get {  return _version; }
            set {_version = value; } 
        }
        public int count 
        {
            get {  return _count;}
            set { _count = value; }
        }
    }
}
