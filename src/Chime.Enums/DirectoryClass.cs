namespace Chime.Enums
{
    /// <summary>
    /// The kind of directory object a search looks for.
    /// </summary>
    public enum DirectoryClass
    {
        User = 0,
        Group = 1
    }
}
