// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public IList<string> Urls { get; } = new List<string>();
    }
}
