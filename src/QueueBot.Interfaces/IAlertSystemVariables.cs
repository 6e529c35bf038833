using System.ComponentModel;


namespace QueueBot.Interfaces
{
    public interface IAlertSystemVariables  //maps to ts ISystemAlertVariables
    {
        /// <summary>
        /// Every member carries Category "Alert" and a Description; keep both when adding a
        /// variable so it matches the rest.
        /// </summary>
        [Category("Alert"), Description("Chime Server address")]
        string ServerIP { get; }
        [Category("Alert"), Description("Chime Server FQDN")]
        string ServerFQDN { get; }
        [Category("Alert"), Description("Name of the queue")]
        string QueueName { get; }     
        /// <summary>
        /// Date and time are separate preformatted strings, not a DateTime.
        /// </summary>
        [Category("Alert"), Description("Current date")]
        string CurrentDate { get; }       
        [Category("Alert"), Description("Current time")]
        string CurrentTime { get; }
        [Category("Alert"), Description("Alert Title")]
        string AlertTitle { get; }
        /// <summary>
        /// AlertId is the only int here; every other variable is a string.
        /// </summary>
        [Category("Alert"), Description("Alert ID")]
        int AlertId { get; }
        [Category("Alert"), Description("URI of the recipient")]
        string RecipientUri { get; }
        [Category("Alert"), Description("Name of the recipient")]
        string RecipientName { get; } //formatted first name + ' ' + last name or email address if first & last not availble
        [Category("Alert"), Description("URI of the sender")]
        string SenderUri { get; }
        [Category("Alert"), Description("Name of the sender")]
        string SenderName { get; }    //formatted first name + ' ' + last name or email address if first & last not availble
        [Category("Alert"), Description("URL to view the alert in a browser")]
        string AlertUrl { get; }
    }
}
