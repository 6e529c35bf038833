// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Threading.Tasks;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Builder
{
    /// <summary>Runs the branch for requests under the path (moving the path to PathBase), the rest goes on.</summary>
    internal class MapMiddleware : OwinMiddleware
    {
        private readonly string _path;
        private readonly AppFunc _branch;

        public MapMiddleware(OwinMiddleware next, string path, AppFunc branch)
            : base(next)
        {
            _path = path.TrimEnd('/');
            _branch = branch;
        }

        public override async Task Invoke(IOwinContext context)
        {
            var path = context.Request.Path.ToString();
            if (!path.StartsWith(_path, StringComparison.OrdinalIgnoreCase) || (path.Length > _path.Length && path[_path.Length] != '/'))
            {
                await Next.Invoke(context);
                return;
            }
            var pathBase = context.Request.PathBase;
            context.Request.PathBase = new PathString(pathBase + path.Substring(0, _path.Length));
            context.Request.Path = new PathString(path.Substring(_path.Length));
            try
            {
                await _branch(context.Environment);
            }
            finally
            {
                context.Request.PathBase = pathBase;
                context.Request.Path = new PathString(path);
            }
        }
    }
}
