/*
 * Lists the operators counted as logged in, together with a total. TotalAmount is set apart from
 * the list, so nothing keeps it equal to the list's Count, and the list stays null until assigned.
 */
using System.Collections.Generic;

namespace ValraNix.API.Entities.Reporting
{
    public class ReportLoggedInUsers
    {
        private List<LoggedOperator> _loggedInOperators;
        private int _totalAmount;

        public List<LoggedOperator> LoggedInOperators 
        {
            get { return _loggedInOperators; }
            set { _loggedInOperators = value; } 
        }

        public int TotalAmount
        {
            get { return _totalAmount;  }
            set { _totalAmount = value;  }
        }
    }
}
