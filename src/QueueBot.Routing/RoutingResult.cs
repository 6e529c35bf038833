/*
 * Defines six routing outcomes with fixed integer values, from zero for successful routing through
 * five.
 */
using System.Collections.Concurrent;

namespace QueueBot.Routing
{
    public enum RoutingResult
    {
        RoutedSuccessfully = 0,
        SessionTimedOut = 1,
        RoutingError = 2,
        NoExpertsAvailable = 3,
        NoEndpointsAvailable = 4,
        InvalidAgent = 5
    }
}
