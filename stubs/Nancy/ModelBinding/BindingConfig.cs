// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
namespace Nancy.ModelBinding
{
    public class BindingConfig
    {
        public static readonly BindingConfig Default = new BindingConfig();
    }
}
