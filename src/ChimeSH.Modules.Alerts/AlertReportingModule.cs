/*
 * Serves alert charts and an alert report export over HTTP. The static constructor finds chart
 * classes by reflection and keeps one instance of each, keyed by class name; the chart routes look
 * charts up by that name. A chart name ending in "csv" returns the chart as a CSV file, and any
 * other name returns JSON. The export route checks that the alert belongs to the given queue, then
 * returns an in-memory zip holding a CSV and an HTML report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Chime.ReportUtilities;
using Chime.Reports;
using ChimeSH.Model.Alert;
using DataLayer;
using DataLayer.DTOs.Alert;
using Nancy;
using log4net;
using Newtonsoft.Json;
using Nancy.Security;
using System.IO;
using System.IO.Compression;
using System.Text;
using Chime.Enums;

namespace ChimeSH.Modules.Alerts
{
    public class AlertReportingModule : NancyModule {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly Dictionary<string, IAlertChart> Charts;

        static AlertReportingModule()
        {
            var current = typeof(IAlertChart);
            // Scans the assembly containing DummyReport for classes implementing IAlertChart and
            // creates each one once through its parameterless constructor; all requests share
            // these instances. Two such classes with the same simple name would make ToDictionary
            // throw.
            Charts = typeof(DummyReport).Assembly.GetTypes()
                .Where(t => current.IsAssignableFrom(t) && t.IsClass)
                .Select(t => new {instance = (IAlertChart) Activator.CreateInstance(t), t.Name})
                .ToDictionary(i => i.Name, i => i.instance);
        }

        public AlertReportingModule() {
            // Authentication applies to every route registered after it in this constructor.
            this.RequiresMSOwinAuthentication();

            Get["/Alerts/Chart/{Chart}/{alertId:int}"] = AlertChart;
            Get["/Alerts/Charts"] = GetAvailableAlertCharts;
            Get["/Alerts/{queueId}/{alertId}/ExportReport"] = ExportAlertReport;
        }

        private dynamic GetAvailableAlertCharts(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, o =>
            {
                // Each chart is mapped through AlertChartExtensions.AlertChart and the results are
                // sorted by Title.
                var charts = Charts.Select(r => AlertChartExtensions.AlertChart(r.Value)).OrderBy(r => r.Title);

                return NancyUtils.JsonResponse(charts);
            });
        }

        private dynamic AlertChart(dynamic parameters)
        {
            string chartAction = parameters.Chart;
            int alertId = parameters.alertId;

            // Permission is checked against the queue the alert belongs to, with -1 when no queue
            // id comes back.
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(AlertData.Instance.GetAlertQueueId(alertId) ?? -1, MaxRolePermissions.AlertAdmin, o => {
                if (IsCsvAction(chartAction))
                {
                    // Strips the suffix before the lookup, e.g. "TimelineCsv" becomes "Timeline"
                    // and the file for alert 42 is "Timeline-42.csv".
                    chartAction = GetBaseAction(chartAction);
                    string filename = $"{chartAction}-{alertId}.csv";
                    var chart = Charts[chartAction];
                    if (chart != null)
                    {
                        var output = chart.Chart(alertId, isCsv: true);
                        return NancyUtils.CsvResponse(output.ToCsv(), filename);
                    }
                }
                else
                {
                    var chart = Charts[chartAction];
                    
                    if (chart != null)
                    {
                        var output = chart.Chart(alertId, isCsv: false);
                        return NancyUtils.JsonResponse(output);
                    }
                }

                return NancyUtils.JsonResponse(null);
            }));
        }

        private static bool IsCsvAction(string chartAction)
        {
            // Case-insensitive, so "csv" and "CSV" both select CSV output.
            return chartAction.EndsWith("csv", StringComparison.InvariantCultureIgnoreCase);
        }

        private static string GetBaseAction(string csvAction)
        {
            // Removes the last three characters, which IsCsvAction has already matched as "csv".
            return csvAction.Substring(0, csvAction.Length - "csv".Length);
        }

        private dynamic ExportAlertReport(dynamic parameters)
        {
            int queueId = parameters.queueId;
            int alertId = parameters.alertId;

            return this.TryCatchView((object)parameters, this.MinRoleInQueueView(queueId, MaxRolePermissions.AlertAdmin, o =>
            {
                // The route's queueId only grants access if the alert is actually in that queue.
                if (AlertData.Instance.GetAlertQueueId(alertId) != queueId)
                    return this.NotAuthorizedView();
                AlertListRecord alert = AlertData.Instance.GetAlert(alertId);
                alert.GetTimeToDelivers();
                string report = AlertReportGenerator.GenerateAlertCsv(alert);
                // The archive is opened with leaveOpen set to true, so this stream stays usable
                // after the archive is disposed. Disposing the archive finishes the zip data
                // before it is returned.
                MemoryStream compressedData = new MemoryStream();
                using(ZipArchive zipfile = new ZipArchive(compressedData, ZipArchiveMode.Create, true))
                {
                    using(Stream csvStream = zipfile.CreateEntry($"alert-{alertId}.csv").Open())
                    {
                        MemoryStream reportStream = new MemoryStream(Encoding.UTF8.GetBytes(report));
                        reportStream.CopyTo(csvStream);
                    }
                    using(Stream csvChartStream = zipfile.CreateEntry($"alert-{alertId}.html").Open())
                    {
                        MemoryStream reportStream = new MemoryStream(Encoding.UTF8.GetBytes(AlertReportGenerator.GenerateContentHtml(alert)));
                        reportStream.CopyTo(csvChartStream);
                    }
                }
                // Runs after the using block, so the response gets the finished archive.
                return NancyUtils.ZipResponse(compressedData, $"alert-{alertId}.zip");
            }));
        }
    }
}
