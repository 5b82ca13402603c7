/*
 * Per-day counters for an operator and group: calls, parked, transferred, hold and consult, plus
 * an average hold value. They are mapped to MongoDB documents through a BsonElement attribute on
 * each property. Every member is a plain get/set pair, so any totals or averages are worked out by
 * whoever fills the record.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;

namespace ValraNix.API.Entities.Reporting
{
  // Stored under the member names themselves: NumberOfCallsDoneModel matches and sums these elements by name in
  // its aggregation stages, which the driver passes on as written.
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
    /// <summary>
    /// Unlike the int counters this is a double, and nothing in this class derives it from Hold or
    /// Calls, so the writer of the record must keep the two consistent.
    /// </summary>
    private double _avghold; 

    /// <summary>
    /// Under the driver's default DateTime handling, the value is saved as UTC and read back with
    /// Kind Utc, so how callers set Day decides which calendar day a record groups under.
    /// </summary>
    [BsonElement("Day")]
    public DateTime Day
    {
      get {
        return _day;
      }
      set {
          _day = value;
      }
    }

    [BsonElement("OperatorId")]
    public string OperatorId
    {
      get {
          return _operatorid;
      }
      set {
          _operatorid = value;
      }
    }

    [BsonElement("GroupId")]
    public string GroupId
    {
      get {
          return _groupid;
      }
      set {
          _groupid = value;
      }
    }

    /// <summary>
    /// The attribute fixes the stored name, so renaming the C# property leaves existing documents
    /// and the aggregation's field references valid, while changing the string breaks both.
    /// </summary>
    [BsonElement("Calls")]
    public int Calls
    {
      get {
        return _calls;
      }
      set {
          _calls = value;
      }
    }

    [BsonElement("Parked")]
    public int Parked
    {
      get {
        return _parked;
      }
      set {
          _parked = value;
      }
    }

    [BsonElement("Transferred")]
    public int Transferred
    {
      get {
        return _transferred;
      }
      set {
          _transferred = value;
      }
    }

    [BsonElement("Hold")]
    public int Hold
    {
      get {
          return _hold;
      }
      set {
          _hold = value;
      }
    }

    [BsonElement("Consult")]
    public int Consult
    {
      get {
        return _consult;
      }
      set {
          _consult = value;
      }
    }

    [BsonElement("AvgHold")]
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
