// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
namespace AdaptiveCards;

public class AdaptiveWarning
{
    public AdaptiveWarning(string code, string message)
    {
        Code = code;
        Message = message;
    }

    public string Code { get; }

    public string Message { get; }
}
