// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>An app of the Teams app catalog.</summary>
    public class TeamsApp : Entity
    {
        public string ExternalId { get; set; }

        public string DisplayName { get; set; }

        public CollectionPage<TeamsAppDefinition> AppDefinitions { get; set; }
    }
}
