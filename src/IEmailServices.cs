using System.Collections.Generic;

/// <summary>
/// Reached through IPluginManager.Email. Test Enabled before calling SendEmail, since Enabled
/// reports whether messages can be sent at all.
/// </summary>
public interface IEmailServices
{
    /// <summary>
    /// send email
    /// </summary>
    /// <param name="subject">subject of the message</param>
    /// <param name="body">actual message body</param>
    /// <param name="recipients">who to send to</param>
    /// <returns></returns>
    bool SendEmail(string subject, string body, IEnumerable<string> recipients);

    /// <summary>
    /// true if we are able to send email messages
    /// </summary>
    bool Enabled { get; }
}
