/*
 * Builds one row of the expert session grid. The row holds parsed seeker metadata, the start time,
 * the file count, the tags, the rating and the resolved flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;
using System.ComponentModel.DataAnnotations;

namespace DataLayer.DTOs.Expert
{
    public class SessionGridData
    {
        public SessionGridData(Session session)
        {
            // The raw metadata string is parsed by SeekerDataDictionary and then turned into a
            // plain dictionary for serialization.
            metadata = new SeekerDataDictionary(session.MetaData).ToDictionary();
            SessionStartTime = session.SessionStartTime;
            SessionID = session.SessionID;
            fileCount = session.UploadedFiles.Count;
            // Only distinct tag texts are kept, so a tag joined twice to the session appears once.
            tags = session.SessionTagJoins.Select(stj => stj.SessionTag.Tag).Distinct().ToList();
            // seekerRating and resolved are nullable and stay null when the session has no value.
            seekerRating = session.Rating;
            resolved = session.Resolved;
        }

        public Dictionary<string, string> metadata { get; set; }

        public DateTime SessionStartTime { get; set; }

        public int SessionID { get; set; }

        public int fileCount { get; set; }

        public List<string> tags { get; set; }

        public int? seekerRating { get; set; }

        public bool? resolved { get; set; }

        /// <summary>
        /// Displays a string representation of this simple object.
        /// </summary>
        /// <returns>A json string.</returns>
        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
