namespace Chime.Enums
{
    /// <summary>
    /// Role levels that are compared with a <see cref="MaxRolePermissions"/>.
    /// </summary>
    public static class ObjectRole
    {
        /// <summary>A supervisor: a read-write manager of the queue, or an administrator.</summary>
        public const MaxRolePermissions SUPER = MaxRolePermissions.RWManager;
    }
}
