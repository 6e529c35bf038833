// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using Nancy.ErrorHandling;

namespace Nancy.Security
{
    public static class ModuleSecurity
    {
        /// <summary>
        /// For security checks: called while a module is built (no context yet), adds the hook to the module's Before
        /// hooks; called inside a route, runs it now and ends the route with its response if it gives one.
        /// </summary>
        public static void AddBeforeHookOrExecute(this INancyModule module, Func<NancyContext, Response> hook)
        {
            if (module.Context == null)
            {
                module.Before.Add(hook);
                return;
            }
            var response = hook(module.Context);
            if (response != null)
            {
                throw new RouteExecutionEarlyExitException(response);
            }
        }
    }
}
