namespace Chime.Enums
{
    /// <summary>
    /// The highest role a user has, globally or in one queue (see ChimeRoleProvider):
    /// None &lt; Expert (agent) &lt; ROManager (read-only manager) &lt; RWManager (read-write manager) &lt; Admin.
    /// Callers compare the levels with &lt; and &gt;=. The other names are aliases the callers use for the same levels.
    /// </summary>
    /// <remarks>
    /// In each group the canonical name stands where Enum.ToString finds it, so that ToString gives it. Keep the order.
    /// </remarks>
    public enum MaxRolePermissions
    {
        None = 0,

        /// <summary>An agent of the queue.</summary>
        Agent = Expert,
        AgentLevel = Expert,
        Contributor = Expert,
        Expert = 1,
        Seeker = Expert,
        READONLY = Expert,

        /// <summary>A read-only manager (reviewer) of the queue.</summary>
        RO = ROManager,
        Reviewer = ROManager,
        ROManager = 2,
        Reader = ROManager,
        CHAT = ROManager,

        /// <summary>A read-write manager of the queue.</summary>
        Manager = RWManager,
        Manage = RWManager,
        ReadWrite = RWManager,
        Editor = RWManager,
        QueueAdmin = RWManager,
        QUEUE_ADMIN = RWManager,
        SystemAdmin = RWManager,
        RWManager = 3,
        QueueConfigure = RWManager,
        QueueEdit = RWManager,
        EditFull = RWManager,
        CanManageQueue = RWManager,
        Create = RWManager,
        Advanced = RWManager,
        Chime = RWManager,
        Responder = RWManager,
        ReportViewer = RWManager,
        AlertAdmin = RWManager,
        View = RWManager,

        /// <summary>A Chime administrator.</summary>
        Administrator = Admin,
        ADMIN = Admin,
        BasicAdmin = Admin,
        Admin = 4,
        SuperAdmin = Admin,
        Assign = Admin,
        ApiKeys = Admin,
        EditUsers = Admin
    }
}
