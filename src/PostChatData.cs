/*
 * Holds the data about one chat session after it ends: seeker fields and skill tags, timing,
 * rating, comments, messages, files and expert details. Only files and filesAndPaths have
 * initializers, so tags, comments, chatMessages and expertEmails stay null until set.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Holder for Data passed on a PostChatEvent
/// </summary>
public class PostChatData
{
    public PostChatData()
    {
        seekerData = new Dictionary<String, String>();
        seekerSkillTags = new List<String>();
    }
    
    /// <summary>
    /// Keeps the caller's dictionary and list as they are, not copies, so later changes made
    /// through either reference show in both.
    /// </summary>
    public PostChatData(Dictionary<String, String> sdd, List<String> skillTags)
    {
        seekerData = sdd;
        seekerSkillTags = skillTags;
    }

    public Dictionary<String, String> seekerData;
    public List<String> seekerSkillTags;
    public int qID;
    public DateTime sessionStartTime;
    public TimeSpan? waitTime;
    public TimeSpan? connectedTime;
    public List<String> tags;
    public List<String> comments;
    public List<String> chatMessages;
    public List<string> files = new List<string>();
    public List<VAFile> filesAndPaths = new List<VAFile>();
    public string question;
    public int? seekerRating;
    public string seekerComment;
    public bool resolved;
    public string expertFullName;
    public List<String> expertEmails;
}

public class VAFile
{
    public string fileName;
    public string fullPath;
}
