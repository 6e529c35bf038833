/*
 * Holds the models that alert screens and alert sending share: recipient pick-list entries
 * compared by value, a fixed set of status labels, template and per-delivery alert models built
 * from data entities, a payload for pushing an alert, and enhanced window settings.
 * EnhancedAlertSettings stores window size, position and style as enum-name strings and parses
 * them back with fallback defaults, so serialized settings carry readable names. AlertInstance
 * links these together: it copies one alert and one delivery, builds the view URL from web server
 * settings, and turns that into either an HTML link or a HubAlertModel.
 */
using Chime.Settings;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.Enums;

namespace DataLayer.DTOs.Alert
{
    /// <summary>
    /// A model used to populate the table of sent alerts
    /// </summary>
    public class AlertRecips
    {
        /// <summary>
        /// All three text fields start as empty strings rather than null.
        /// </summary>
        public AlertRecips()
        {
            Label = "";
            Value = "";
            ToolTip = "";
        }

        /// <summary>
        /// Identity rests on Value alone, so two entries with the same Value but different Label or
        /// ToolTip are equal and collapse into one in sets or Distinct. Two null Values are also
        /// equal.
        /// </summary>
        private bool Equals(AlertRecips other)
        {
            return string.Equals(Value, other.Value);
        }

        public override bool Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
                return true;
            // Requires the exact same runtime type, so an instance of a derived class never equals
            // a base instance.
            if (obj.GetType() != GetType())
                return false;
            return Equals((AlertRecips) obj);
        }

        public override int GetHashCode()
        {
            // Hashes only Value to stay consistent with Equals; a null Value hashes to 0.
            return Value?.GetHashCode() ?? 0;
        }

        public string Label { get; set; }
        public string Value { get; set; }
        public string ToolTip { get; set; }
    }


    /// <summary>
    /// A class equivalent to an enum of AlertStatus string for the Status property of AlertListRecord
    /// Causes incorrect spelling and string/enum conversions to become compiler errors
    /// </summary>
    public class AlertStatusString
    {
        /// <summary>
        /// The private constructor means the five static fields are the only instances, so each
        /// label comes from one place.
        /// </summary>
        private readonly string _s;

        private AlertStatusString(string s)
        {
            _s = s;
        }

        public static readonly AlertStatusString Active = new AlertStatusString("Active");
        public static readonly AlertStatusString Completed = new AlertStatusString("Completed");
        public static readonly AlertStatusString Expired = new AlertStatusString("Expired");
        public static readonly AlertStatusString Scheduled = new AlertStatusString("Scheduled");
        /// <summary>
        /// None prints as "N/A".
        /// </summary>
        public static readonly AlertStatusString None = new AlertStatusString("N/A");

        public override string ToString()
        {
            return _s;
        }

        /// <summary>
        /// Lets a property typed as string return these instances directly; a null instance would
        /// throw NullReferenceException here.
        /// </summary>
        public static implicit operator string(AlertStatusString s)
        {
            return s.ToString();
        }
    }


    /// <summary>
    /// The data sent to Marked.js to preview a format.  
    /// 
    /// Used for an alert template.
    /// </summary>
    public class AlertTemplateData
    {
        /// <summary>
        /// Return title of first content
        /// </summary>
        public string Title
        {
            get
            {
                // With no content entries, Title and Body both show the placeholder "--N/A--"
                // instead of throwing.
                var content = Contents.FirstOrDefault();
                if (content == null) return "--N/A--";
                return content.Title;
            }
        }

        /// <summary>
        /// Return body of first content, if any
        /// </summary>
        public string Body
        {
            get
            {
                var content = Contents.FirstOrDefault();
                if (content == null) return "--N/A--";
                return content.Body;
            }
        }

        public AlertTemplateData()
        {
            Contents = new List<AlertContentModel>();
            Recipients = new List<string>();
        }

        /// <summary>
        /// Chaining to this() guarantees non-null lists even before they are replaced below.
        /// </summary>
        public AlertTemplateData(Data.AlertTemplate alertTemplate) : this()
        {
            AlertID = alertTemplate.AlertTemplateID;
            Contents = alertTemplate.AlertContents.Select(ac => new AlertContentModel(ac)).ToList();
            IsHighPriority = alertTemplate.Priority;
            // Recipients are stored as one semicolon-separated string, and empty pieces are
            // dropped; for example "a;;b;" yields ["a", "b"]. Whitespace is not trimmed.
            Recipients = alertTemplate.Recipients.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            //Settings
            if (alertTemplate.WindowSize != null && alertTemplate.WindowPosition != null)
                Settings = new EnhancedAlertSettings(alertTemplate);
        }

        public bool IsHighPriority { get; set; }

        public List<string> Recipients { get; set; }

        public int AlertID { get; set; }

        public List<AlertContentModel> Contents { get; set; }

        public EnhancedAlertSettings Settings { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }


    /// <summary>
    /// An individual alert that is sent to the recipient for one Delivery
    /// </summary>
    public class AlertInstance
    {
        public AlertInstance()
        {
            Contents = new List<AlertContentModel>();
        }

        /// <summary>
        /// Needs delivery.AlertRecipient and alert.Creator loaded. Settings stays null unless the
        /// alert stores both window size and position.
        /// </summary>
        public AlertInstance(Data.Alert alert, Data.AlertDelivery delivery) : this()
        {
            AlertId = alert.AlertID;
            DeliveryId = delivery.AlertDeliveryID;

            Contents = alert.AlertContents.Select(ac => new AlertContentModel(ac)).ToList();
            CreationTime = alert.CreationDate;
            HighPriority = alert.Priority;
            Recipient = new RecipientAddress { Uri = delivery.AlertRecipient.URI, DisplayName = delivery.AlertRecipient.DisplayName };
            Sender = alert.Creator.URI;
            SenderId = alert.CreatorID;
            SenderName = alert.Creator.FirstName + " " + alert.Creator.LastName;
            QueueId = alert.QueueID;

            if (alert.WindowSize != null && alert.WindowPosition != null)
                Settings = new EnhancedAlertSettings(alert);
        }

        /// <summary>
        /// Unique identifier for this alert.
        /// Used for accessing data to build the recipient destination link i.e. /Chime/Alert
        /// </summary>
        public int AlertId { get; set; }

        public int DeliveryId { get; set; }

        /// <summary>
        /// SIP URI or email address of the sender (must be pigeon)
        /// </summary>
        public string Sender { get; set; }

        public int SenderId { get; set; }

        public int QueueId { get; set; }

        /// <summary>
        /// The alert to be sent in Markdown
        /// </summary>
        public List<AlertContentModel> Contents { get; set; }

        /// <summary>
        /// The date which the alert was created
        /// </summary>
        public DateTime CreationTime { get; set; }

        /// <summary>
        /// The recipient of the alert.  Can be either an email address or sip:URI
        /// </summary>
        public RecipientAddress Recipient { get; set; }

        /// <summary>
        /// Changes the title color to red and plays a sound for the alert instance
        /// </summary>
        public bool HighPriority { get; set; }

        /// <summary>
        /// Always the inverse of HighPriority.
        /// </summary>
        public bool NormalPriority => !HighPriority;

        public EnhancedAlertSettings Settings { get; set; }

        public string SenderName { get; set; }

        /// <summary>
        /// Throws when Settings is null, and needs at least one content entry for the title. The
        /// URL, each data attribute (the enum-name strings) and the title are HTML-encoded before
        /// they go into the single-quoted markup.
        /// </summary>
        public string CreateEnhancedAlertLink()
        {
            if (Settings == null) throw new InvalidOperationException("Enhanced alert settings (Alert.Settings) is null");
            return $"<a href='{System.Net.WebUtility.HtmlEncode(CreateEnhancedAlertUrl())}' data-windowSize='{System.Net.WebUtility.HtmlEncode(Settings?.windowSize)}' data-windowPosition='{System.Net.WebUtility.HtmlEncode(Settings?.windowPosition)}' data-alertStyle='{System.Net.WebUtility.HtmlEncode(Settings?.alertStyle)}'>{System.Net.WebUtility.HtmlEncode(Contents.First().Title)}</a>";
        }

        public string CreateEnhancedAlertUrl()
        {
            // PreferredUriScheme is joined straight onto the host with nothing in between, so it
            // must carry its own separator. The path ends with the alert ID and then the delivery
            // ID.
            return $"{ChimeSettings.WebServer.PreferredUriScheme}{ChimeSettings.WebServer.GetFQDN()}/Chime/Alert/{AlertId}/{DeliveryId}";
        }

        /// <summary>
        /// Drops a leading "sip:", so "sip:user@host" becomes "user@host". new Uri throws
        /// UriFormatException if the built URL is not absolute. Without Settings the defaults are
        /// Center, Medium and Default.
        /// </summary>
        public HubAlertModel GenerateModel()
        {
            return new HubAlertModel()
            {
                Recipient = Recipient.Uri.StartsWith("sip:") ? Recipient.Uri.Substring(4) : Recipient.Uri,
                ViewUrl = new Uri(CreateEnhancedAlertUrl()),
                WindowPosition = Settings?.WindowPosition ?? AlertWindowPosition.Center,
                WindowSize = Settings?.WindowSize ?? AlertWindowSize.Medium,
                AlertStyle = Settings?.AlertStyle ?? AlertStyle.Default,
                Title = Contents.First().Title
            };
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    /// <summary>
    /// The typed payload built by GenerateModel; it holds enums where EnhancedAlertSettings holds
    /// strings.
    /// </summary>
    public class HubAlertModel
    {
        public string Title { get; set; }

        public string Recipient { get; set; }

        public Uri ViewUrl { get; set; }

        public AlertWindowPosition WindowPosition { get; set; }

        public AlertWindowSize WindowSize { get; set; }

        public AlertStyle AlertStyle { get; set; }
    }

    /// <summary>
    /// Enhanced alert settings
    /// </summary>
    public class EnhancedAlertSettings
    {
        public string TitleColor { get; set; }
        public string BodyColor { get; set; }
        public string BackgroundColor { get; set; }
        
        /// <summary>
        /// The lower-case string properties are the stored forms. The matching PascalCase
        /// properties parse them case-insensitively and fall back to a default when parsing fails,
        /// here Medium.
        /// </summary>
        public string windowSize { get; set; }
        public AlertWindowSize WindowSize => Enum.TryParse(windowSize, true, out AlertWindowSize size) ? size : AlertWindowSize.Medium;

        public string windowPosition { get; set; }
        public AlertWindowPosition WindowPosition =>
            Enum.TryParse(windowPosition, true, out AlertWindowPosition pos) ? pos : AlertWindowPosition.Center;

        public int? OnBehalfOfID { get; set; }
        public string OnBehalfOfName { get; set; }
        public string alertStyle { get; set; }
        /// <summary>
        /// An unparseable style falls back to Ok, whereas GenerateModel uses Default only when
        /// there are no settings at all.
        /// </summary>
        public AlertStyle AlertStyle => Enum.TryParse(alertStyle, true, out AlertStyle style) ? style : AlertStyle.Ok;

        public bool ShowQueueImage { get; set; }

        public EnhancedAlertSettings() { }
        public EnhancedAlertSettings(Data.Alert a)
        {
            TitleColor = a.TitleColor;
            BodyColor = a.BodyColor;
            BackgroundColor = a.BackgroundColor;
            OnBehalfOfID = a.OnBehalfOfID;
            // When OnBehalfOfID is set, the OnBehalfOf navigation must be loaded, or this line
            // throws.
            OnBehalfOfName = a.OnBehalfOfID == null ? null : a.OnBehalfOf.FirstName + " " + a.OnBehalfOf.LastName;

            // Callers only reach this after checking that WindowSize and WindowPosition are
            // non-null. A stored number with no matching enum member prints as digits, and
            // Enum.TryParse reads those digits back as the same value.
            windowSize = ((AlertWindowSize)a.WindowSize).ToString();
            windowPosition = ((AlertWindowPosition)a.WindowPosition).ToString();
            alertStyle = ((AlertStyle)a.AlertStyle).ToString();

            // True whenever the ShowQueueLogo bit is set, even alongside other style bits.
            ShowQueueImage = ((AlertStyle)a.AlertStyle).HasFlag(AlertStyle.ShowQueueLogo);
        }
        /// <summary>
        /// Copies a template exactly as the alert constructor copies an alert, with the same
        /// precondition on OnBehalfOf.
        /// </summary>
        public EnhancedAlertSettings(Data.AlertTemplate alertTemplate)
        {
            TitleColor = alertTemplate.TitleColor;
            BodyColor = alertTemplate.BodyColor;
            BackgroundColor = alertTemplate.BackgroundColor;
            OnBehalfOfID = alertTemplate.OnBehalfOfID;
            OnBehalfOfName = alertTemplate.OnBehalfOfID == null ? null : alertTemplate.OnBehalfOf.FirstName + " " + alertTemplate.OnBehalfOf.LastName;

            windowSize = ((AlertWindowSize)alertTemplate.WindowSize).ToString();
            windowPosition = ((AlertWindowPosition)alertTemplate.WindowPosition).ToString();
            alertStyle = ((AlertStyle)alertTemplate.AlertStyle).ToString();

            ShowQueueImage = ((AlertStyle)alertTemplate.AlertStyle).HasFlag(AlertStyle.ShowQueueLogo);
        }
    }

    public class RecipientAddress
    {
        public RecipientAddress()
        {

        }

        public string Uri { get; set; }

        /// <summary>
        /// Now unused by the Pigeon Agent webserver since it checks with the db if the Uri is synced
        /// </summary>
        [JsonIgnore]
        public RecipientType Type
        {
            // [JsonIgnore] keeps this out of serialized output. Any Uri starting with "sip:" is an
            // IM user, and everything else, including email addresses, is Error. A null Uri
            // throws.
            get
            {
                if (Uri.StartsWith("sip:")) return RecipientType.IMUser;
                return RecipientType.Error;
            }
        }

        /// <summary>
        /// Display name of the recipient's Uri
        /// </summary>
        public string DisplayName { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
