/*
 * Serves, stores and installs Teams app packages for a queue, keeping manifests and icons as files
 * in one shared folder named {packageId}.json, {packageId}_color.png and {packageId}_outline.png.
 * Every route requires OWIN authentication, and all except the install-progress route also require
 * the CanManageQueue role in the queue. Manifest reads return the cached file for a bot or
 * generate and cache one, then align its version with the service's version before returning it.
 * Install routes start work in the background and return at once with an operation id, which the
 * client then polls through the progress route.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.Utils;
using ChimeSH;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses;
using Nancy.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Chime;
using ChimeSH.Model.Queues;
using ChimeSH.Model.Utility;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Alert;

namespace ChimeSH.Modules.Queues
{
    using QueueRecord = DataLayer.DTOs.QueueRecord;
    public class AppPackageModule : NancyModule
    {
        /// <summary>
        /// The logger is named after the declaring type, found by reflection on the static
        /// initializer.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This is a relative path, so the folder is resolved against the process's current
        /// directory, not the assembly's location.
        /// </summary>
        public const string TeamAppManifestPath = "./AppManifests";

        /// <summary>
        /// Runs once, before the module is first used. A failure to create the folder is logged but
        /// not rethrown, so the module still loads.
        /// </summary>
        static AppPackageModule()
        {
            try
            {
                if (!Directory.Exists(TeamAppManifestPath))
                {
                    Directory.CreateDirectory(TeamAppManifestPath);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
            }
        }

        public AppPackageModule()
        {
            // Applies to every route registered below.
            this.RequiresMSOwinAuthentication();

            Get["/Queues/{id}/TeamsPackage"] = DownloadTeamsPackages;
            Get["/Queues/{queueId}/DownloadTeamPackage/{packageId}"] = DownloadTeamPackageForManifest;
            Post["/Queues/{id}/InstallTeamsPackages"] = InstallTeamsPackage;
            Post["/Queues/{id}/InstallTeamsPackage/{packageId}"] = InstallTeamsPackageById;

            // Unlike the other routes, this one has no queue role check; the operation id is its
            // only key.
            Get["/Queues/TeamsInstallProgress/{operationId}"] = GetStatus;

            Get["/Queues/{id}/Manifest"] = GetManifestForQueue;
            Get["/Queues/{id}/Manifests"] = GetAllManifestsForQueue;
            Post["/Queues/{queueId}/SaveManifest"] = SaveManifest;

            Get["/Queues/{queueId}/TeamsAppPackageColorIcon/{packageId}"] = GetColorIcon;
            Get["/Queues/{queueId}/TeamsAppPackageOutlineIcon/{packageId}"] = GetOutlineIcon;

            Post["/Queues/{queueId}/TeamsAppPackageColorIcon/{packageId}"] = UploadColorIcon;
            Post["/Queues/{queueId}/TeamsAppPackageOutlineIcon/{packageId}"] = UploadOutlineIcon;
        }

        private object SaveManifest(dynamic parameters)
        {
            int queueId = parameters.queueId;

            // The role check wraps the handler, so nothing is bound or written unless the caller
            // can manage the queue.
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.CanManageQueue, (o) =>
            {
                var manifest = this.Bind<Manifest>();

                // The file is keyed by the client-supplied manifest Id and overwrites any existing
                // file. When the Id is a bot id, this replaces the manifest that LoadManifest
                // would otherwise generate for that bot.
                string manifestJson = JsonConvert.SerializeObject(manifest, Formatting.Indented);
                // Rejects ids with a directory part: "../x" fails because GetFileName yields "x".
                if (!IsPlainFileName(manifest.Id))
                    return this.FailureResponse("Invalid package id", null);
                string filename = Path.Combine(TeamAppManifestPath, manifest.Id + ".json");
                Log.Info("Saving manifest as " + filename);
                File.WriteAllText(filename, manifestJson);

                return this.SuccessResponse();
            }));
        }

        /// <summary>
        /// True only when the name has no directory component; for example "abc" passes and "a/b"
        /// does not.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return name == Path.GetFileName(name);
        }

        private object GetStatus(dynamic parameters)
        {
            // Parsing happens before the TryCatchJson2 wrapper, so a malformed id throws outside
            // it.
            Guid operationId = Guid.Parse(parameters.operationId);

            return this.TryCatchJson2((object)parameters, o =>
            {
                return NancyUtils.JsonResponse(AppInstallStatusTracker.GetAppInstallStatus(operationId));
            });
        }

        private object GetAllManifestsForQueue(dynamic parameters)
        {
            int queueId = parameters.id;

            // Returns the queue's primary bot manifest first, then one manifest per alias, in
            // alias order.
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.CanManageQueue, (o) =>
            {
                var queueRecord = EngineData.Instance.GetQueueDefinition(queueId);
                var credsForQueue = AlertData.Instance.GetLoginCredentialsForQueue(queueId);
                var aliases = AlertData.Instance.GetAliasesFor(queueId);

                List<Manifest> result = new List<Manifest>();

                // First let's load/generate the primary bot manifest for this queue
                string appName = queueRecord.Name;
                string manifestJson = LoadManifest(credsForQueue, queueRecord, appName);
                result.Add(JsonConvert.DeserializeObject<Manifest>(manifestJson));

                // Next let's handle the secondary app manifests from the channel names (if any)
                for (int i = 0; i < aliases.Count; i++)
                {
                    var alias = aliases[i];
                    // Aliases are numbered from 1. For a queue named "Help" with two aliases, the
                    // app names are "Help", "Help Channel 1" and "Help Channel 2".
                    manifestJson = LoadManifest(alias, queueRecord, string.Format("{0} Channel {1}", appName, (i + 1)));
                    result.Add(JsonConvert.DeserializeObject<Manifest>(manifestJson));
                }

                // Lastly, since the manifests may be loaded from cache, let's ensure that they always match the current version
                foreach (var manifest in result)
                {
                    // Patches only the returned objects; the cached files on disk are left
                    // unchanged.
                    PatchManifestVersion(manifest);
                }

                return NancyUtils.JsonResponse(result);
            }));
        }

        /// <summary>
        /// The cache is keyed by creds.BotId alone. Once the file exists, later changes to the
        /// queue record or appName have no effect until the file is replaced, for example through
        /// SaveManifest.
        /// </summary>
        private static string LoadManifest(QueueLoginCredentials creds, QueueRecord record, string appName)
        {
            string manifestJson;
            string filename = Path.Combine(TeamAppManifestPath, creds.BotId + ".json");
            if (File.Exists(filename))
            {
                Log.Info("Loading manifest from " + filename);
                manifestJson = File.ReadAllText(filename);
            }
            else
            {
                Log.Info("Generating manifest for bot " + creds.BotId);
                // Ticks change on every generation, so each newly generated manifest gets a
                // distinct entry-page value.
                long timestampForEntryPage = DateTime.Now.Ticks; // use an arbitrary value to avoid caching
                manifestJson = BotManifestGenerator.BuildManifestFile(creds, record, appName, timestampForEntryPage);
                // Writing the generated JSON means later calls read the file instead of
                // regenerating it.
                File.WriteAllText(filename, manifestJson);
            }
            return manifestJson;
        }

        private static void PatchManifestVersion(Manifest manifest)
        {
            if (Version.TryParse(manifest.Version, out Version v))
            {
                if (v.Revision == -1)
                    return;

                // otherwise, build a new version from the service's 3-part version number and keep the manifest's revision
                Version ver = typeof(ChimeService).Assembly.GetName().Version;
                // When the first three parts already match, the string stays as it was.
                if (ver.ToString(3) != v.ToString(3))
                {
                    manifest.Version = $"{ver.ToString(3)}.{v.Revision}";
                }
            }
        }

        /// <summary>
        /// Same steps as the primary entry in GetAllManifestsForQueue, but returns a single
        /// manifest.
        /// </summary>
        private object GetManifestForQueue(dynamic parameters)
        {
            int queueId = parameters.id;

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.CanManageQueue, (o) =>
                {
                    var queueRecord = EngineData.Instance.GetQueueDefinition(queueId);
                    string appName = queueRecord.Name;
                    var credsForQueue = AlertData.Instance.GetLoginCredentialsForQueue(queueId);
                    string manifestJson = LoadManifest(credsForQueue, queueRecord, appName);
                    var manifest = JsonConvert.DeserializeObject<Manifest>(manifestJson);

                    // we'll do this every time the manifest is pulled from cache
                    PatchManifestVersion(manifest);

                    return NancyUtils.JsonResponse(manifest);
                }));
        }

        private object DownloadTeamsPackages(dynamic parameters)
        {
            int queueId = parameters.id;

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.CanManageQueue, (o) =>
            {
                string queueName = DataLayer.QueueData.Instance.GetQueueName(queueId);
                // Returns one zip holding the packages from MakeBotManifests for the whole queue,
                // named after the queue.
                return NancyUtils.ZipResponse(BotManifestGenerator.MakeBotManifests(queueId), queueName + "-bots.zip");
            }));
        }

        /// <summary>
        /// Builds a package only from a previously cached or saved manifest file. The zip is named
        /// from the manifest's short name, not from the route's packageId.
        /// </summary>
        private object DownloadTeamPackageForManifest(dynamic parameters)
        {
            int queueId = parameters.queueId;
            string packageId = parameters.packageId;

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.CanManageQueue, (o) =>
            {
                string filename = Path.Combine(TeamAppManifestPath, packageId + ".json");
                // When no file exists, it returns a failure response rather than generating a
                // manifest.
                if (File.Exists(filename))
                {
                    Log.Info("Loading manifest from " + filename);
                    string manifestJson = File.ReadAllText(filename);
                    var manifest = JsonConvert.DeserializeObject<Manifest>(manifestJson);

                    var zip = BotManifestGenerator.CreateBotPackage(queueId, manifestJson, manifest.Id);
                    return NancyUtils.ZipResponse(zip, manifest.Name.Short + ".zip");
                }
                return this.FailureResponse("No bot package for bot " + packageId, null);
            }));
        }

        /// <summary>
        /// Streams an uploaded color icon if there is one; otherwise it falls back to the queue's
        /// photo from Content/Images/Queues.
        /// </summary>
        private object GetColorIcon(dynamic parameters)
        {
            int queueId = parameters.queueId;
            string packageId = parameters.packageId;

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.CanManageQueue, (o) =>
                {
                    string path = Path.Combine(TeamAppManifestPath, packageId + "_color.png");

                    if (File.Exists(path))
                    {
                        Log.Info("Loading app package color icon from " + path);
                        // The image is read once here; the stream factory wraps those same bytes
                        // in a new MemoryStream each time it is called.
                        var photo = new PhotoResult(path);
                        var ts = File.GetLastWriteTimeUtc(path);
                        // The "O" round-trip format gives an ISO 8601 UTC timestamp for
                        // Last-Modified.
                        string lastModified = ts.ToString("O");
                        StreamResponse response = new StreamResponse(() => new MemoryStream(photo.Photo), photo.MimeType);
                        // no-store makes clients refetch, so a newly uploaded icon is shown at
                        // once.
                        response.Headers.Add("Cache-Control", "no-cache, no-store");
                        response.Headers.Add("Last-Modified", lastModified);
                        return response;
                    }

                    return UtilityModule.GetFilePhoto(queueId, "Content/Images/Queues", UtilityModule.DefaultQueuePhoto);
                }));
        }

        /// <summary>
        /// Mirrors GetColorIcon but uses the _outline.png file and falls back to the
        /// Content/Images/Queues_Icons folder.
        /// </summary>
        private object GetOutlineIcon(dynamic parameters)
        {
            int queueId = parameters.queueId;
            string packageId = parameters.packageId;

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.CanManageQueue, (o) =>
            {
                string path = Path.Combine(TeamAppManifestPath, packageId + "_outline.png");

                if (File.Exists(path))
                {
                    Log.Info("Loading app package outline icon from " + path);
                    var photo = new PhotoResult(path);
                    var ts = File.GetLastWriteTimeUtc(path);
                    string lastModified = ts.ToString("O");
                    StreamResponse response = new StreamResponse(() => new MemoryStream(photo.Photo), photo.MimeType);
                    response.Headers.Add("Cache-Control", "no-cache, no-store");
                    response.Headers.Add("Last-Modified", lastModified);
                    return response;
                }

                return UtilityModule.GetFilePhoto(queueId, "Content/Images/Queues_Icons", UtilityModule.DefaultQueuePhoto);
            }));
        }

        private object UploadColorIcon(dynamic parameters)
        {
            int queueId = parameters.queueId;
            string packageId = parameters.packageId;

            return this.TryCatchJson((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.CanManageQueue, (p) =>
            {
                // A bad id comes back as a plain JSON message, the same shape UploadPhoto uses for
                // its own rejections.
                if (!IsPlainFileName(packageId))
                    return NancyUtils.JsonResponse("Invalid package id");
                return UploadPhoto(TeamAppManifestPath, packageId + "_color.png");
            }));
        }

        private object UploadOutlineIcon(dynamic parameters)
        {
            int queueId = parameters.queueId;
            string packageId = parameters.packageId;

            return this.TryCatchJson((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.CanManageQueue, (p) =>
            {
                if (!IsPlainFileName(packageId))
                    return NancyUtils.JsonResponse("Invalid package id");
                return UploadPhoto(TeamAppManifestPath, packageId + "_outline.png");
            }));
        }

        /// <summary>
        /// Uses only the first uploaded file. The extension check applies to the client's file
        /// name, but the bytes are stored under imgFilename whatever their format, so a JPEG upload
        /// is saved with a .png name.
        /// </summary>
        private Response UploadPhoto(string directory, string imgFilename)
        {
            Log.Debug("Uploading a file for " + imgFilename + " to " + directory);
            HttpFile file = Request.Files.FirstOrDefault();
            if (file == null)
            {
                return NancyUtils.JsonResponse("No file provided!");
            }

            string filename = file.Name;
            if (filename == null)
            {
                return NancyUtils.JsonResponse("Bad filename provided!");
            }
            if (!UtilityModule.AllowedPhotoExtensions.Contains(Path.GetExtension(filename), StringComparer.InvariantCultureIgnoreCase))
            {
                Log.Warn("Invalid file format: " + filename);
                return NancyUtils.JsonResponse("Sorry, we only support JPEG, PNG, BMP and GIF images");
            }

            // remove any old ones
            foreach (var imgFile in Directory.GetFiles(directory, imgFilename))
            {
                File.Delete(imgFile);
            }

            string outFilename = imgFilename;
            // OpenOrCreate does not truncate, so the deletion above keeps a shorter upload from
            // leaving the old file's trailing bytes behind.
            var newFile = new FileStream(Path.Combine(directory, outFilename), FileMode.OpenOrCreate);
            // Waits for the copy to finish before the stream is disposed, so the file is complete
            // when the response is sent.
            Task.WaitAll(file.Value.CopyToAsync(newFile));
            newFile.Dispose();

            Log.Debug("File upload completed for " + imgFilename + " in " + directory + ". Returning JSON response acknowledging successful upload");
            // Returns the stored name and the name the client uploaded.
            return NancyUtils.JsonResponse(new { filename = imgFilename, name = filename });
        }

        /// <summary>
        /// Starts installation of all the queue's packages and returns the operation id straight
        /// away.
        /// </summary>
        private object InstallTeamsPackage(dynamic parameters)
        {
            int queueId = parameters.id;

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.CanManageQueue, (o) =>
            {
                Guid operationId = Guid.NewGuid();
                // The user and token are captured on the request thread, before the background
                // task starts, so the task never touches the request context.
                var currentUser = this.Context.GetMSOwinUser();

                // the following token will be a dynamics API token for SupportHero! itself, which it can't
                // use to call into Teams, so we'll just need to pick out the specific bot's client ID and
                // handle some special logic when calling back into Dynamics (for creating installation subscriptions)
                var token = this.GetAccessToken().Result;

                // Not awaited: the task's result or any exception is not part of this response,
                // and progress is read through the TeamsInstallProgress route using operationId.
                Task.Run(() =>
                {
                    return TeamsAppInstaller.InstallApps(operationId, queueId, currentUser, token);
                });

                return NancyUtils.JsonResponse(new { operationId });
            }));
        }

        /// <summary>
        /// Same flow as InstallTeamsPackage, but for a single packageId given in the route.
        /// </summary>
        private object InstallTeamsPackageById(dynamic parameters)
        {
            int queueId = parameters.id;
            string packageId = parameters.packageId;

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.CanManageQueue, (o) =>
            {
                Guid operationId = Guid.NewGuid();
                var currentUser = this.Context.GetMSOwinUser();

                // the following token will be a dynamics API token for SupportHero! itself, which it can't
                // use to call into Teams, so we'll just need to pick out the specific bot's client ID and
                // handle some special logic when calling back into Dynamics (for creating installation subscriptions)
                var token = this.GetAccessToken().Result;

                Task.Run(() =>
                {
                    // The packageId is passed to the installer without the IsPlainFileName check
                    // that the upload routes apply.
                    return TeamsAppInstaller.InstallApp(operationId, queueId, currentUser, packageId, token);
                });

                return NancyUtils.JsonResponse(new { operationId });
            }));
        }
    }
}
