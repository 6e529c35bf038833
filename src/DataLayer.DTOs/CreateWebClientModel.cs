/*
 * Carries the settings for creating a web chat client: its name, logo, styling, pre-chat form
 * options and the features it turns on. It has no behaviour of its own, and unset values stay null
 * or false.
 */
namespace DataLayer.DTOs
{
    using System.Data.Linq;

    public class CreateWebClientModel
    {
        public string Name { get; set; }

        /// <summary>
        /// Binary is the System.Data.Linq byte wrapper, so the logo travels as raw bytes.
        /// </summary>
        public Binary Logo { get; set; }

        public string CustomCSS { get; set; }

        public bool UsePrechatForm { get; set; }
        
        public string CustomForm { get; set; }
        
        public bool UseCustomForm { get; set; }

        public bool ValidateForm { get; set; }
        
        public bool EnableFileUpload { get; set; }

        public bool EnableSeekerRating { get; set; }
        
        public bool AuthenticateSeeker { get; set; }
    
        public bool ShowOutages { get; set; }
    
        public bool ShowQueueImage { get; set; }
    
        public bool ShowAgentImage { get; set; }
    
        public string PageTitle { get; set; }
    
        public bool SoundEnabledByDefault { get; set; }
    
        public bool StartChatAutomatically { get; set; }

        public bool ShowQnA { get; set; }
    }
}
