// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
namespace Microsoft.AspNet.SignalR.Configuration
{
    public interface IConfigurationManager
    {
        /// <summary>How many messages are kept for a connection that has not fetched them.</summary>
        int DefaultMessageBufferSize { get; set; }
    }
}
