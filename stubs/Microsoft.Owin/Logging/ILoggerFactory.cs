// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
namespace Microsoft.Owin.Logging
{
    public interface ILoggerFactory
    {
        ILogger Create(string name);
    }
}
