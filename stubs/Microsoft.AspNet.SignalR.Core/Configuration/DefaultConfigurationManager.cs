// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
namespace Microsoft.AspNet.SignalR.Configuration
{
    internal class DefaultConfigurationManager : IConfigurationManager
    {
        public int DefaultMessageBufferSize { get; set; } = 1000;
    }
}
