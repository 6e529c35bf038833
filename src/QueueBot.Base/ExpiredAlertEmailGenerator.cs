/*
 * Builds a MailMessage for an alert: it checks the inputs, takes the subject from the first
 * content item, and renders a plain-text body and an HTML body from every content item. Both
 * bodies are attached through EmailHelper with the logo linked in. The HTML body comes from
 * loading a template file and replacing the inner HTML of its #content-body element.
 */
using CsQuery;
using DataLayer.DTOs.Alert;
using System;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.IO;

namespace QueueBot.Base
{
    public static class ExpiredAlertEmailGenerator
    {
        private const string AlertTemplate = "EmailTemplates/alertTemplate.html";

        public static MailMessage GenerateAlertEmail(AlertInstance alertInstance, string recipient)
        {
            if (alertInstance == null)
            {
                throw new ArgumentNullException(nameof(alertInstance));
            }

            if (string.IsNullOrEmpty(recipient))
            {
                throw new ArgumentNullException(nameof(recipient));
            }

            // An alert with no content items cannot yield a subject, so it is rejected before any
            // body is built.
            var subcontent = alertInstance.Contents.FirstOrDefault();
            if (subcontent == null)
            {
                throw new InvalidOperationException("No content found for alert " + alertInstance.AlertId);
            }

            var subject = subcontent.Title;
            var msg = new MailMessage
            {
                Subject = subject
            };

            var textBody = GenerateTextBody(alertInstance);
            var htmlBody = GenerateHtmlBody(alertInstance);
            EmailHelper.AddAlternateViews(msg, textBody, htmlBody, "EmailTemplates/logo.png");

            msg.To.Add(recipient);

            return msg;
        }

        private static string GenerateHtmlBody(AlertInstance alertInstance)
        {
            var html = new StringBuilder();
            foreach(var content in alertInstance.Contents)
            {
                // Title and body are concatenated as they are, so any markup they contain reaches
                // the email as HTML.
                html.AppendLine("<h3>" + content.Title + "</h3>");
                html.AppendLine("<div>" + content.Body + "</div>");
            }

            // The link is added only when Settings is non-null, and the same URL fills both the
            // href and the visible text.
            if (alertInstance.Settings != null)
            {
                html.AppendLine(string.Format("<div>View this alert online at <a href=\"{0}\">{0}</a></div>", alertInstance.CreateEnhancedAlertUrl()));
            }

            // The template path is relative, so it resolves against the process's current
            // directory, and the file is read again on every call.
            var templateText = File.ReadAllText(AlertTemplate);
            var templateDom = CQ.Create(templateText);
            templateDom["#content-body"].Html(html.ToString());

            return templateDom.Render();
        }

        private static string GenerateTextBody(AlertInstance alertInstance)
        {
            var text = new StringBuilder();
            foreach (var content in alertInstance.Contents)
            {
                text.AppendLine(content.Title);
                text.AppendLine();
                text.AppendLine(content.Body);
                text.AppendLine();
            }

            if (alertInstance.Settings != null)
            {
                text.AppendLine("View this alert online at " + alertInstance.CreateEnhancedAlertUrl());
            }

            return text.ToString();
        }
    }
}
