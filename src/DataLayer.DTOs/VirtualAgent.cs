using DataLayer.Data;

namespace DataLayer.DTOs
{
    /// <summary>
    /// Class <c>ChimeVirtualAgent</c> models a C# ChimeVirtualAgent as it appears on Chime.
    /// </summary>
    public class ChimeVirtualAgent
    {
        /// <summary>
        /// 	the virtual agent's id
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        ///		name for the virtual agent
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        ///		description for the virtual agent
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        ///		the virtual agent's version
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        ///		the virtual agent's filename
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        ///		the virtual agent's author
        /// </summary>
        public string Author { get; set; }

        /// <summary>
        ///		the virtual agent's type
        /// </summary>
        public VirtualAgentType Type { get; set; }

        /// <summary>
        ///		the virtual agent's timeout length in minutes
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        ///		if the virtual agent is enabled or not.
        /// </summary>
        public bool Enable { get; set; }


        /// <summary> default constructor for <c>ChimeVirtualAgent</c></summary>
        public ChimeVirtualAgent() { }

        /// <summary> constructor for <c>ChimeVirtualAgent</c> which creates a virtual agent given a <c>VirtualAgent</c>.</summary>
        /// <param name="v">VirtualAgent input. The object that this will be created from</param>
        public ChimeVirtualAgent(VirtualAgent v)
        {
            // Plain field copy used for editing a single agent. Unlike the table row, it does not
            // touch FileName beyond copying it.
            ID = v.ID;
            Name = v.Name;
            Description = v.Description;
            Version = v.Version;
            FileName = v.FileName;
            Author = v.Author;
            // The cast does no range check. A stored value with no matching VirtualAgentType
            // member passes through as an undefined enum value.
            Type = (VirtualAgentType) v.Type;
            Timeout = v.Timeout;
            Enable = v.Enable;
        }
    }

    /// <summary> <c>ChimeVirtualAgentTable</c> is the object that forms the rows of the virtual agents on the site.</summary>
    public class ChimeVirtualAgentTable
    {

        /// <summary> constructor for <c>ChimeVirtualAgentTable</c></summary>
        /// <param name="v">VirtualAgent input. The object that this will be created from</param>
        public ChimeVirtualAgentTable(VirtualAgent v)
        {
            ID = v.ID;
            Name = v.Name;
            Description = v.Description;
            Version = v.Version;
            FileName = v.FileName;
            Author = v.Author;
            // Same unchecked cast as in ChimeVirtualAgent.
            Type = (VirtualAgentType)v.Type;
            Timeout = v.Timeout;
            // Any non-empty file name counts as found, even whitespace. A null FileName throws
            // here, because Equals is called on it.
            ExtensionFound = !v.FileName.Equals("");
            Enable = v.Enable;
            // Status repeats Enable and ID so the row carries its own id beside the flag. Both
            // values come from v.Enable, so Status and Enable agree only until one of them is
            // changed.
            Status = new ChimeVirtualAgentStatus()
            {
                status = v.Enable,
                ID = v.ID
            };
        }

        /// <summary> the virtual agent's id</summary>
        public int ID { get; set; }
        /// <summary> the virtual agent's name</summary>
        public string Name { get; set; }
        /// <summary> the virtual agent's description</summary>
        public string Description { get; set; }
        /// <summary> the virtual agent's version</summary>
        public string Version { get; set; }
        /// <summary> the virtual agent's filename</summary>
        public string FileName { get; set; }
        /// <summary> the virtual agent's author</summary>
        public string Author { get; set; }
        /// <summary> the virtual agent's type</summary>
        public VirtualAgentType Type { get; set; }
        /// <summary> the virtual agent's timeout length in minutes</summary>
        public int Timeout { get; set; }
        /// <summary> if the virtual agent extension has been found</summary>
        public bool ExtensionFound { get; set; }
        /// <summary> if the virtual agent extension is enabled</summary>
        public bool Enable { get; set; }
        /// <summary> the enable status of the virtual agent on the table</summary>
        public ChimeVirtualAgentStatus Status { get; set; }

    }

    /// <summary> <c>ChimeVirtualAgentStatus</c> models the enable status of a virtual agent.</summary>
    public class ChimeVirtualAgentStatus
    {

        /// <summary> the virtual agent's id</summary>
        public int ID { get; set; }

        /// <summary> the virtual agent's enable status</summary>
        public bool status { get; set; }

        /// <summary> default constructor for <c>ChimeVirtualAgentStatus</c></summary>
        public ChimeVirtualAgentStatus() { }
    }
}
