/*
 * Serves the log screens over authenticated GET routes: queue-specific log data as JSON, log files
 * as downloads, a system-information response, and zip archives of logs built in the background.
 * Every handler runs its work inside a lambda passed through MinRoleJson or MinRoleView with
 * MaxRolePermissions.EditUsers, and then through a TryCatch wrapper. Zip downloads take three
 * requests: ZipAsync or ZipAdvancedAsync queues a build on the shared LogDownloadManager.Instance
 * and returns an operationId, DownloadStatus polls with that id, and Download fetches the result.
 */
using System;
using Chime.Enums;
using ChimeSH.Model.Logs;
using Nancy;
using Nancy.Security;
using Nancy.Responses;


namespace ChimeSH.Modules
{
    public class LogsModule : NancyModule
    {
        public LogsModule()
        {

            // In the constructor this authentication requirement covers every route registered
            // below, including the handlers that do not repeat the call.
            this.RequiresMSOwinAuthentication();

            Get["/Home/Logs"] = Logs;
            Get["/Home/Logs/{id}"] = LogForQueue;
            Get["/Home/LogsTxt"] = DownloadLogFile;
            Get["/Home/LogsTxt/{id}"] = DownloadLogFileForQueue;
            Get["/Home/Logs/ZipAsync/{days}"] = StartLogDownload;
            Get["/Home/Logs/DownloadStatus/{operationId}"] = CheckDownloadStatus;
            Get["/Home/Logs/Download/{operationId}"] = EndLogDownload;
            Get["/Home/Logs/ZipAdvancedAsync"] = StartAdvancedDownload;
            Get["/Home/Logs/SystemInfo"] = SystemInfo;
        }

        private Object Logs(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();

            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.EditUsers, p =>
            {
                LogsModelJson model = new LogsModelJson(Request);
                return NancyUtils.JsonResponse(model);
            }));
        }

        private object LogForQueue(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();

            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.EditUsers, p =>
            {
                // The queue id comes from the {id} route segment, which has no constraint, and is
                // cast to int before the model is built.
                LogsModelJson model = new LogsModelJson((int)parameters.id);
                return NancyUtils.JsonResponse(model);
            }));
        }

        private object DownloadLogFile(dynamic parameters)
        {
            return this.TryCatchView((object)parameters, this.MinRoleView(MaxRolePermissions.EditUsers, p =>
            {
                // Builds the model from the current Request, unlike the {id} route below, which
                // builds it from a queue id.
                var model = new LogFileModel(this.Request);
                return model.GetResponse();
            }));
        }

        private object SystemInfo(dynamic parameters)
        {
            return this.TryCatchView((object)parameters, this.MinRoleView(MaxRolePermissions.EditUsers, p =>
            {
                return SystemInfoModel.GetResponse();
            }));
        }

        private object DownloadLogFileForQueue(dynamic parameters)
        {
            return this.TryCatchView((object)parameters, this.MinRoleView(MaxRolePermissions.EditUsers, p =>
            {
                var model = new LogFileModel((int)parameters.id);
                return model.GetResponse();
            }));
        }

        private object StartLogDownload(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.EditUsers, o =>
            {
                // The {days} segment is converted to int on assignment, and LogZipModel.Basic uses
                // it to shape the archive.
                int days = parameters.days;

                LogZipModel model = LogZipModel.Basic(days);

                // The returned operationId is the only handle the client has for the
                // DownloadStatus and Download routes. The file name is sent along with it.
                var operationId = LogDownloadManager.Instance.QueueZipDownload(model);
                return NancyUtils.JsonResponse(new
                {
                    operationId,
                    file = model.ZipFileName
                });
            }));
        }

        private object StartAdvancedDownload(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.EditUsers, o =>
            {
                // Unlike the basic route, the archive options come from the Request and not from a
                // route segment.
                LogZipModel model = LogZipModel.Advanced(Request);

                var operationId = LogDownloadManager.Instance.QueueZipDownload(model);
                return NancyUtils.JsonResponse(new
                {
                    operationId,
                    file = model.ZipFileName
                });
            }));
        }

        private object CheckDownloadStatus(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.EditUsers, o =>
            {
                // The route segment is converted to Guid. It must match an id returned earlier by
                // QueueZipDownload.
                Guid operationId = parameters.operationId;
                var result = LogDownloadManager.Instance.CheckForCompletion(operationId);

                return NancyUtils.JsonResponse(new
                {
                    operationId,
                    result
                });
            }));
        }

        private object EndLogDownload(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.EditUsers, o =>
            {
                Guid operationId = parameters.operationId;
                // Whatever GetDownload returns is handed back as the response itself, without
                // being wrapped in NancyUtils.JsonResponse.
                return LogDownloadManager.Instance.GetDownload(operationId);
            }));
        }
    }
}
