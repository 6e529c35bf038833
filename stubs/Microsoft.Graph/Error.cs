// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
namespace Microsoft.Graph
{
    /// <summary>The error object of a Graph error response.</summary>
    public class Error
    {
        public string Code { get; set; }

        public string Message { get; set; }

        public override string ToString()
        {
            return $"Code: {Code}\nMessage: {Message}";
        }
    }
}
