// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>Adds the credentials to each Graph request before it is sent.</summary>
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }
}
