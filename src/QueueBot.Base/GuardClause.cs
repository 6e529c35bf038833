using System;

namespace QueueBot.Base
{
    /// <summary>
    /// The checks of <see cref="Guard"/>.
    /// </summary>
    public class GuardClause
    {
        /// <summary>
        /// Returns the input so the check can sit inline in an assignment.
        /// </summary>
        public T Null<T>(T input, string parameterName) where T : class
        {
            return input ?? throw new ArgumentNullException(parameterName);
        }
    }
}
