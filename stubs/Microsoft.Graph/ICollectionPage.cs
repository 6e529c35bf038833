// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace Microsoft.Graph
{
    /// <summary>One page of a collection response; <see cref="NextPageRequest"/> is null on the last page.</summary>
    public interface ICollectionPage<T> : IList<T>
    {
        IList<T> CurrentPage { get; }

        IDictionary<string, object> AdditionalData { get; set; }

        CollectionRequest<T, CollectionPage<T>> NextPageRequest { get; }
    }
}
