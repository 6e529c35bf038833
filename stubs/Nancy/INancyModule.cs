// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;

namespace Nancy
{
    public interface INancyModule
    {
        NancyContext Context { get; set; }

        NancyModule.ViewRenderer View { get; }

        /// <summary>Hooks run before the matched route; the first response one returns is sent instead.</summary>
        IList<Func<NancyContext, Response>> Before { get; }
    }
}
