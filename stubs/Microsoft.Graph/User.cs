// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>A directory user.</summary>
    public class User : DirectoryObject
    {
        public string DisplayName { get; set; }

        public string GivenName { get; set; }

        public string Surname { get; set; }

        public string Mail { get; set; }

        public string UserPrincipalName { get; set; }
    }
}
