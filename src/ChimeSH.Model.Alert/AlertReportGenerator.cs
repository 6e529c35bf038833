/*
 * Builds an alert's export files from one AlertListRecord. GenerateAlertCsv writes a nine-column
 * summary block, a blank line and then a delivery table with one row per delivery record.
 * GenerateContentHtml wraps each content's title and body in a minimal HTML page. Both CSV tables
 * pass their times through Format, so they share one text form for times.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using CsvHelper;
using DataLayer.DTOs.Alert;

namespace ChimeSH.Model.Alert
{
    /// <summary>The files of an alert's report export: its deliveries as CSV and its content as HTML.</summary>
    public static class AlertReportGenerator
    {
        public static string GenerateAlertCsv(AlertListRecord alert)
        {
            var writer = new StringWriter();
            var csv = new CsvWriter(writer);
            foreach (var field in new[] { "Alert ID", "Title", "Sender", "Created", "Scheduled For", "Expires", "High Priority", "Status", "Recipients" })
            {
                csv.WriteField(field);
            }
            csv.NextRecord();
            // Title comes from the first content only; an alert with no contents gets an empty
            // cell.
            foreach (var field in new[] { alert.AlertID.ToString(), alert.Contents.FirstOrDefault()?.Title, alert.ExpertName, Format(alert.CreatedAt),
                Format(alert.ScheduledFor), Format(alert.ExpiresAt), alert.IsHighPriority.ToString(), alert.Status, alert.TotalCount.ToString() })
            {
                // Nulls become empty cells, so the row keeps all nine columns.
                csv.WriteField(field ?? string.Empty);
            }
            csv.NextRecord();
            // The second NextRecord ends an empty record, which leaves a blank line between the
            // two tables.
            csv.NextRecord();
            foreach (var field in new[] { "Recipient", "Address", "Delivery", "Delivered", "Viewed", "Time To Delivery", "Response", "Last Presence" })
            {
                csv.WriteField(field);
            }
            csv.NextRecord();
            foreach (var d in alert.AllDeliveryRecords)
            {
                foreach (var field in new[] { d.RecipientDisplay, d.RecipientURI, d.DeliveryType.ToString(), Format(d.DeliveryTime), Format(d.ViewedAt),
                    d.TimeToDelivery?.ToString(@"hh\:mm\:ss"), d.OptionSelected.HasValue ? ((AlertResponseOptions)d.OptionSelected.Value).ToString() : null, d.LastPresenceStr })
                {
                    csv.WriteField(field ?? string.Empty);
                }
                csv.NextRecord();
            }
            return writer.ToString();
        }

        public static string GenerateContentHtml(AlertListRecord alert)
        {
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Alert ")
                .Append(alert.AlertID).Append("</title></head><body>");
            foreach (var content in alert.Contents)
            {
                // Titles are HTML-encoded; bodies go in as they are, as markup.
                html.Append("<h1>").Append(WebUtility.HtmlEncode(content.Title)).Append("</h1><div>").Append(content.Body).Append("</div>");
            }
            return html.Append("</body></html>").ToString();
        }

        private static string Format(DateTime? time)
        {
            // Round-trip ISO 8601 text in the invariant culture; a null time stays null.
            return time?.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
