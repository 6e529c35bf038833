using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Chime.Enums;
using DataLayer.DTOs.Alert;
using QueueBot.Interfaces;

namespace QueueBot.Base
{
    /// <summary>
    /// Delivers a queue's alerts through Chime's alert hub. Recipients who are agents of the queue are alerted while their presence
    /// is not offline; the presence of other recipients is unknown, so they are alerted at once.
    /// </summary>
    public class AlertManager : AlertManagerBase
    {
        public AlertManager(IIMQueue queue) : base(queue)
        {
        }

        public override bool CheckHealth()
        {
            // Healthy exactly while the processing thread is alive and not told to stop.
            return Running;
        }

        protected override IAlertHandler CreateAlertHandler(AlertIMAndTiming im)
        {
            var footer = Queue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.AlertFooter, new AlertSystemVariables(Queue, im.Alert)).Text;
            return new HubAlertHandler(im, footer);
        }

        protected override Task<Dictionary<SipUri, PresenceAvailability>> GetPresences(IReadOnlyCollection<SipUri> sipUris)
        {
            // Distinct is needed because ToDictionary throws on a duplicate URI. A null lookup
            // counts as Online.
            return Task.FromResult(sipUris.Distinct().ToDictionary(uri => uri, uri => Queue.ExpertList[uri.ToString()]?.PresenceState ?? PresenceAvailability.Online));
        }
    }
}
