/*
 * Base class for alert handlers that turn an alert into a chat conversation. A subclass implements
 * CreateConversation, which Start awaits. It reports the outcome through OnAlertSent, which
 * records a failure reason on the shared alert wrapper before raising AlertSent. The helpers build
 * the title, footer and timestamp prefix, and StripHtml flattens HTML bodies into plain text with
 * list numbering and dashes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Chime.Enums;
using CsQuery;
using DataLayer.DTOs.Alert;
using log4net;
using log4net.Repository.Hierarchy;
using QueueBot.Interfaces;
using ILog = log4net.ILog;

namespace QueueBot.Base
{
    public abstract class AlertHandlerBase : IAlertHandler
    {
        private readonly AlertIMAndTiming _alertWrapper;
        private static readonly ILog Log = LogManager.GetLogger("AlertLogger." + MethodBase.GetCurrentMethod().DeclaringType);

        public AlertIMAndTiming AlertWrapper => _alertWrapper;

        protected abstract Task CreateConversation();

        public string Footer { get; }

        protected AlertHandlerBase(AlertIMAndTiming alertWrapper, string footer)
        {
            // A null wrapper is rejected at construction, so AlertWrapper is never null in the
            // other members.
            if (alertWrapper == null) throw new ArgumentNullException(nameof(alertWrapper));
            _alertWrapper = alertWrapper;
            Footer = footer;
        }

        public event EventHandler<AlertSentArgs> AlertSent;
        protected void OnAlertSent(bool successful, string reason = null, string message = null)
        {
            // Copying the delegate to a local means a handler removed after the null check cannot
            // make the call fail.
            var eventHandler = AlertSent;

            // With no subscribers, a failure reason is not stored on the wrapper either.
            if (eventHandler == null) return;

            try
            {
                if (!successful)
                {
                    AlertWrapper.Failure = new AlertTimeoutReason(reason, message);
                }
                eventHandler(this, new AlertSentArgs(AlertWrapper.Alert, successful));
            }
            catch (Exception e)
            {
                // Exceptions thrown by subscribers are logged and swallowed, so they never reach
                // the subclass that reported the result.
                Log.Error($"Exception in {e.TargetSite.Name}", e);
            }
        }

        public async Task Start()
        {
            await CreateConversation();
        }

        protected string AddFooterToAlert(string alertBody)
        {
            // A null or empty body yields the footer alone, with no leading blank lines;
            // FormatAlertFooter depends on this.
            if (string.IsNullOrEmpty(alertBody))
            {
                return Footer;
            }

            return alertBody + "\n\n" + Footer;
        }

        protected string GenerateAlertTitle()
        {
            // First() throws if the alert has no contents.
            var title = AlertWrapper.Alert.Contents.First().Title;

            // The marker is added whenever Settings is non-null.
            if (AlertWrapper.Alert.Settings != null)
                title += "~!!~";

            return title;
        }

        protected string FormatAlertFooter()
        {
            return AddFooterToAlert(string.Empty);
        }

        protected static string FormatAlertBody(AlertContentModel alertContentModel)
        {
            return alertContentModel.Body;
        }

        protected static string LineBreakAndTime()
        {
            return Environment.NewLine + "\t(" + DateTime.Now + ") ";
        }

        public static string StripHtml(string msg)
        {
            var cq = (CQ)msg;
            IDomDocument document = cq.Document;

            //The <ol> elements need to add numbers
            foreach (var olElement in document.GetElementsByTagName("ol"))
            {
                int i = 1;
                foreach (var childElement in olElement.ChildElements)
                {
                    // Items are numbered from 1 within each list, so a two-item list becomes "1.)
                    // a" and "2.) b", each followed by a newline. Assigning InnerText replaces any
                    // markup inside the item.
                    childElement.InnerText = i + ".) " + childElement.InnerText + Environment.NewLine;
                    i++;
                }
            }

            //The <ul> elements need a dash to represent list items
            foreach (var containerElement in document.GetElementsByTagName("ul"))
            {
                foreach (var childElement in containerElement.ChildElements)
                {
                    childElement.InnerText = " - " + childElement.InnerText + Environment.NewLine;
                }
            }

            //Spans for images describing content:
            foreach (var element in cq["img"])
            {
                // Each image is replaced by a span whose text gives its src, so it survives the
                // text extraction.
                element.OuterHTML = "<span>image: " + element.Attributes["src"] + "</span>";
            }

            //Line breaks:
            foreach (var element in cq["p"])
            {
                // The added newline keeps paragraphs on separate lines once Text() flattens the
                // document.
                element.InnerText = ((CQ) element.OuterHTML).Text() + Environment.NewLine;
            }

            // Both the entity text and any character with code 8203 are removed from the extracted
            // text.
            return new string(cq.Text().Replace("&#8203;", string.Empty).Where(c => c != 8203).ToArray());
        }
    }
}
