using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using QueueBot.Interfaces;
using Chime.Settings;
using DataLayer.DTOs;
using DataLayer.DTOs.Dashboard;
using DataLayer.DTOs.Admin;
using DataLayer.DTOs.Expert;
using Nancy;
using Chime.Utils;
using Chime.IPC;
using System;
using ChimeSH.Model.Common;
using DataLayer;

namespace ChimeSH.Model
{
    /// <summary>
    /// Settings form model. Save writes every field back, so a field left at its default (0, null
    /// or false) overwrites the stored value.
    /// </summary>
    public class ThemeSettings
    {
        public int theme { get; set; }
        public int layout { get; set; }
        public string background { get; set; }
        /// <summary>
        /// Reads the directory on every access. The relative path resolves against the process
        /// working directory. Only file names are returned, without their folder.
        /// </summary>
        public static List<string> backgrounds { get { return System.IO.Directory.GetFiles("./Content/Images/Backgrounds", "*").Select(System.IO.Path.GetFileName).ToList(); } }

        public bool allowGuestDashboard { get; set; }

        public bool hideSeekerPhoto { get; set; }


        public string websiteUrl { get; set; }
        public string privacyUrl { get; set; }
        public string termsOfUseUrl { get; set; }

        /// <summary>
        /// Copies all fields into the UI and bot manifest settings first, then persists them with
        /// one ChimeSettings.Save call at the end.
        /// </summary>
        public void Save()
        {
            // Layout and theme are kept as strings in settings, e.g. layout 2 is stored as "2".
            ChimeSettings.UI.HomeLayout = layout.ToString();
            ChimeSettings.UI.HomeTheme = theme.ToString();
            ChimeSettings.UI.BackgroundLogo = background;
            ChimeSettings.UI.AllowGuestDashboard = allowGuestDashboard;
            ChimeSettings.UI.HideSeekerPhoto = hideSeekerPhoto;

            ChimeSettings.BotManifest.WebsiteUrl = websiteUrl;
            ChimeSettings.BotManifest.PrivacyUrl = privacyUrl;
            ChimeSettings.BotManifest.TermsOfUseUrl = termsOfUseUrl;
            ChimeSettings.Save();
        }
    }

    /// <summary>
    /// Built per request. Tags, comments and the queue tag list come from the data layer at
    /// construction, not from the passed data.
    /// </summary>
    public class SessionToolsModel : ModelBase
    {
        public int QueueID { get; set; }
        public int SessionID { get; set; }
        public List<StandardReplyStub> Replies { get; set; }
        public DateTime SessionStartTime { get; set; }
        public TimeSpan WaitTime { get; set; }
        public SeekerDataDictionary SeekerData { get; set; }
        public string Question { get; set; }
        public string SessionGuid { get; set; }
        public bool ChatTranscriptRequested { get; set; }
        public List<SessionDetails> History { get; set; } = new List<SessionDetails>();
        public List<SessionTag> Tags { get; set; }
        public List<SessionComment> Comments { get; set; }
        public List<SessionTag> AllTags { get; set; }
        public bool Resolved { get; set; }
        public bool Active { get; set; }
        public List<ContextWindowTab> CustomTabs { get; set; }
        public bool IsExpert { get; set; }
        public bool IsWebSeeker { get; set; }
        public int? TransferredFromSessionID { get; set; }
        public string TransferredFromQueueName { get; set; }
        
        public SessionToolsModel(NancyContext context, SessionToolsData data)
            : base(context)
        {
            // Starts empty and is never filled here.
            CustomTabs = new List<ContextWindowTab>();

            QueueID = data.QueueID;
            SessionID = data.SessionID;
            SessionGuid = data.SessionGuid;
            SessionStartTime = data.SessionStartTime;
            WaitTime = data.WaitTime;
            SeekerData = data.SeekerData;
            // Question holds HTML-encoded text, so a view that encodes it again will show the
            // entities literally.
            Question = System.Web.HttpUtility.HtmlEncode(data.Question);
            Replies = data.StandardReplies;
            Tags = ExpertData.Instance.GetSessionTags(data.SessionID);
            Comments = ExpertData.Instance.GetSessionComments(data.SessionID);
            AllTags = QueueData.Instance.GetAllSessionTagsForQueue(data.QueueID);
            Resolved = data.Resolved;
            // data.SeekerData must not be null, because it is dereferenced here.
            IsWebSeeker = SeekerData.Get<bool>("webVisitor");

            TransferredFromSessionID = data.TransferredFromSessionID;
            TransferredFromQueueName = data.TransferredFromQueueName;
        }

    }
    
    /// <summary>
    /// Wraps one session's details for the chat view.
    /// </summary>
    public class SessionChatModel : ModelBase
    {
        public DataLayer.DTOs.Dashboard.SessionDetails SessionDetails { get; set; }

        public SessionChatModel(NancyContext context, SessionDetails sessionDetails) : base(context)
        {
            SessionDetails = sessionDetails;
        }
    }


    public class SendStandardReplyModel
    {
        public int QueueId { get; set; }
        public string SessionGuid { get; set; }
        public int ReplyId { get; set; }
    }

    public class CustomStandardReplyModel
    {
        public int QueueId { get; set; }
        public string SessionGuid { get; set; }
        public string ReplyText { get; set; }
        public int ReplyId { get; set; }
    }

    public class SetRequestTranscriptModel
    {
        public int QueueId { get; set; }
        public string SessionGuid { get; set; }
        public bool SendTranscriptToSeeker { get; set; }
    }

    public class AddSeekerCommentRatingModel
    {
        public string SessionGuid { get; set; }
        public int Rating { get; set; }

        public string Comment { get; set; }
    }
}
