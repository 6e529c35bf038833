/*
 * Posts the alert's model to the in-process event queue and reports the alert as sent at once.
 * Delivery runs later on the queue's own thread, so a failure there is only logged by the queue
 * and not reported back here. Only errors while building or posting the model mark the alert
 * unsent.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using DataLayer.DTOs.Alert;
using DataLayer.Eventing;
using log4net;

namespace QueueBot.Base
{
    /// <summary>
    /// Sends one alert delivery to Chime's alert hub, which shows it to the recipient.
    /// </summary>
    public class HubAlertHandler : AlertHandlerBase
    {
        private static readonly ILog Log = LogManager.GetLogger("AlertLogger." + MethodBase.GetCurrentMethod().DeclaringType);

        public HubAlertHandler(AlertIMAndTiming alertWrapper, string footer) : base(alertWrapper, footer)
        {
        }

        protected override Task CreateConversation()
        {
            try
            {
                EventQueue.Instance.PostEvent(AlertWrapper.Alert.GenerateModel());
                OnAlertSent(true);
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to send alert {AlertWrapper.Alert.AlertId} to {AlertWrapper.Alert.Recipient.Uri}", ex);
                OnAlertSent(false, "Error", ex.Message);
            }

            return Task.CompletedTask;
        }
    }
}
