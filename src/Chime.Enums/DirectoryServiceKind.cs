namespace Chime.Enums
{
    /// <summary>
    /// The directory service Chime uses (ChimeSettings.Directory.AuthenticationType).
    /// Only Microsoft Graph is supported; GraphAPI is the same value.
    /// </summary>
    public enum DirectoryServiceKind
    {
        Graph = 0,
        GraphAPI = Graph
    }
}
