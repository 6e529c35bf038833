using System;
using System.Collections.Generic;

/// <summary>
/// Holder for Data passed on a PreChatEvent
/// </summary>
public class PreChatData
{
    public Dictionary<String, String> seekerData;
    public List<String> seekerSkillTags;

    /// <summary>
    /// Leaves both fields null, unlike PostChatData's parameterless constructor, so readers must
    /// check before use.
    /// </summary>
    public PreChatData()
    {
        // do nothing.. serialize
    }
    
    public PreChatData(Dictionary<String, String> sdd, List<String> skillTags)
    {
        seekerData = sdd;
        seekerSkillTags = skillTags;
    }
}
