using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Alert
{
    /// <summary>
    /// An alert to send to recipients of a queue (or to save as a template), as posted by the alert editor.
    /// </summary>
    public class EnhancedAlertModel
    {
        public EnhancedAlertModel()
        {
            Contents = new List<AlertContentModel>();
            Recipients = new List<AlertRecips>();
        }

        public EnhancedAlertModel(int queueId, AlertTemplateData template) : this()
        {
            QueueId = queueId;
            Contents = template.Contents;
            IsHighPriority = template.IsHighPriority;
            Recipients = template.Recipients.Select(r => new AlertRecips { Label = r, Value = r, ToolTip = r }).ToList();
            Settings = template.Settings;
        }

        public int QueueId { get; set; }
        public List<AlertContentModel> Contents { get; set; }
        public List<AlertRecips> Recipients { get; set; }
        public bool IsHighPriority { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public bool SendEmailOnExpiration { get; set; }
        public EnhancedAlertSettings Settings { get; set; }

        /// <summary>
        /// Dates to UTC; recipients trimmed, without empty and duplicate entries.
        /// </summary>
        public void FixUp()
        {
            DeliveryDate = DeliveryDate?.ToUniversalTime();
            ExpirationDate = ExpirationDate?.ToUniversalTime();
            Contents = Contents ?? new List<AlertContentModel>();
            Recipients = (Recipients ?? new List<AlertRecips>()).Where(r => !string.IsNullOrWhiteSpace(r?.Value))
                .Select(r => { r.Value = r.Value.Trim(); return r; }).Distinct().ToList();
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
