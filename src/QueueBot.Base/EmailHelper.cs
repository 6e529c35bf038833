using System.Net.Mail;

namespace QueueBot.Base
{
    public static class EmailHelper
    {
        /// <summary>
        /// Add an alternate view to an email message with a linked logo image
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="textBody"></param>
        /// <param name="htmlBody"></param>
        /// <param name="logoImagePath"></param>
        public static void AddAlternateViews(MailMessage msg, string textBody, string htmlBody, string logoImagePath)
        {
            // In multipart/alternative the last part is the preferred one, so adding plain text
            // first lets clients pick the HTML.
            var textView = AlternateView.CreateAlternateViewFromString(textBody, System.Text.Encoding.UTF8, "text/plain");
            var htmlView = AlternateView.CreateAlternateViewFromString(htmlBody, System.Text.Encoding.UTF8, "text/html");
            msg.AlternateViews.Add(textView);
            msg.AlternateViews.Add(htmlView);

            // Embed the logo into the email
            var logoImage = new LinkedResource(logoImagePath, "image/jpeg") { ContentId = "logo_image" };
            htmlView.LinkedResources.Add(logoImage);
        }
    }
}
