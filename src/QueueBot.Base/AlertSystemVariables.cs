/*
 * Holds the values that can be substituted into alert text for one alert on one queue. Alert and
 * queue values are copied when the object is built. The server address, server name, date and time
 * are worked out again on every read.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Chime.Settings;
using DataLayer.DTOs.Alert;
using QueueBot.Interfaces;
using System;

namespace QueueBot.Base
{
    /// <summary>
    /// A predefined set of variables that can be substituted into channel and/or IM alerts.
    /// </summary>
    public class AlertSystemVariables : IAlertSystemVariables {
        /// <summary>
        /// The title comes from the alert's first content, so an alert with no contents makes this
        /// constructor throw. RecipientName ends up holding the display name.
        /// </summary>
        public AlertSystemVariables(IIMQueue queue, AlertInstance alert) {
            QueueName = queue.QueueName;
            AlertTitle = alert.Contents.First().Title;
            AlertId = alert.AlertId;
            RecipientUri = alert.Recipient.Uri;
            RecipientName = alert.Recipient.Uri;
            RecipientName = alert.Recipient.DisplayName;
            SenderUri = alert.Sender;
            SenderName = alert.SenderName;
            AlertUrl = alert.CreateEnhancedAlertUrl();
        }

        /// <summary>
        /// Resolves the local host's addresses on every read and returns the first IPv4 one. First
        /// throws if there is no IPv4 address.
        /// </summary>
        public string ServerIP => Dns.GetHostAddresses(Dns.GetHostName()).First(ip => ip.AddressFamily == AddressFamily.InterNetwork).ToString();

        public string ServerFQDN => ChimeSettings.WebServer.GetFQDN();

        public string QueueName { get; }

        /// <summary>
        /// Uses the local clock and the current culture's short format, both read again on each
        /// access.
        /// </summary>
        public string CurrentDate => DateTime.Now.ToShortDateString();

        public string CurrentTime => DateTime.Now.ToShortTimeString();

        public string AlertTitle { get; }

        public int AlertId { get; }

        public string RecipientUri { get; }

        public string RecipientName { get; }

        public string SenderUri { get; }

        public string SenderName { get; }

        public string AlertUrl { get; }
    }
}
