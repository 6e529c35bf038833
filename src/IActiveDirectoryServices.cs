/// <summary>
/// Reached through IPluginManager.ActiveDirectory. Enabled reports whether these lookups are
/// available, so callers can test it before calling any of them.
/// </summary>
public interface IActiveDirectoryServices
{
    /// <summary>
    /// checks if a user's email(or some unique id) exists in a specific AD group
    /// </summary>
    /// <param name="userEmail">user's email or unique id at their domain</param>
    /// <param name="groupCN">group CN that is AD group</param>
    /// <returns></returns>
    bool IsUserInGroup(string userEmail, string groupCN);

    /// <summary>
    /// Check if user exists in active directory or not
    /// </summary>
    /// <param name="userEmail">user's email or unique id at their domain</param>
    /// <returns></returns>
    bool CheckUserExists(string userEmail);

    /// <summary>
    /// get the user's domain there in ad
    /// </summary>
    /// <param name="userEmail">user being looked up</param>
    /// <returns></returns>
    string GetDomain(string userEmail);

    /// <summary>
    /// true when active directory services are available
    /// </summary>
    bool Enabled { get; }
}
