namespace Chime.Enums
{
    /// <summary>
    /// A queue's automatic deflection mode, stored as an int in Queue.AutoDeflectionMode.
    /// The code names no mode.
    /// </summary>
    public enum DeflectionMode
    {
    }
}
