using System;

namespace ValraNix.API.Entities.Reporting
{
  public class NumberOfCallsDone : BaseEntity
  {
    private DateTime _day;
    private string _operatorid;
    private string _groupid;
    private int _calls;
    private int _parked;
    private int _transferred;
    private int _hold;
    private int _consult;
    private double _avghold; 

    public DateTime Day
    {
      get {
        return _day;
      }
      set {
          _day = value;
      }
    }

    public string OperatorId
    {
      get {
          return _operatorid;
      }
      set {
          _operatorid = value;
      }
    }

    public string GroupId
    {
      get {
          return _groupid;
      }
      set {
          _groupid = value;
      }
    }

    public int Calls
    {
      get {
        return _calls;
      }
      set {
          _calls = value;
      }
    }

    public int Parked
    {
      get {
        return _parked;
      }
      set {
          _parked = value;
      }
    }

    public int Transferred
    {
      get {
        return _transferred;
      }
      set {
          _transferred = value;
      }
    }

    public int Hold
    {
      get {
          return _hold;
      }
      set {
          _hold = value;
      }
    }

    public int Consult
    {
      get {
        return _consult;
      }
      set {
          _consult = value;
      }
    }

    public double AvgHold
    {
      get {
          return _avghold;
      }
      set {
        _avghold = value;
      }
    }
  }
}
