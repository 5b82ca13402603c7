/*
 * Pairs a transferred number with an integer count, as one row of a report.
 */
namespace ValraNix.API.Entities.Reporting
{
    public class ReportTopTransferredCalls
    {
        string transferredNumber;
        int amount;

        public string TransferredNumber { get => transferredNumber; set => transferredNumber = value; }
        public int Amount { get => amount; set => amount = value; }
    }
}
