// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    /// <summary>The items of a collection response ("value"), its @odata.nextLink as the next request, and its other properties.</summary>
    public class CollectionPage<T> : List<T>, ICollectionPage<T>
    {
        public IList<T> CurrentPage => this;

        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();

        public CollectionRequest<T, CollectionPage<T>> NextPageRequest { get; set; }

        internal static TPage Read<TPage>(JObject json, GraphServiceClient client) where TPage : CollectionPage<T>, new()
        {
            var page = new TPage();
            foreach (var property in json?.Properties() ?? new JProperty[0])
            {
                if (property.Name == "value")
                {
                    page.AddRange(property.Value.ToObject<List<T>>(JsonSerializer.Create(BaseRequest.Settings)));
                }
                else if (property.Name == "@odata.nextLink")
                {
                    page.NextPageRequest = new CollectionRequest<T, CollectionPage<T>>((string)property.Value, client);
                }
                else
                {
                    page.AdditionalData[property.Name] = property.Value;
                }
            }

            return page;
        }
    }
}
