// Stand-in for System.DirectoryServices.AccountManagement (Mono has none): only the members Chime calls, for the
// Unix account the program runs under (from /proc/self/status and /etc/shadow). Unix ids become SIDs as Samba maps
// them (S-1-22-1-uid, S-1-22-2-gid); the root group stands for the built-in Administrators.
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public class UserPrincipal : Principal
    {
        private readonly string _name;

        private UserPrincipal(string name, string uid) : base(new SecurityIdentifier("S-1-22-1-" + uid))
        {
            _name = name;
        }

        /// <summary>The account the program runs under.</summary>
        public static UserPrincipal Current => new UserPrincipal(Environment.UserName, Status("Uid:")[0]);

        /// <summary>False once the account's expiry date in /etc/shadow has passed; true when it has none or the file can't be read.</summary>
        public bool? Enabled
        {
            get
            {
                string[] entry = null;
                try
                {
                    entry = File.ReadAllLines("/etc/shadow").Select(l => l.Split(':')).FirstOrDefault(f => f[0] == _name);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }

                return entry == null || entry.Length < 8 || entry[7].Length == 0
                    || DateTime.UtcNow < new DateTime(1970, 1, 1).AddDays(int.Parse(entry[7]));
            }
        }

        /// <summary>The account's Unix groups (primary and supplementary).</summary>
        public PrincipalSearchResult<Principal> GetAuthorizationGroups()
        {
            var gids = Status("Gid:").Take(1).Concat(Status("Groups:")).Distinct();
            return new PrincipalSearchResult<Principal>(gids.Select(gid => new Principal(gid == "0"
                ? new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
                : new SecurityIdentifier("S-1-22-2-" + gid))).ToList());
        }

        private static string[] Status(string field)
        {
            var line = File.ReadAllLines("/proc/self/status").First(l => l.StartsWith(field));
            return line.Substring(field.Length).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
