// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>A page of groups.</summary>
    public interface IGraphServiceGroupsCollectionPage : ICollectionPage<Group>
    {
    }
}
