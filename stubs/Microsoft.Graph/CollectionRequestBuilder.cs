// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System;

namespace Microsoft.Graph
{
    /// <summary>The path of a collection; <c>[id]</c> gives the path of one of its items.</summary>
    public class CollectionRequestBuilder<T, TItem> : RequestBuilder where TItem : RequestBuilder
    {
        public CollectionRequestBuilder(string requestUrl, GraphServiceClient client)
            : base(requestUrl, client)
        {
        }

        public TItem this[string id] => (TItem)Activator.CreateInstance(typeof(TItem), AppendSegmentToRequestUrl(id), Client);

        public CollectionRequest<T, CollectionPage<T>> Request()
        {
            return new CollectionRequest<T, CollectionPage<T>>(RequestUrl, Client);
        }
    }
}
