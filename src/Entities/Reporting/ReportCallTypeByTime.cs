/*
 * Holds one time label with an integer amount, as a plain settable pair that does no parsing of
 * the label.
 */
namespace ValraNix.API.Entities.Reporting
{
    public class ReportCallTypeByTime
    {
        private string _time;
        private int _amount;
        public string time
        {
            get { return _time; }
            set { _time = value; }
        }
        public int amount
        {
            get { return _amount; }
            set { _amount = value; }
        }
    }
}
