namespace Chime.Enums
{
    /// <summary>
    /// How the routing tags show on the landing page, stored as an int in Queue.LandingPageRoutingTagDisplay.
    /// The code names no value.
    /// </summary>
    public enum RoutingTagDisplay
    {
    }
}
