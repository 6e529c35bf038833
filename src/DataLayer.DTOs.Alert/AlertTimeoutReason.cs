using System;

namespace DataLayer.DTOs.Alert
{
    /// <summary>
    /// Why an attempt to deliver an alert failed.
    /// </summary>
    public class AlertTimeoutReason
    {
        public AlertTimeoutReason(string reason, string message)
        {
            // This is local time, unlike the UTC dates used for alert delivery and expiry.
            Time = DateTime.Now;
            Reason = reason;
            Message = message;
        }

        public DateTime Time { get; }
        public string Reason { get; }
        public string Message { get; }
    }
}
