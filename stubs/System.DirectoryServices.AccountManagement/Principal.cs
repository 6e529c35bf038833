// Stand-in for System.DirectoryServices.AccountManagement (Mono has none): only the members Chime calls.
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>An account or group, known by its security identifier.</summary>
    public class Principal
    {
        internal Principal(SecurityIdentifier sid)
        {
            Sid = sid;
        }

        public SecurityIdentifier Sid { get; }
    }
}
