using DBMapper;

namespace Claiming
{
    /// <summary>
    /// A claim task for one service line, bulk-inserted into kdcbilling.task.
    /// </summary>
    public class CTask : CMN.Record
    {
        public enum Types
        {
            CLAIM
        }

        public Types Type { get; set; }
        public int Sort { get; set; }
        public string Provider { get; set; }
        public string Medicaid { get; set; }
        public DTime ServiceDate { get; set; }
        public int ServiceLineId { get; set; }
        public string Text { get; set; }
        public DTime CreateTime { get; set; }
    }

    /// <summary>
    /// A task as the claim status views list it; those views take no members yet.
    /// </summary>
    public class BTask
    {
    }
}
