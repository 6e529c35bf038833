using System.Data.Linq;
using Newtonsoft.Json;

namespace DataLayer.DTOs
{
    /// <summary>Class representing the base model for web clients.</summary>
    public class WebClientModel
    {
        /// <summary>Gets or sets the web client ID.</summary>
        public int WebClientID { get; set; }

        /// <summary>Gets or sets web client name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the page title that the seeker sees.</summary>
        public string PageTitle { get; set; }

        /// <summary>Gets or sets web client logo.</summary>
        public Binary Logo { get; set; }

        /// <summary>Gets or sets css styling to use with client.</summary>
        public string CustomCSS { get; set; }

        /// <summary>Gets or sets a value indicating whether use a prechat form before session before.</summary>
        public bool UsePrechatForm { get; set; }

        /// <summary>Gets or sets custom form, if used.</summary>
        public string CustomForm { get; set; }

        /// <summary>Gets or sets a value indicating whether use custom form.</summary>
        public bool UseCustomForm { get; set; }

        /// <summary>Gets or sets a value indicating whether validate form.</summary>
        public bool ValidateForm { get; set; }

        /// <summary>Gets or sets a value indicating whether enable file upload.</summary>
        public bool EnableFileUpload { get; set; }

        /// <summary>Gets or sets a value indicating whether seeker rating.</summary>
        public bool EnableSeekerRating { get; set; }

        /// <summary>Gets or sets a value indicating whether authenticate seeker.</summary>
        public bool AuthenticateSeeker { get; set; }

        /// <summary>Gets or sets a value indicating whether show outages.</summary>
        public bool ShowOutages { get; set; }

        /// <summary>Gets or sets a value indicating whether show queue image.</summary>
        public bool ShowQueueImage { get; set; }

        /// <summary>Gets or sets a value indicating whether show agent image.</summary>
        public bool ShowAgentImage { get; set; }

        /// <summary>Gets or sets a value indicating whether sound enabled by default.</summary>
        public bool SoundEnabledByDefault { get; set; }

        /// <summary>Gets or sets a value indicating whether start chat automatically.</summary>
        public bool StartChatAutomatically { get; set; }

        /// <summary>Gets or sets if client should allow for QnA support content for end users.</summary>
        public bool ShowQnA { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // The output includes every property, including Logo and the full CustomCSS and
            // CustomForm text, so its size grows with those contents.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
