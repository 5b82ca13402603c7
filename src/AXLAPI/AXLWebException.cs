using System;

namespace AXLAPI
{
    /// <summary>
    /// The AXL request did not get an AXL answer: connection refused or reset, timeout, TLS failure,
    /// or an HTTP error status without a SOAP fault (401 for a wrong user or password, 404, 503).
    /// It is an AXLException, so AxlService.GetValidCucm moves on to the next server on it too.
    /// </summary>
    public class AXLWebException : AXLException
    {
        public AXLWebException(string message) : base(message)
        {
        }

        public AXLWebException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
