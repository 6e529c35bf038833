// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
using System;

namespace AdaptiveCards;

public class AdaptiveSerializationException : Exception
{
    public AdaptiveSerializationException(string message, Exception innerException = null)
        : base(message, innerException)
    {
    }
}
