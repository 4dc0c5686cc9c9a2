namespace TELBELIA.DomainModel.Billing
{
    /// <summary>
    /// Units of one department in one month; MonthId is year * 100 + month, e.g. 202401.
    /// </summary>
    public class UnitsStatisticRecord
    {
        public string Department { get; set; }
        public int MonthId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public decimal Units { get; set; }
    }
}
