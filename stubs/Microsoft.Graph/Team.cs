// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>A team.</summary>
    public class Team : Entity
    {
    }
}
