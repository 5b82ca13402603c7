/*
 * Holds one extension's call statistics: the number of calls and the average and maximum talk
 * time.
 */
namespace ValraNix.API.Entities.Reporting
{
    public class NumberByExtension
    {
        string extension;
        //Montos
        int totalCalls;
        /// <summary>
        /// The talk-time figures are plain doubles, with no unit or rounding set here.
        /// </summary>
        double totalAvgTalkTime;
        double totalMaxTalkTime;

        public string Extension { get => extension; set => extension = value; }
        public int TotalCalls { get => totalCalls; set => totalCalls = value; }
        public double TotalAvgTalkTime { get => totalAvgTalkTime; set => totalAvgTalkTime = value; }
        public double TotalMaxTalkTime { get => totalMaxTalkTime; set => totalMaxTalkTime = value; }
    }
}
