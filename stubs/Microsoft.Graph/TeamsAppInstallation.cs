// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>An app installed in a team.</summary>
    public class TeamsAppInstallation : Entity
    {
        public TeamsApp TeamsApp { get; set; }

        public TeamsAppDefinition TeamsAppDefinition { get; set; }
    }
}
