using System;

namespace AXLAPI
{
    /// <summary>
    /// CUCM answered an AXL request with a SOAP fault (or with something that is not an AXL answer).
    /// </summary>
    public class AXLException : Exception
    {
        public AXLException(string message) : base(message)
        {
        }

        public AXLException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
