/*
 * Plain holder that pairs a granularity label and a web call type with a call duration; its
 * setters store values unchecked and add no logic.
 */
namespace ValraNix.API.Entities.Reporting
{
  public class CallTypeInGranularity
  {
    private int _id;
    /// <summary>
    /// Kept as free text; nothing in this class restricts or parses its format.
    /// </summary>
    private string _granularity;
    private WebCallType _calltype;
    private double _callduration;
    public int Id
    {
      get
      {
        return _id;
      }
      set
      {
        _id = value;
      }
    }

    public string Granularity
    {
      get
      {
        return _granularity;
      }
      set
      {
        _granularity = value;
      }
    }

    public WebCallType CallType
    {
      get
      {
        return _calltype;
      }
      set
      {
        _calltype = value;
      }
    }

    public double CallDuration
    {
      get
      {
        return _callduration;
      }
      set
      {
        _callduration = value;
      }
    }

    
  }
}
