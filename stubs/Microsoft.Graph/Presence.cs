// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>The presence of a user.</summary>
    public class Presence : Entity
    {
        public string Availability { get; set; }
    }
}
