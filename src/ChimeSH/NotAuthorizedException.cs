using System;

namespace ChimeSH
{
    /// <summary>The signed-in user has no access (e.g. no directory access token could be had for the user).</summary>
    public class NotAuthorizedException : Exception
    {
        /// <summary>
        /// Only the message is kept; there is no inner exception.
        /// </summary>
        public NotAuthorizedException(string message)
            : base(message)
        {
        }
    }
}
