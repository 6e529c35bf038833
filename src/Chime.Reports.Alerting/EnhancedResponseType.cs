/*
 * Builds a pie chart of how recipients responded to one alert. The alert and its delivery records
 * are loaded, and the deliveries are counted into buckets chosen by the alert's enhanced style.
 * Each bucket becomes one slice whose value is the count formatted in the invariant culture. CSV
 * output also gets two column headings.
 */
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using DataLayer.DTOs.Alert;
using System.Collections.Generic;
using System.Linq;

namespace Chime.Reports.Alerting
{
	public class EnhancedResponseType : IAlertChart
	{
		public string Title => "Enhanced Alert Responses";

		public string ChartType => "pie3d";

		public ChartBase Chart(int alertId, bool isCsv = false)
		{
			var alert = AlertData.Instance.GetAlert(alertId);
			var deliveries = AlertData.Instance.GetAlertDeliveryStats(alertId).DeliveryRecords;

			Dictionary<string, int> categories = CountResponses(alert, deliveries);

			var chart = new Chart(ChartInfo.IntData(Title), 
				categories.Select(kv => new ChartData(kv.Key, kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), ""))
				.ToArray());

			// Headings are added only for CSV export; the chart itself needs none.
			if (isCsv)
			{
				chart.CsvHeadings.Add("Alert Response");
				chart.CsvHeadings.Add("Count");
			}

			return chart;
		}

		/// <summary>
		/// Each branch for a known style counts deliveries with no DeliveryTime as not delivered,
		/// and delivered ones with no OptionSelected as no response. Style-specific buckets count
		/// deliveries whose OptionSelected equals that option's value. The style checks run in
		/// order OK, YesNo, Acknowledge, NoButton, so when several flags are set the first match
		/// wins. Example: with 10 deliveries, 2 undelivered, 5 delivered with no choice and 3 Yes,
		/// a YesNo alert gives 2, 5, 3 and 0.
		/// </summary>
		private static Dictionary<string, int> CountResponses(AlertListRecord alert, List<AlertDeliveryRecord> deliveries)
		{
			// Without enhanced settings only the two basic buckets exist, so a delivery that has a
			// selected option is counted in neither.
			if (alert.EnhancedSettings == null)
			{
				return new Dictionary<string, int>
				{
					{ "Not Delivered Yet", deliveries.Count(d => !d.DeliveryTime.HasValue) },
					{ "No Response", deliveries.Count(d => !d.OptionSelected.HasValue && d.DeliveryTime.HasValue) }
				};
			}
			else if (alert.EnhancedSettings.AlertStyle.HasFlag(AlertStyle.Ok))
			{
				return new Dictionary<string, int>
				{
					{ "Not Delivered Yet", deliveries.Count(d => !d.DeliveryTime.HasValue) },
					{ "No Response", deliveries.Count(d => !d.OptionSelected.HasValue && d.DeliveryTime.HasValue) },
					{ "OK", deliveries.Count(d => d.OptionSelected == (int)AlertResponseOptions.OK)  }
				};
			}
			else if (alert.EnhancedSettings.AlertStyle.HasFlag(AlertStyle.YesNo))
			{
				return new Dictionary<string, int>
				{
					{ "Not Delivered Yet", deliveries.Count(d => !d.DeliveryTime.HasValue) },
					{ "No Response", deliveries.Count(d => !d.OptionSelected.HasValue && d.DeliveryTime.HasValue) },
					{ "Yes", deliveries.Count(d => d.OptionSelected == (int)AlertResponseOptions.Yes)  },
					{ "No", deliveries.Count(d => d.OptionSelected == (int)AlertResponseOptions.No)  }
				};
			}
			else if (alert.EnhancedSettings.AlertStyle.HasFlag(AlertStyle.Acknowledge))
			{
				return new Dictionary<string, int>
				{
					{ "Not Delivered Yet", deliveries.Count(d => !d.DeliveryTime.HasValue) },
					{ "No Response", deliveries.Count(d => !d.OptionSelected.HasValue && d.DeliveryTime.HasValue) },
					{ "Acknolwedged", deliveries.Count(d => d.OptionSelected == (int)AlertResponseOptions.Acknowledged) }
				};
			}
			else if (alert.EnhancedSettings.AlertStyle.HasFlag(AlertStyle.NoButton))
			{
				return new Dictionary<string, int>
				{
					{ "Not Delivered Yet", deliveries.Count(d => !d.DeliveryTime.HasValue) },
					{ "No Response", deliveries.Count(d => !d.OptionSelected.HasValue && d.DeliveryTime.HasValue) },
					{ "Viewed", deliveries.Count(d => d.OptionSelected == (int)AlertResponseOptions.Viewed) }
				};
			}

			// Reached when the style has none of the four flags checked above; all deliveries then
			// go into one slice.
			return new Dictionary<string, int>
			{
				{ "Unknown", deliveries.Count }
			};
		}
	}
}
