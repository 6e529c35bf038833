using System.Threading.Tasks;

namespace ChimeSH.Model.Admin
{
    /// <summary>Checks a dispatcher's (bot's) credentials against its platform; the result is an error text, or empty when they work.</summary>
    public interface IDispatcherValidator
    {
        /// <summary>
        /// Asynchronous, because checking the credentials means a call to the dispatcher's
        /// platform.
        /// </summary>
        Task<string> Validate();
    }
}
