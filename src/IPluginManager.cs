using AdaptiveCards;
using System;
using System.Collections.Generic;

/// <summary>
/// This interface is implemented by the Plugin Manager. It is passed as a reference to the Virtual Agents
/// s.t. they can retrieve information from and raise events in Chime
/// </summary>
public interface IPluginManager
{
    /// <summary>
    /// All the Pre-Chat Information collected including Custom Fields as well as Skill Tags
    /// </summary>
    /// <param name="sessionId">The ChatSession of interest</param>
    /// <returns></returns>
    PreChatData PreChatLookup(Int32 sessionId);

    /// <summary>
    /// For DLC 1.1 this just calls PreChatLookup.  However, in DLC 1.2 it is much more efficient 
    /// 
    /// Repeated calls to PreChatLookup will return the ORIGINAL CLONE of the prechat data.. (new dictionary objects) with that data
    /// but the PreChatLookupClean function will return the cached clean prechat data (i.e. the same dictionary even if changed and perserve changes)
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns>
    /// </returns>
    PreChatData PreChatLookupClean(Int32 sessionId);

    /// <summary>
    /// The collected Seeker data, as well as the tags used to find the expert that rated the session.. 
    /// Will not be available until a session is disconnected.
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    PostChatData PostChatEvent(Int32 sessionId);

    /// <summary>
    /// For DLC 1.1 this just calls PostChatEvent.  However, in DLC 1.2 it is much more efficient 
    /// 
    /// Repeated calls to PostChatEvent will return the ORIGINAL CLONE of the prechat data.. (new dictionary objects) with that data
    /// but the PostChatEventClean function will return the cached clean prechat data (i.e. the same dictionary even if changed and perserve changes)
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns>
    /// </returns>
    PostChatData PostChatEventClean(Int32 sessionId);

    /// <summary>
    /// The names of the files that were collected during a chat session
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    List<VAFile> GetFiles(Int32 sessionId);

    /// <summary>
    /// Get all skill tags the Chime environment knows about
    /// </summary>
    /// <returns></returns>
    List<String> GetAllSkillTags();

    /// <summary>
    /// Send a Text Resource to a specific seekr
    /// </summary>
    /// <param name="sessionId">The session to send to</param>
    /// <param name="type">What type of text resource to send</param>
    void SendTextResourceToSeeker(Int32 sessionId, TextResourceTypes type);

    /// <summary>
    /// Get all the Chat messages sent during a chat session
    /// </summary>
    /// <param name="sessionId">The ChatSession of interest</param>
    /// <returns>All the Chat Messages associated with a session in order of their creation</returns>
    List<String> GetChatMessages(Int32 sessionId);

    /// <summary>
    /// Get all the chat messages.. clean.. memory is more persistent
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    List<String> GetChatMessagesClean(Int32 sessionId);

    /// <summary>
    /// Get the data associated with the SEEKER
    /// </summary>
    /// <param name="sessionId">Session value of interest</param>
    /// <returns></returns>
    Dictionary<String, String> GetSeekerDictionary(Int32 sessionId);

    /// <summary>
    /// Clean counterpart of GetSeekerDictionary, named like PreChatLookupClean and
    /// PostChatEventClean. If it follows their documented pattern, edits to the returned dictionary
    /// persist between calls, while the plain call hands back a fresh copy. UpdateSeekerData is the
    /// member whose contract is to change the seeker's data, so use it when a change must be stored
    /// rather than only kept in the returned dictionary.
    /// </summary>
    Dictionary<String, String> GetSeekerDictionaryClean(Int32 sessionId);

    /// <summary>
    /// Log a message inside the chime logging system
    /// </summary>
    /// <param name="level">LoggingLevel effecting </param>
    /// <param name="msg">the message to be logged</param>
    void LogMessageInChime(LoggingLevel level, String msg);

    /// <summary>
    /// Send a IM text message to the Seeker. Intended to be used for pre-chat message.
    /// </summary>
    /// <param name="sessionId"></param>
    /// <param name="msg"></param>
    void SendIMToSeeker(Int32 sessionId, String msg);

    /// <summary>
    /// Agent-side counterpart of SendIMToSeeker. The sessionId picks the session whose agent
    /// receives the text.
    /// </summary>
    void SendIMToAgent(Int32 sessionId, string msg);

    /// <summary>
    /// Send an Adaptive card to a seeker
    /// </summary>
    /// <param name="sessionId"></param>
    /// <param name="card"></param>
    void SendCardToSeeker(Int32 sessionId, AdaptiveCard card);

    /// <summary>
    /// Send a list of cards to a seeker. 
    /// </summary>
    /// <param name="sessionId">The current session the plugin is attached to</param>
    /// <param name="cards">A collection of Adaptive Cards to be sent in the format provided.. ie. list order will be used </param>
    /// <param name="carosel">Indicate if to pass to seeker as the carousel format (default false)</param>
    void SendCardsToSeeker(Int32 sessionId, IEnumerable<AdaptiveCard> cards, bool carosel = false);

    /// <summary>
    /// Add some skill tags to a session dynamically
    /// </summary>
    /// <param name="sessionId">The current session the plugin is attached to</param>
    /// <param name="seekerSkillTags">The new set of skill tags to be added to a session</param>
    void AddSkillTags(Int32 sessionId, List<String> seekerSkillTags);

    /// <summary>
    /// Update the collected data associated with a seeker
    /// </summary>
    /// <param name="sessionId">current session to associate updated seeker data to</param>
    /// <param name="seekerDataDictionary">Updated seeker data</param>
    void UpdateSeekerData(Int32 sessionId, Dictionary<String, String> seekerDataDictionary);

    /// <summary>
    /// Sets the session's resolved state from isResolved. PostChatData also carries a resolved
    /// flag, and per PostChatEvent's summary that data is only available once the session is
    /// disconnected.
    /// </summary>
    void SetSessionResolvedTag(Int32 sessionId, Boolean isResolved);

    /// <summary>
    /// Append the text to the seeker's question stored in the Chime database.
    /// </summary>
    /// <param name="sessionId"></param>
    /// <param name="textToAppend"></param>
    void AppendToQuestion(Int32 sessionId, String textToAppend);

    /// <summary>
    /// Sends a custom Interface to the current agent engaged in a session..
    /// </summary>
    /// <param name="sessionId"></param>
    /// <param name="customTabs">The tabs to be shown to the agent</param>
    void SendCustomTabToAgent(Int32 sessionId, List<CustomTab> customTabs);

    /// <summary>
    /// Allow the VA to disconnect from the session
    /// </summary>
    /// <param name="sessionId"></param>
    /// <param name="keepAlive"></param>
    /// <returns></returns>
    Boolean DisconnectVirtualAgent(Int32 sessionId, Boolean keepAlive);

    /// <summary>
    /// Access to send email functionality
    /// </summary>
    IEmailServices Email { get; }

    /// <summary>
    /// Access to verify active directory users, groups and domains
    /// </summary>
    IActiveDirectoryServices ActiveDirectory { get; }

    /// <summary>
    /// get the seeker first name for the specific session
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    string GetSeekerFirstName(Int32 sessionId);

    /// <summary>
    /// get the seeker last name for the specific session
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    string GetSeekerLastName(Int32 sessionId);

    /// <summary>
    /// get the seeker email for the specific session
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    string GetSeekerEmail(Int32 sessionId);

    /// <summary>
    /// get the skill tags included for the specific session
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    List<String> GetSeekerSkillTags(Int32 sessionId);

    /// <summary>
    /// get the referrer url. from which the session started and current session was originated
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    string GetSeekerReferrerUrl(Int32 sessionId);

    /// <summary>
    /// get the seeker question
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    string GetSeekerQuestion(Int32 sessionId);

    /// <summary>
    /// whether it  is a web visit or not
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    bool IsWebVisitor(Int32 sessionId);

    /// <summary>
    /// get the sam account name of the seeker
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    string GetSeekerSamAccountName(Int32 sessionId);

    /// <summary>
    /// is it coming from a rolled over queue
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    bool IsFromRolloverQueue(Int32 sessionId);

    /// <summary>
    /// Get the Queue's SipUri if we are from a rollover queue
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    string GetUriOfQueueSeekerRolledOverFrom(Int32 sessionId);

    /// <summary>
    /// Detect if the seeker is coming from a rolled over session
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    bool IsFromRolloverSession(Int32 sessionId);

    /// <summary>
    /// Get the guid of session that the seeker rolled over from.
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    string GetGuidOfSessionSeekerRolledOverFrom(Int32 sessionId);


    /// <summary>
    /// SIP URI of the seeker to perhaps be used in your VA as an identifier (sip is part of email)
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    string GetSeekerSipUri(Int32 sessionId);

    /// <summary>
    /// Get the seeker IP address for the specific session
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    string GetSeekerIpAddress(Int32 sessionId);

    /// <summary>
    /// Get the seeker first and last name for the specific session
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    string GetSeekerDisplayName(Int32 sessionId);

    /// <summary>
    /// get the routing history 
    /// you can get the history of experts that this seeker session was routed to.
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    List<RoutingRecord> GetRoutingHistory(Int32 sessionId);

    /// <summary>
    /// get the sam account names of the experts in specific queue
    /// </summary>
    /// <param name="queueId"></param>
    /// <returns></returns>
    List<String> GetExpertsSamAccountNamesInQueue(Int32 queueId);

    /// <summary>
    /// get the email address of the expert
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    string GetExpertEmailAddress(Int32 sessionId);

    /// <summary>
    /// Is the domain server runs on-prem not on Azure AD 
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    bool IsOnPrem(Int32 sessionId);

    /// <summary>
    /// whether or not Office 365 available for this seeker's domain or not
    /// meaning whether or not Azure AD is there for the seeker's domain
    /// </summary>
    /// <param name="sessionId"></param>
    /// <returns></returns>
    bool IsOffice365(Int32 sessionId);

}
