/*
 * Exposes the HTTP routes for reports: it lists the available reports, runs queue or global
 * reports inline, and hands report and drill-down work to ReportDownloadManager for later polling
 * and download. All handlers look reports up in one static dictionary keyed by chart action. That
 * dictionary is filled by the static constructor and swapped wholesale by ReloadReports. In the
 * async flow, a start route (the POST report route or the drill-down GET routes) returns an
 * operation id, the client polls the status route with it, then calls the download route. The
 * download route picks JSON or CSV from the stored request's type and parameters. Queue reports
 * and drill-downs require at least RO role in the queues they touch, and global reports receive
 * the user's RO queue ids.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.Linq;


using Chime.ReportUtilities;
using Chime.Settings;

using log4net;
using Nancy;
using Nancy.Security;
using Chime.Enums;
using Chime.FusionCharts;
using ChimeSH.Model.Reporting;
using DataLayer;

namespace ChimeSH.Modules
{
    public class ReportModule : NancyModule
    {
        private static readonly ILog Log;

        /// <summary>
        /// Shared by every module instance and request. ReloadReports assigns a new dictionary
        /// instead of editing this one, so a lookup already holding the old reference keeps working
        /// against it.
        /// </summary>
        private static IDictionary<string, IReport> Reports { get; set; }

        static ReportModule()
        {
            // The static constructor has no instance to ask for its type, so the logger name comes
            // from the declaring type of the running method via reflection.
            Log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

            // Runs once, before the first use of the class, so every handler can assume Reports is
            // loaded.
            Reports = new ReportLoader().LoadReports();
        }

        public static void ReloadReports()
        {
            // Replaces the whole dictionary; reports added or removed by the loader become visible
            // to the next lookup in any handler.
            Reports = new ReportLoader().LoadReports();
        }

        public ReportModule()
        {
            // A literal route and "/Report/{chartAction}" both match a one-segment path; Nancy
            // ranks literal segments above captures, so these fixed names are not treated as chart
            // actions.
            Get["/Report/GetAvailableGlobalReports"] = GetAvailableGlobalReports;

            Get["/Report/GetQueueBasicReports"] = _ => NancyUtils.JsonResponse(GetReportsByCategory(ReportCategory.Basic));

            Get["/Report/GetQueueAgentReports"] = _ => NancyUtils.JsonResponse(GetReportsByCategory(ReportCategory.Agent));

            Get["/Report/GetQueuePerformanceReports"] = _ => NancyUtils.JsonResponse(GetReportsByCategory(ReportCategory.Performance));

            // Text analytics merges two categories into one list, e.g. both Analytics and
            // Sentiment queue reports, sorted together by title.
            Get["/Report/GetQueueTextAnalyticsReports"] = _ => NancyUtils.JsonResponse(GetReportsByCategory(ReportCategory.Analytics, ReportCategory.Sentiment));

            Get["/Report/GetQueueBotReports"] = _ => NancyUtils.JsonResponse(GetReportsByCategory(ReportCategory.Bot));
            
            // This path has one more segment than "/Report/{chartAction}", so drill-down requests
            // never reach QueueReport.
            Get["/Report/DrillDown/{chartAction}"] = DrillDown;

            Get["/Report/DrillDown/{chartAction}/CSV"] = DrillDownCsv;
            
            Get["/Report/{chartAction}"] = QueueReport;

            Post["/Async/Report/{chartAction}"] = StartQueueReportAsync;

            Get["/Async/Report/Status/{operationId}"] = GetReportStatusAsync;

            Get["/Async/Report/Download/{operationId}"] = DownloadReportAsync;
        }

        /// <summary>
        /// Looks up the report by the route's chartAction and answers 404 if it is absent. A report
        /// that supports drill-down has its work queued after the queue access check, and the
        /// result is fetched later through the download route. Any other report yields a 500 with a
        /// message, and any exception yields a 500 carrying the exception message.
        /// </summary>
        private dynamic DrillDown(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();

            try
            {
                Log.Debug((string)parameters.chartAction);

                IReport report;

                if (!Reports.TryGetValue((string)parameters.chartAction, out report))
                {
                    return HttpStatusCode.NotFound; // HTTP 404;
                }

                if (report is IDrillDownReport r)
                {
                    // The raw "params" query value is used three times: it is parsed for queue
                    // ids, stored with the queued work, and embedded in the suggested file name.
                    string drilldownParams = ((string)Context.Request.Query["params"]);
                    if (!IsReaderOfEachQueue(drilldownParams))
                        return this.FailureResponse().WithStatusCode(HttpStatusCode.Forbidden);

                    // Nothing runs here; the manager keeps the params and the r.DrillDown delegate
                    // and returns the id that the status and download routes take.
                    Guid drilldownReportOperationId = ReportDownloadManager.Instance.QueueDrilldownRequest(drilldownParams, r.DrillDown);

                    return NancyUtils.JsonResponse(new ReportRequestModel()
                    {
                        OperationId = drilldownReportOperationId,
                        Filename = "Drilldown-" + drilldownParams + ".json"
                    });
                }
                else
                {
                    var resp = NancyUtils.JsonResponse("Drilldown unavailable");
                    resp.StatusCode = HttpStatusCode.InternalServerError;
                    return resp;
                }
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                var resp = NancyUtils.JsonResponse(e.Message);
                resp.StatusCode = HttpStatusCode.InternalServerError;
                return resp;
            }
        }

        // the drill-down's queues (its parameters' second part) are each ones the user may read reports of
        private bool IsReaderOfEachQueue(string drilldownParams)
        {
            // All is true for an empty sequence, so params that yield no Ids pass this check;
            // otherwise every id needs at least RO role for the current user.
            return new DrillDownArgs(drilldownParams).Ids.All(queueId => ChimeRoleProvider.GetMaximumRoleForUserInQueue(NancyUtils.GetUsername(Context), queueId) >= MaxRolePermissions.RO);
        }

        /// <summary>
        /// Same steps as DrillDown. The difference is that the stored params carry a ";csv" marker,
        /// which DownloadReportAsync checks to return CSV instead of JSON.
        /// </summary>
        private dynamic DrillDownCsv(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();

            try
            {
                Log.Debug((string)parameters.chartAction);

                IReport report;

                if (!Reports.TryGetValue((string)parameters.chartAction, out report))
                {
                    return HttpStatusCode.NotFound; // HTTP 404;
                }

                if (report is IDrillDownReport r)
                {
                    string drilldownParams = ((string)Context.Request.Query["params"]);
                    if (!IsReaderOfEachQueue(drilldownParams))
                        return this.FailureResponse().WithStatusCode(HttpStatusCode.Forbidden);

                    // The marker is appended only after the access check, so DrillDownArgs parses
                    // the params exactly as sent. It also lands in the file name: params "abc"
                    // give "Drilldown-abc;csv.csv".
                    drilldownParams += ";csv";

                    Guid drilldownReportOperationId = ReportDownloadManager.Instance.QueueDrilldownRequest(drilldownParams, r.DrillDown);

                    return NancyUtils.JsonResponse(new ReportRequestModel()
                    {
                        OperationId = drilldownReportOperationId,
                        Filename = "Drilldown-" + drilldownParams + ".csv"
                    });
                }
                else
                {
                    var resp = NancyUtils.JsonResponse("Drilldown unavailable");
                    resp.StatusCode = HttpStatusCode.InternalServerError;
                    return resp;
                }
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                var resp = NancyUtils.JsonResponse(e.Message);
                resp.StatusCode = HttpStatusCode.InternalServerError;
                return resp;
            }
        }

        /// <summary>
        /// Builds ReportParams from the query and route, logs the request, resolves the report by
        /// BaseChartAction, picks the delegate the manager will run later, and returns its
        /// operation id. No chart is produced during this call.
        /// </summary>
        private dynamic StartQueueReportAsync(dynamic parameters)
        {
            IReport report;
            Func<ReportParams, ChartBase> action;
            ReportParams reportParams;

            this.RequiresMSOwinAuthentication();
            
            try
            {
                reportParams = new ReportParams(Request.Query, parameters.chartAction);
                DataLayer.ReportData.Instance.LogReportRequest(reportParams.ChartAction);

                if (!Reports.TryGetValue(reportParams.BaseChartAction, out report))
                {
                    return this.FailureResponse("No Report with name " + reportParams.ChartAction + " found")
                        .WithStatusCode(HttpStatusCode.NotFound);
                }

                action = null;

                // A global request is honoured only if the report implements IGlobalReport. If
                // IsGlobal is set but the report is only an IQueueReport, control falls to the
                // queue branch and its permission check.
                if (reportParams.IsGlobal && report is IGlobalReport globalReport)
                {
                    List<int> queueIds = ChimeRoleProvider.GetROQueueIdsForUser(NancyUtils.GetUsername(Context));

                    // AddRange appends the user's RO queue ids to whatever QueueIds already holds;
                    // the global delegate receives them through reportParams.
                    reportParams.QueueIds.AddRange(queueIds);
                    
                    action = globalReport.Global;
                }
                else if (report is IQueueReport queueReport)
                {
                    var permissions = ChimeRoleProvider.GetMaximumRoleForUserInQueue(NancyUtils.GetUsername(Context), reportParams.QueueId);

                    if (permissions >= MaxRolePermissions.RO)
                    {
                        action = queueReport.Queue;
                    }
                    else
                    {
                        return this.FailureResponse().WithStatusCode(HttpStatusCode.Forbidden);
                    }
                }

                // Reached when no branch applied, e.g. IsGlobal is false and the report implements
                // only IGlobalReport.
                if (action == null)
                {
                    return this.FailureResponse(String.Format("Unable to generate report {0}", (object)parameters.chartAction))
                        .WithStatusCode(HttpStatusCode.BadRequest);
                }

                Guid operationId = ReportDownloadManager.Instance.QueueReportRequest(reportParams, action);

                // CsvDownloadFileName is returned even when the request is not for CSV.
                return NancyUtils.JsonResponse(new ReportRequestModel()
                {
                    OperationId = operationId,
                    Filename = reportParams.CsvDownloadFileName
                });

                
            }
            catch (ArgumentException e)
            {
                // An ArgumentException from any step is answered with 400, and every other
                // exception with 500; both carry the exception message.
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return this.FailureResponse(e.Message).WithStatusCode(HttpStatusCode.BadRequest);
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return this.FailureResponse(e.Message).WithStatusCode(HttpStatusCode.InternalServerError);
            }
        }
        
        private dynamic GetReportStatusAsync(dynamic parameters)
        {
            // Reports only whether the operation has finished; the result itself is fetched by
            // DownloadReportAsync.
            return this.TryCatchJson2((object)parameters, o =>
            {
                // The captured route value is converted to Guid through the dynamic binder, so a
                // value that is not a GUID fails here inside TryCatchJson2.
                Guid operationId = parameters.operationId;
                bool complete = ReportDownloadManager.Instance.CheckForCompletion(operationId);
                return NancyUtils.JsonResponse(new ReportStatusModel()
                {
                    OperationId = operationId,
                    Completed = complete
                });
            });
        }

        /// <summary>
        /// Requires RO role through MinRoleJson, fetches the stored request by operation id, and
        /// dispatches on its concrete type. A report yields its chart as CSV or JSON, and a
        /// drill-down yields its result as CSV or JSON; any other type throws.
        /// </summary>
        private dynamic DownloadReportAsync(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.RO, (o) =>
            {
                Guid operationId = parameters.operationId;
                IReportRequest reportRequest = ReportDownloadManager.Instance.GetReport(operationId);
                ReportRequest r = reportRequest as ReportRequest;
                if (r != null)
                {
                    // Task.Result blocks until the queued work finishes, so downloading before the
                    // status route reports completion waits here.
                    ChartBase chart = r.ResultTask.Result;
                    // Only the CSV path rejects a null chart; the JSON path serializes whatever
                    // the task produced.
                    if (r.Params.IsCsv)
                    {
                        if (chart == null)
                        {
                            throw new InvalidOperationException("Failed to create chart");
                        }
                        return NancyUtils.CsvResponse(chart.ToCsv(), r.Params.CsvDownloadFileName);
                    }
                    else
                    {
                        return NancyUtils.JsonResponse(chart);
                    }
                }
                DrilldownRequest d = reportRequest as DrilldownRequest;
                if (d != null)
                {
                    if (d.Params.Contains(";csv"))
                    {
                        var result = d.ResultTask.Result;
                        // The grid is sanitized only on the CSV path, just before conversion,
                        // leaving JSON drill-downs untouched.
                        result.SanitizeDrillDownGridForCSV();
                        // Newlines in the stored params become spaces in the file name; the ";csv"
                        // marker stays in it.
                        return NancyUtils.CsvResponse(result.ToCsv(), "Drilldown-" + d.Params.Replace("\n", " ") + ".csv");
                    }
                    else
                    {
                        return NancyUtils.JsonResponse(d.ResultTask.Result);
                    }
                }
                throw new InvalidOperationException("Unknown response type");
            }));
        }


        /// <summary>
        /// Synchronous counterpart of StartQueueReportAsync: the same lookup and branch choice, but
        /// the chart is built inline and returned directly.
        /// </summary>
        private dynamic QueueReport(dynamic parameters)
        {
            IReport report;
            ChartBase chart;

            this.RequiresMSOwinAuthentication();
            
            try
            {
                ReportParams reportParams = new ReportParams(Request.Query, parameters.chartAction);
                DataLayer.ReportData.Instance.LogReportRequest(reportParams.ChartAction);

                if (!Reports.TryGetValue(reportParams.BaseChartAction, out report))
                {
                    // Unlike the async start route, a missing report here gets a bare 404 with no
                    // message body.
                    return HttpStatusCode.NotFound;
                }

                // If neither branch below assigns chart, a JSON request returns a serialized null.
                // A CSV request throws on the next check instead, which the catch turns into a
                // 500.
                chart = null;

                if (reportParams.IsGlobal && report is IGlobalReport globalReport)
                {
                    List<int> queueIds = ChimeRoleProvider.GetROQueueIdsForUser(NancyUtils.GetUsername(Context));

                    reportParams.QueueIds.AddRange(queueIds);

                    chart = globalReport.Global(reportParams);

                }
                else if (report is IQueueReport queueReport)
                {
                    var permissions = ChimeRoleProvider.GetMaximumRoleForUserInQueue(NancyUtils.GetUsername(Context), reportParams.QueueId);

                    if (permissions >= MaxRolePermissions.RO)
                    {
                        chart = queueReport.Queue(reportParams);
                    }
                    else
                    {
                        return this.FailureResponse().WithStatusCode(HttpStatusCode.Forbidden);
                    }
                }

                if (reportParams.IsCsv)
                {
                    if (chart == null)
                    {
                        throw new InvalidOperationException("Failed to create chart");
                    }

                    return NancyUtils.CsvResponse(chart.ToCsv(), reportParams.CsvDownloadFileName);
                }

                return NancyUtils.JsonResponse(chart);
            }
            catch (ArgumentException e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return this.FailureResponse(e.Message).WithStatusCode(HttpStatusCode.BadRequest);
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return this.FailureResponse(e.Message).WithStatusCode(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Keeps only IQueueReport entries whose Category is among the given ones and maps each to
        /// its QueueChart controller, ordered by Title. The query is deferred, so Reports is read
        /// when the result is enumerated during serialization.
        /// </summary>
        private static IOrderedEnumerable<ChartController> GetReportsByCategory(params ReportCategory[] categories)
        {
            return Reports.Select(r => r.Value as IQueueReport)
                .Where(r => r != null && categories.Contains(r.Category))
                .Select(r => r.QueueChart())
                .OrderBy(r => r.Title);
        }

        /// <summary>
        /// Lists every report implementing IGlobalReport as its GlobalChart, grouped by Category
        /// and then by Title; reports that are only queue reports are left out.
        /// </summary>
        private static dynamic GetAvailableGlobalReports(dynamic parameters)
        {
            return NancyUtils.JsonResponse(Reports.Select(r => r.Value as IGlobalReport)
                .Where(r => r != null)
                .Select(r => r.GlobalChart())
                .OrderBy(r => r.Category)
                .ThenBy(r => r.Title));
        }
    }
}
