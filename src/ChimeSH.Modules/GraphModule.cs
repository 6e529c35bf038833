/*
 * Serves GET /graph/channels as a JSON list of channel info from the directory helper. A non-empty
 * search query goes straight to GetChannels(search) on each request. Without one, the full list is
 * read from the dashboard cache under "teams_channels". On a cache miss it is fetched and written
 * back for sixty seconds. Any exception is logged with the request method and URL and answered
 * with status 500 and the exception message.
 */
using System;
using System.Collections.Generic;
using Chime.DirectoryServices;
using GraphApi = Chime.DirectoryServices.GraphApi;
using log4net;
using Nancy;
using Newtonsoft.Json;

namespace ChimeSH.Modules
{
    public class GraphModule : NancyModule
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public GraphModule()
        {
            Get["/graph/channels"] = GetChannels;
        }

        private object GetChannels(dynamic parameters)
        {
            try
            {
                var graphApi = ADHelper.Get();

                //if search param is present, search for channels
                string search = Request.Query["search"];
                if (!string.IsNullOrEmpty(search))
                {
                    // Search results are never cached, so each search request calls the directory.
                    return NancyUtils.JsonResponse(graphApi.GetChannels(search).Result);
                }
                else
                {
                    // A null result from TryRead is treated as a miss.
                    List<GraphApi.ChannelInfo> channels = DashboardCacheHelper.Instance.TryRead<List<GraphApi.ChannelInfo>>("teams_channels");

                    if (channels == null)
                    {
                        // Blocking on Result wraps failures in an AggregateException, and the
                        // catch below reports that exception's message.
                        channels = graphApi.GetChannels().Result;
                        // TimeSpan.FromMinutes(1).TotalSeconds evaluates to 60.0, the expiry
                        // passed to Write.
                        DashboardCacheHelper.Instance.Write("teams_channels", channels, TimeSpan.FromMinutes(1).TotalSeconds);
                    }

                    return NancyUtils.JsonResponse(channels);
                }
            }
            catch(Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}" + string.Format(" - {0} {1}", Context.Request.Method, Context.Request.Url), e);
                return this.FailureResponse(e.Message).WithStatusCode(HttpStatusCode.InternalServerError);
            }
        }
    }
}
