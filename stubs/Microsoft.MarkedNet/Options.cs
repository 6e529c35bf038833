// Stand-in for the Microsoft.MarkedNet package (not served here): only the members Chime calls.
namespace Microsoft.MarkedNet
{
    public class Options
    {
        /// <summary>Raw HTML in the markdown is escaped instead of passed through.</summary>
        public bool Sanitize { get; set; }
    }
}
