/*
 * Wraps a list of abandoned calls; the constructor starts it empty, so readers see null only if a
 * caller assigns null.
 */
using System.Collections.Generic;

namespace ValraNix.API.Entities.Reporting
{
  public class ReportAbandonedCall
  {
    private List<AbandonedCall> _abandonedCalls;

    public ReportAbandonedCall()
    {
      AbandonedCalls = new List<AbandonedCall>();
    }

    public List<AbandonedCall> AbandonedCalls
    {
        get {
            return _abandonedCalls;
        }
        set {
          _abandonedCalls = value;
        }
    }
  }
}
