/*
 * Two small data holders: one pairs an id with a status flag, the other holds only a flag.
 */
namespace ChimeSH.Model.Admin
{
    public class VirtualAgentStatusModel
    {
        public int vaid { get; set; }
        public bool setStatus { get; set; }
    }

    public class VirtualAgentGlobalModel
    {
        public bool setStatus { get; set; }
    }
}
