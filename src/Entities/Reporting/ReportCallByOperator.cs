/*
 * Row of a per-operator call report: operator id and name, start time, duration, remote info and
 * direction, plus a CreatedOn stamp.
 */
using System;


namespace ValraNix.API.Entities.Reporting
{
  public class ReportCallByOperator : BaseEntity
  {
    private string _operatorid;
    private string _operator;
    private DateTime _startattime;
    private double _duration;
    private string _remoteinfo;
    /// <summary>
    /// Free text; no set of allowed direction values is enforced here.
    /// </summary>
    private string _direction;
    /// <summary>
    /// Set to local DateTime.Now when the object is built, not when it is saved; any later
    /// assignment to CreatedOn replaces it.
    /// </summary>
    private DateTime _createdOn = DateTime.Now;

    public string OperatorId
    {
      get {
          return _operatorid;
      }
      set {
          _operatorid = value;
      }
    }

    public string Operator
    {
      get {
          return _operator;
      }
      set {
          _operator = value;
      }
    }

    public DateTime CreatedOn
    {
      get {
          return _createdOn;
      }
      set {
          _createdOn = value;
      }
    }

    public DateTime StartAtTime
    {
      get {
          return _startattime;
      }
      set {
          _startattime = value;
      }
    }

    public double Duration
    {
      get {
          return _duration;
      }
      set {
        _duration = value;
      }
    }

    public string RemoteInfo
    {
      get {
          return _remoteinfo;
      }
      set {
        _remoteinfo = value;
      }
    }

    public string Direction
    {
      get {
          return _direction;
      }
      set {
        _direction = value;
      }
    }
  }
}
