// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>A channel of a team.</summary>
    public class Channel : Entity
    {
        public string DisplayName { get; set; }
    }
}
