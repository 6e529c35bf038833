// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
namespace RazorEngine.Text
{
    public class RawString
    {
        private readonly string _value;

        public RawString(string value)
        {
            _value = value;
        }

        public override string ToString() => _value;
    }
}
