// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace Nancy
{
    public class NancyContext
    {
        public Request Request { get; set; }

        /// <summary>The route parameters of the matched route.</summary>
        public dynamic Parameters { get; set; } = new DynamicDictionary();

        public IDictionary<string, object> Items { get; } = new Dictionary<string, object>();

        public DynamicDictionary ViewBag { get; } = new DynamicDictionary();
    }
}
