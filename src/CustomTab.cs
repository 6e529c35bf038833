public class CustomTab
{
    public string URL; // URL to be loaded up in a pane
    public string NameOfTab; // The display text on the tab (Title of tab)
    public bool CanEmbedInIframe; // If we need to load it up in an iframe, or link to it directly

    /// <summary>
    /// The fields stay public and can be changed after construction. The constructor copies the
    /// values in without checking them, so null is accepted.
    /// </summary>
    public CustomTab(string url, string name, bool canEmbedInIframe)
    {
        URL = url;
        NameOfTab = name;
        CanEmbedInIframe = canEmbedInIframe;
    }
}
