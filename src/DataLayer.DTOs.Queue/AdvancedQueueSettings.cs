/*
 * Builds a serializable snapshot of a queue's advanced options from a Data.Queue: its email
 * settings, the timeout-email fields, agent-disable permission, target values, context-window
 * settings and a chat hub URL. The hub URL comes from the global Chime settings combined with the
 * queue's ID. Both classes have a parameterless constructor so a JSON deserializer can fill them,
 * and ToString returns their indented JSON.
 */
using System;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Queue
{
    public class AdvancedQueueSettings
    {
        public string queueEmail { get; set; }
        public string chimeHubUrl { get; set; }
        public QueueTargetValues target { get; set; }
        public ContextWindowSettings cwe { get; set; }
        public bool AllowAgentsToDisable { get; set; }

        public string dispatcherEmail { get; set; }
        public bool useDispatcherEmail { get; set; }

        public bool sendEmailOnTimeout { get; set; }
        public string sendEmailOnTimeoutRecipients { get; set; }
        public string sendEmailOnTimeoutSubject { get; set; }
        public string sendEmailOnTimeoutBody { get; set; }

        /// <summary>
        /// The queue must have a non-null Channel, because dispatcherEmail is read from it; null
        /// timeout-email strings become empty strings.
        /// </summary>
        public AdvancedQueueSettings(Data.Queue queue)
        {

            string chUrlFromSettings = Chime.Settings.ChimeSettings.ChimeHub.ChimeHubUrl ?? string.Empty;
            string chEngineID = Chime.Settings.ChimeSettings.ChimeHub.EngineID ?? string.Empty;
            // remove trailing slash
            if (chUrlFromSettings.EndsWith("/"))
                chUrlFromSettings = chUrlFromSettings.TrimEnd('/');

            cwe = new ContextWindowSettings(queue);
            target = new QueueTargetValues(queue);
            queueEmail = queue.QueueEmail;
            // With no engine ID the URL stays empty; for example, hub "hub/", engine "E1" and
            // queue 12 give "hub/chat/E1/12".
            chimeHubUrl = chEngineID.Equals(String.Empty) ? String.Empty :
                String.Format("{0}/chat/{1}/{2}", chUrlFromSettings, chEngineID, queue.QueueID);
            useDispatcherEmail = queue.UseQueueEmailAddress;
            dispatcherEmail = queue.Channel.ConnectionInfo;
            AllowAgentsToDisable = queue.AllowAgentsToDisable;
            sendEmailOnTimeout = queue.SendEmailOnTimeout;
            sendEmailOnTimeoutRecipients = queue.SendEmailOnTimeoutRecipients ?? string.Empty;
            sendEmailOnTimeoutSubject = queue.SendEmailOnTimeoutSubject ?? string.Empty;
            sendEmailOnTimeoutBody = queue.SendEmailOnTimeoutBody ?? string.Empty;
        }

        public AdvancedQueueSettings() { }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

    }

    /// <summary>
    /// Carries the queue's EnableCWE flag and ExpertUrl template, nested as the cwe member of the
    /// advanced settings.
    /// </summary>
    public class ContextWindowSettings
    {
        public ContextWindowSettings(Data.Queue queue)
        {
            cweEnabled = queue.EnableCWE;
            cweUrl = queue.ExpertUrl;
        }

        public ContextWindowSettings() { }

        public bool cweEnabled { get; set; }
        public string cweUrl { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
