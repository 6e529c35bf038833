// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
using System;
using RazorEngine.Configuration;

namespace RazorEngine.Templating
{
    /// <summary>
    /// Creates an engine from the configuration the creator makes. Mono has no code-access security (nor
    /// Evidence.GetHostEvidence, which the sandbox factories call), so templates run in the calling domain.
    /// </summary>
    public static class IsolatedRazorEngineService
    {
        public interface IConfigCreator
        {
            ITemplateServiceConfiguration CreateConfiguration();
        }

        public static IRazorEngineService Create(IConfigCreator configCreator, Func<AppDomain> appDomainFactory)
            => RazorEngineService.Create(configCreator.CreateConfiguration());
    }
}
