// Stand-in for Microsoft.AspNet.Cors (System.Web.Cors, not served here), which the Katana CORS middleware uses:
// only the members Chime calls.
using System.Collections.Generic;

namespace System.Web.Cors
{
    /// <summary>The origins, methods and headers a cross-origin request may use.</summary>
    public class CorsPolicy
    {
        public bool AllowAnyHeader { get; set; }

        public bool AllowAnyMethod { get; set; }

        public bool AllowAnyOrigin { get; set; }

        public bool SupportsCredentials { get; set; }

        public IList<string> Origins { get; } = new List<string>();
    }
}
