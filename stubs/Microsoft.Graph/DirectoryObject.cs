// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>A directory object (a user or a group as a group member).</summary>
    public class DirectoryObject : Entity
    {
    }
}
