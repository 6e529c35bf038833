// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>A version of a Teams app.</summary>
    public class TeamsAppDefinition : Entity
    {
        public string DisplayName { get; set; }

        public string Version { get; set; }
    }
}
