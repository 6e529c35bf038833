using ChimeSH.Model.Common;

namespace ChimeSH.Model.Utility
{
    /// <summary>
    /// Names one expert within one queue; both IDs are zero unless set.
    /// </summary>
    public class EnableDisableAgentModel
    {
        public int queueId { get; set; }

        public int expertId { get; set; }
    }
}
