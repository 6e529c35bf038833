using System;
using System.Collections.Generic;

namespace Chime.Utils
{
    /// <summary>
    /// A guest ("seeker") of a chat session: who they are and the data they came with.
    /// </summary>
    public interface ISeeker
    {
        int SeekerId { get; }
        Guid SeekerGUID { get; }
        string SeekerDN { get; }
        string SeekerFirstName { get; }
        string SeekerLastName { get; }
        string SipUri { get; }
        string InternalSipUri { get; }
        string Email { get; }
        string SamAccountName { get; }
        string IPAddress { get; set; }
        string Question { get; }
        string Locale { get; }
        List<string> SkillTags { get; }
        string RolledOverFromQueue { get; }
        string RolledOverFromSession { get; }
        string ReferrerUrl { get; }
        bool IsWebSeeker { get; }

        /// <summary>The guest's data as a JSON object.</summary>
        string SeekerDataJson { get; }

        void SetSeekerId(int seekerId);
        void SetSeekerGUID(Guid seekerGUID);
        void AppendToQuestion(string text);
        void AppendToSkillTags(List<string> tags);

        /// <summary>A copy of the guest's data.</summary>
        Dictionary<string, string> GetSeekerData();

        /// <summary>Merges new values into the guest's data (empty values do not overwrite).</summary>
        void UpdateSeekerData(Dictionary<string, string> seekerData);
    }
}
