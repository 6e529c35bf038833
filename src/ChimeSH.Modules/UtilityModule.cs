/*
 * Serves and stores images, session file attachments and a few queue admin actions over Nancy HTTP
 * routes. The static constructor creates the working directories once, and the instance
 * constructor maps each route to a private handler. Photo reads go through GetFilePhoto, which
 * serves the file named by a numeric ID plus any extension in a directory, or a default image.
 * Photo uploads go through UploadPhoto, which checks the extension, deletes earlier files for that
 * ID and writes the new one. Most handlers run inside TryCatchJson, TryCatchJson2 or TryCatchView
 * wrappers.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using Chime.DirectoryServices;
using Chime.Enums;
using Chime.Settings;
using ChimeSH.Model.Queues;
using DataLayer;
using log4net;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using Nancy.Owin;
using Nancy.Responses;
using Nancy.Security;
using ChimeSH.Model.Utility;

namespace ChimeSH.Modules
{
    /// <summary>
    /// Nancy module whose routes are registered in the instance constructor and whose directory
    /// setup runs in the static constructor.
    /// </summary>
    public class UtilityModule : NancyModule
    {
        /// <summary>
        /// The logger is keyed on the declaring type, so entries carry this module's full type
        /// name.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Image and upload directories are relative paths, so they resolve against the process
        /// working directory rather than the assembly location.
        /// </summary>
        private const string AgentImageDirectory = "Content/Images/Agents";
        public const string QueueImageDirectory = "Content/Images/Queues";
        public const string QueueIconDirectory = "Content/Images/Queues_Icons";
        private const string WebClientImageDirectory = "Content/Images/Webclients";
        private const string BackgroundImageDirectory = "Content/Images/Backgrounds";
        private const string UploadedFilesDirectory = @"./UploadedFiles";

        /// <summary>
        /// Fallback images returned when an ID is negative or no matching file exists; DefaultLogo
        /// is built from the same path that UploadLogo overwrites.
        /// </summary>
        private static readonly PhotoResult DefaultPhoto = new PhotoResult("./Content/images/defaultPhoto.jpg");
        public static readonly PhotoResult DefaultQueuePhoto = new PhotoResult("./Content/images/color.png");
        private static readonly PhotoResult DefaultLogo = new PhotoResult("./Content/images/logo.png");

        /// <summary>
        /// Entries include the leading dot because they are compared against Path.GetExtension
        /// output; every check site compares case-insensitively, so ".JPG" passes.
        /// </summary>
        public static readonly List<string> AllowedPhotoExtensions = new List<string> { ".jpg", ".png", ".jpeg", ".gif", ".bmp" };

        /// <summary>
        /// Runs once before the module is first used; it only creates directories that are absent,
        /// so existing images survive restarts.
        /// </summary>
        static UtilityModule()
        {
            try
            {
                if (!Directory.Exists(AgentImageDirectory))
                {
                    Directory.CreateDirectory(AgentImageDirectory);
                }

                if (!Directory.Exists(QueueImageDirectory))
                {
                    Directory.CreateDirectory(QueueImageDirectory);
                }

                if (!Directory.Exists(QueueIconDirectory))
                {
                    Directory.CreateDirectory(QueueIconDirectory);
                }

                if (!Directory.Exists(WebClientImageDirectory))
                {
                    Directory.CreateDirectory(WebClientImageDirectory);
                }
                
                if (!Directory.Exists(UploadedFilesDirectory))
                {
                    Directory.CreateDirectory(UploadedFilesDirectory);
                }

                if (!Directory.Exists(BackgroundImageDirectory))
                {
                    Directory.CreateDirectory(BackgroundImageDirectory);
                }
            } 
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a directory that could not be created only
                // shows up later, when a read or upload touches it.
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        public UtilityModule()
        {
            // The bare path and the path with an ID share one handler; the handler itself must
            // cope with the ID value it receives.
            Get["/Utility/GetExpertPhoto/"] = Get["/Utility/GetExpertPhoto/{expertID}"] = GetExpertPhoto;
            
            Get["/Utility/GetQueuePhoto/{queueID}"] = GetQueuePhoto;
            Get["/Utility/GetQueueIcon/{queueID}"] = GetQueueIcon;

            Get["/webclient/logo/{webClientID}"] = GetWebClientImage;

            Get["/Utility/GetSeekerPhoto"] = GetSeekerPhoto;
            Get["/Utility/GetSeekerInformation"] = GetSeekerInformation;

            Get["/Utility/GetSessionFile"] = GetSessionFile;
            Get["/Utility/GetSessionFiles"] = GetSessionFiles;

            Post["/Utility/UploadFile"] = UploadFile;
            Post["/Utility/UploadExpertPhoto"] = UploadExpertPhoto;
            Post["/Utility/UploadQueuePhoto"] = UploadQueuePhoto;
            Post["/Utility/UploadQueueIcon"] = UploadQueueIcon;
            Post["/Utility/UploadLogo"] = UploadLogo;
            Post["/Utility/UploadBackground"] = UploadBackground;
            Post["/Utility/UploadWebClientPhoto"] = UploadWebClientPhoto;

            Post["/Utility/DisableAgentInQueue"] = DisableAgentInQueue;
            Post["/Utility/EnableAgentInQueue"] = EnableAgentInQueue;

            Post["/Utility/CardDesigner"] = CardDesigner;
            Post["/Utility/GenerateIcon/{queueId}"] = GenerateIcon;
        }

        /// <summary>
        /// Binds a PreviewTextModel from the request, wraps it in a CardEditorModel and renders the
        /// shared card designer view with it.
        /// </summary>
        private object CardDesigner(object parameters)
        {
            return this.TryCatchView(parameters, this.BindModel<Model.Queues.PreviewTextModel>((incomingModel, o) =>
            {
                var cardEditorModel = new CardEditorModel(incomingModel);
                return View["Views/Shared/CardDesigner", cardEditorModel];
            }));
        }

        /// <summary>
        /// Removes any stored icon for the queue and then calls GetQueueOutlineImage; for queueId 7
        /// this deletes Content/Images/Queues_Icons/7.png first, so no earlier 7.png is left when
        /// the generator runs.
        /// </summary>
        private object GenerateIcon(dynamic parameters)
        {
            return this.TryCatchView((object)parameters, o => {
                // The route capture is converted to int here, and a conversion failure is thrown
                // inside the TryCatchView wrapper.
                int queueId = parameters.queueId;

                const string fileTypeExtension = ".png";

                var file = Path.Combine(QueueIconDirectory, queueId + fileTypeExtension);

                if (System.IO.File.Exists(file))
                {
                    System.IO.File.Delete(file);
                }

                BotManifestGenerator.GetQueueOutlineImage(queueId, null);

                return this.SuccessResponse();
            });
        }

        /// <summary>
        /// The acting user's login name is resolved to an expert ID so that the change is recorded
        /// against who made it.
        /// </summary>
        private object EnableAgentInQueue(object parameters)
        {
            return this.TryCatchJson2(parameters, (p) =>
            {
                EnableDisableAgentModel enableDisableAgentModel = this.Bind<EnableDisableAgentModel>();
                string enabledByUser = NancyUtils.GetUsername(Context);
                int enabledByExpertID = ExpertData.Instance.GetExpertIdLoginName(enabledByUser);
                
                Log.Debug($"{enabledByUser} Enabling Expert {enableDisableAgentModel.expertId} in queue {enableDisableAgentModel.queueId}");

                // update the database
                QueueController.EnableExpertInQueue(enableDisableAgentModel.queueId, enableDisableAgentModel.expertId);
                // Both database updates run before the IPC call, so an exception in either reaches
                // TryCatchJson2 before any pipe message is sent.
                ExpertData.Instance.EnableExpert(enableDisableAgentModel.expertId, enableDisableAgentModel.queueId, enabledByExpertID);

                // send the IPC to each queue
                IpcPipes.Instance.EnableAgent(enableDisableAgentModel.queueId, enableDisableAgentModel.expertId);

                return this.SuccessResponse();
            });
        }

        /// <summary>
        /// Mirror image of EnableAgentInQueue: same binding, same ordering of database writes
        /// before the IPC notification, with disable calls instead.
        /// </summary>
        private object DisableAgentInQueue(object parameters)
        {
            return this.TryCatchJson2(parameters, (p) =>
            {
                EnableDisableAgentModel enableDisableAgentModel = this.Bind<EnableDisableAgentModel>();
                string disabledByUser = NancyUtils.GetUsername(Context);
                int disabledByExpertID = ExpertData.Instance.GetExpertIdLoginName(disabledByUser);

                Log.Debug($"{disabledByUser} Disabling Expert {enableDisableAgentModel.expertId} in queue {enableDisableAgentModel.queueId}");

                // update the database
                QueueController.DisableExpertInQueue(enableDisableAgentModel.queueId, enableDisableAgentModel.expertId);
                ExpertData.Instance.DisableExpert(enableDisableAgentModel.expertId, enableDisableAgentModel.queueId, disabledByExpertID);

                // send the IPC to each queue
                IpcPipes.Instance.DisableAgent(enableDisableAgentModel.queueId, enableDisableAgentModel.expertId);

                return this.SuccessResponse();
            });
        }
        
        /// <summary>
        /// Accepts a numeric ID, a GUID, or the literal string "undefined"; all three end up as a
        /// number handed to GetFilePhoto.
        /// </summary>
        private object GetExpertPhoto(dynamic parameters)
        {
            // "undefined" becomes "-1", which GetFilePhoto treats as negative and answers with the
            // default photo without touching the disk.
            if (parameters.expertID == "undefined")
            {
                parameters.expertID = "-1";
            }

            // A GUID is replaced by the numeric expert ID from GetExpertIdFromGuid; values that
            // are not GUIDs pass through unchanged.
            if (Guid.TryParse(parameters.expertID, out Guid theGuid))
            {
                parameters.expertID = ExpertData.Instance.GetExpertIdFromGuid(theGuid);
            }

            // The dynamic value is converted to int to match GetFilePhoto's id parameter.
            return GetFilePhoto(parameters.expertID, AgentImageDirectory, DefaultPhoto);
        }

        private object GetQueuePhoto(dynamic parameters)
        {
            if (parameters.queueID == "undefined")
            {
                parameters.queueID = "-1";
            }

            return GetFilePhoto(parameters.queueID, QueueImageDirectory, DefaultQueuePhoto);
        }

        /// <summary>
        /// GetQueueOutlineImage is called on every request before the icon directory is read,
        /// including when the ID is "-1".
        /// </summary>
        private object GetQueueIcon(dynamic parameters)
        {
            if (parameters.queueID == "undefined")
            {
                parameters.queueID = "-1";
            }

            BotManifestGenerator.GetQueueOutlineImage(parameters.queueID, null);

            return GetFilePhoto(parameters.queueID, QueueIconDirectory, DefaultQueuePhoto);
        }

        /// <summary>
        /// Same "undefined" to "-1" mapping as the other readers, with the shared logo as the
        /// fallback image.
        /// </summary>
        private object GetWebClientImage(dynamic parameters)
        {
            if(parameters.webClientID == "undefined")
            {
                parameters.webClientID = "-1";
            }
            return GetFilePhoto(parameters.webClientID, WebClientImageDirectory, DefaultLogo);
        }


        /// <summary>
        /// Uploads an image to the server.
        /// <para>
        ///     The service that calls this must pass in a value named "id" that is the expert ID.
        /// </para>
        /// <para>
        ///     The content body of the request must contain a valid image.
        /// </para>
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private object UploadExpertPhoto(object parameters)
        {
            // Binding first tries the numeric-ID model; if that throws, the request is rebound as
            // UploadPhotoModel2 and its GUID is converted to an expert ID.
            return this.TryCatchJson(parameters, (p) =>
            {
                UploadPhotoModel uploadPhotoModel;
                try 
                {
                    uploadPhotoModel = this.Bind<UploadPhotoModel>();
                }
                catch //fallback to support newer website versions that pass a Guid instead of Expert ID.
                {
                    var uploadPhotoModel2 = this.Bind<UploadPhotoModel2>();
                    var expertId = ExpertData.Instance.GetExpertIdFromGuid(uploadPhotoModel2.ID); //convert Guid to expert ID.
                    uploadPhotoModel = new UploadPhotoModel { ID = expertId };
                }
                // Both binding paths end in an UploadPhotoModel with a numeric ID, so the shared
                // upload logic only handles one shape.
                return UploadPhoto(AgentImageDirectory, uploadPhotoModel);
            });
        }

        private object UploadQueuePhoto(object parameters)
        {
            return this.TryCatchJson(parameters, (p) =>
            {
                var uploadPhotoModel = this.Bind<UploadPhotoModel>();
                return UploadPhoto(QueueImageDirectory, uploadPhotoModel);
            });
        }

        private object UploadQueueIcon(object parameters)
        {
            return this.TryCatchJson(parameters, (p) =>
            {
                var uploadPhotoModel = this.Bind<UploadPhotoModel>();
                return UploadPhoto(QueueIconDirectory, uploadPhotoModel);
            });
        }
        /// <summary>
        /// Repeats UploadPhoto's file and extension checks but always writes to
        /// Content/images/logo.png, whatever the uploaded name or extension.
        /// </summary>
        private object UploadLogo(object parameters)
        {
            return this.TryCatchJson(parameters, (p) =>
            {

                Log.Debug($"Uploading a file for logo");
                var file = Request.Files.FirstOrDefault();

                if (file == null)
                {
                    return NancyUtils.JsonResponse("No file provided!");
                }

                var fileName = file.Name;
                if (fileName == null)
                {
                    return NancyUtils.JsonResponse("Bad filename provided!");
                }

                if (!AllowedPhotoExtensions.Contains(Path.GetExtension(fileName), StringComparer.InvariantCultureIgnoreCase))
                {
                    Log.Warn($"Invalid file format: {fileName}");
                    return NancyUtils.JsonResponse($"Sorry, we only support JPEG, PNG, BMP and GIF images");
                }


                // FileMode.Create truncates an existing logo, so a smaller upload does not leave
                // old trailing bytes.
                var destination = new FileStream($@"Content/images/logo.png", FileMode.Create);
                // Blocking on the copy means the whole upload is written before the stream is
                // disposed and the response is returned.
                Task.WaitAll(file.Value.CopyToAsync(destination));
                destination.Dispose();

                Log.Debug($"File upload completed for logo image. Returning JSON response acknowledging successful upload");

                // provide a JSON response with the results
                return NancyUtils.JsonResponse(new
                {
                    fileName = fileName
                });
            });

        }

        private object UploadWebClientPhoto(object parameters)
        {
            return this.TryCatchJson2(parameters, (p) =>
            {
                var uploadPhotoModel = this.Bind<UploadPhotoModel>();
                return UploadPhoto(WebClientImageDirectory, uploadPhotoModel);
            });
        }

        /// <summary>
        /// Stores a background image under its own file name instead of an ID, replacing any
        /// earlier file with that same name.
        /// </summary>
        private object UploadBackground(object parameters)
        {
            return this.TryCatchJson2(parameters, (p) =>
            {
                var file = Request.Files.FirstOrDefault();

                if (file == null)
                {
                    return NancyUtils.JsonResponse("No file provided!");
                }

                var fileName = file.Name;
                if (fileName == null)
                {
                    return NancyUtils.JsonResponse("Bad filename provided!");
                }

                if (!AllowedPhotoExtensions.Contains(Path.GetExtension(fileName), StringComparer.InvariantCultureIgnoreCase))
                {
                    Log.Warn($"Invalid file format: {fileName}");
                    return NancyUtils.JsonResponse($"Sorry, we only support JPEG, PNG, BMP and GIF images");
                }

                // Path.GetFileName strips any directory part of the client-supplied name, so for
                // "a/b/sky.png" only "sky.png" is used in the background directory.
                fileName = Path.GetFileName(fileName);
                var previousFiles = Directory.GetFiles(BackgroundImageDirectory, fileName);
                foreach (var previousFile in previousFiles)
                {
                    File.Delete(previousFile);
                }

                // The file with this name was just deleted, so OpenOrCreate creates a fresh file
                // here rather than writing over an old one.
                var destination = new FileStream(Path.Combine(BackgroundImageDirectory, fileName), FileMode.OpenOrCreate);
                Task.WaitAll(file.Value.CopyToAsync(destination));
                destination.Dispose();

                Log.Debug($"File upload completed for {fileName}");

                // provide a JSON response with the results
                return NancyUtils.JsonResponse(new
                {
                    fileName = fileName
                });
            });
        }

        /// <summary>
        /// Looks up the seeker's thumbnail by email; the default photo is used when the UI setting
        /// hides seeker photos, when no email is given, or when the directory lookup returns null.
        /// </summary>
        private object GetSeekerPhoto(dynamic parameters)
        {
            // Grab the seeker email address.
            string seekerEmail = Request.Query["seekerEmail"];

            var photo = DefaultPhoto.Photo;

            if (ChimeSettings.UI.HideSeekerPhoto)
            {
                // don't retrieve the photo if UI is set to hide it.
                photo = DefaultPhoto.Photo; //jic
            }
            else if (!string.IsNullOrEmpty(seekerEmail))
            {
                // The directory lookup matches on the mail attribute; a null result falls back to
                // the default bytes.
                photo = ADHelper.Get().GetImgThumbnail(seekerEmail, NameProperty.Mail) ?? DefaultPhoto.Photo;
            }

            // The content type is always image/jpeg, for the directory thumbnail as well as for
            // the default photo.
            return new StreamResponse(() => new MemoryStream(photo), "image/jpeg");
        }

        /// <summary>
        /// Builds seeker details from the signed-in user's name and rebuilds them from the claims
        /// identity when the first attempt yields no email.
        /// </summary>
        private object GetSeekerInformation(object parameters)
        {
            return this.TryCatchJson(parameters, (p) =>
            {
                string username = NancyUtils.GetUsername(Context); // grab the claim named ClaimTypes.Name)
                // With no user name there is nothing to look up, so a plain "Unknown User" JSON
                // string is returned.
                if (username == null)
                {
                    return NancyUtils.JsonResponse("Unknown User");
                }

                SeekerInformation responseJson = new SeekerInformation(username);

                // Only when the name-based lookup found no email are the claims used; a
                // non-ClaimsIdentity user keeps the name-based result.
                if (string.IsNullOrEmpty(responseJson.email))
                {
                    var claimsIdentity = NancyUtils.GetUser(Context) as ClaimsIdentity;
                    if (claimsIdentity != null)
                    {
                        responseJson = new SeekerInformation(claimsIdentity);
                    }
                }

                // Return the responseJson.
                return NancyUtils.JsonResponse(responseJson);
            });
        }

        /// <summary>
        /// Starts an OpenID Connect sign-in that returns the user to /Chime/WebClient with the
        /// original query string attached.
        /// </summary>
        private object AuthenticateWebClient(dynamic parameters)
        {
            var queryString = this.Request.Query;

            var authenticationManager = this.Context.GetAuthenticationManager();
            if (authenticationManager == null)
            {
                throw new NotSupportedException("An OWIN authentication manager cannot be extracted from NancyContext");
            }

            var authProperties = new AuthenticationProperties
            {
                RedirectUri = "/Chime/WebClient?" + queryString
            };

            // The challenge only records the intent; OWIN middleware acts on it when the response
            // comes back as 401, which is why Unauthorized is returned.
            authenticationManager.Challenge(authProperties, "OpenIdConnect");

            return HttpStatusCode.Unauthorized;
        }

        /// <summary>
        /// Saves the first uploaded file against a session and returns the new file ID together
        /// with the client's file name.
        /// </summary>
        private object UploadFile(object parameters)
        {
            return this.TryCatchJson(parameters, (p) =>
            {
                var uploadFileModel = this.Bind<UploadFileModel>();
                // The session GUID is normalised by FixSessionGuid before it is used as the
                // storage key.
                uploadFileModel.SessionGuid = SessionGuidUtilities.FixSessionGuid(uploadFileModel.SessionGuid);
                var file = Request.Files.FirstOrDefault();

                if (file == null)
                {
                    return NancyUtils.JsonResponse("No file provided!");
                }

                // SaveSessionFile returns the ID that GetSessionFile later takes as its fileID
                // query parameter.
                var fileID = SessionFileUtilities.SaveSessionFile(uploadFileModel.SessionGuid, file.Name, file.Value);
                
                Log.Debug($"File upload completed for session {uploadFileModel.SessionGuid}. Returning JSON response acknowledging successful upload");

                // provide a JSON response with the results
                return NancyUtils.JsonResponse(new
                {
                    fileID = fileID,
                    fileName = file.Name
                });
            });
        }

        private object GetSessionFile(object parameters)
        {
            return this.TryCatchJson(parameters, (p) =>
            {
                // A missing or non-numeric fileID becomes -1 before the path lookup.
                int fileID = NancyUtils.GetQueryParam(Request, "fileID", -1);

                string filePath = UploadFileData.Instance.GetFilePath(fileID);
                // FileShare.ReadWrite lets the file open even while another handle is writing to
                // it.
                FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                string fileName = UploadFileData.Instance.GetFileName(fileID);

                // The MIME type comes from the stored file name's extension, and AsAttachment
                // makes browsers download the file under that name.
                return new StreamResponse(() => file, Nancy.MimeTypes.GetMimeType(fileName)).AsAttachment(fileName);

            });
        }

        private object GetSessionFiles(object parameters)
        {
            return this.TryCatchJson(parameters, (p) =>
            {
                int sessionID;
                // A numeric sessionId wins; when it is absent or not a number, the session is
                // found from sessionGuid after the same normalisation that UploadFile applies.
                if (!int.TryParse(Request.Query["sessionId"], out sessionID))
                {
                    // if a sessionId is not provided, then we need to look it up via the provided SessionGuid
                    string sessionGuid = Request.Query["sessionGuid"];
                    sessionGuid = SessionGuidUtilities.FixSessionGuid(sessionGuid);
                    sessionID = UploadFileData.Instance.GetSessionID(sessionGuid);
                }

                var filesList = ExpertData.Instance.GetUploadedFiles(sessionID);

                return NancyUtils.JsonResponse(filesList);
            });
        }

        /// <summary>
        /// Returns the image stored as "&lt;id&gt;.&lt;any extension&gt;" in the directory, or the
        /// given default; for id 12 and a file 12.png it serves that file with its MIME type and
        /// write time.
        /// </summary>
        public static StreamResponse GetFilePhoto(int id, string directory, PhotoResult defaultPhoto)
        { 
            // Negative IDs return the default at once, without a Last-Modified header.
            if (id < 0)
            {
                return new StreamResponse(() => new MemoryStream(defaultPhoto.Photo), defaultPhoto.MimeType);
            }

            PhotoResult photo = defaultPhoto;
            // Fallback timestamp in round-trip "O" format, sent when no stored file is found.
            var lastModified = new DateTime(2018, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToString("O");
            if (Directory.Exists(directory))
            {
                try
                {
                    // The "id.*" pattern matches only names starting with the exact number
                    // followed by a dot, so 12 finds 12.png but not 120.png; UploadPhoto keeps at
                    // most one match per ID.
                    var files = Directory.GetFiles(directory, id + ".*");
                    var file = files.FirstOrDefault();
                    if (file != null)
                    {
                        Log.Debug($"Found image: {file}");
                        lastModified = File.GetLastWriteTimeUtc(file).ToString("O");
                        photo = new PhotoResult(file);
                    }
                }
                catch (Exception ex)
                {
                    // Any lookup or read failure is logged and the default photo is served instead
                    // of an error.
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }
            }

            var response = new StreamResponse(() => new MemoryStream(photo.Photo), photo.MimeType);
            // Last-Modified carries the file's UTC write time, so a replaced image gives a new
            // header value.
            response.Headers.Add("Last-Modified", lastModified);

            return response;
        }

        /// <summary>
        /// Shared upload path: for ID 5 and a file "me.JPG", the extension check passes, any 5.*
        /// files are deleted and the upload is written as 5.JPG.
        /// </summary>
        private Response UploadPhoto(string directory, UploadPhotoModel uploadPhotoModel)
        {
            Log.Debug($"Uploading a file for {uploadPhotoModel.ID} to {directory}");

            var file = Request.Files.FirstOrDefault();

            if (file == null)
            {
                return NancyUtils.JsonResponse("No file provided!");
            }

            var fileName = file.Name;
            if (fileName == null)
            {
                return NancyUtils.JsonResponse("Bad filename provided!");
            }

            if (!AllowedPhotoExtensions.Contains(Path.GetExtension(fileName), StringComparer.InvariantCultureIgnoreCase))
            {
                Log.Warn($"Invalid file format: {fileName}");
                return NancyUtils.JsonResponse($"Sorry, we only support JPEG, PNG, BMP and GIF images");
            }

            // Deleting every earlier ID.* file means a change of format, such as 5.png replaced by
            // 5.jpg, leaves only one file for GetFilePhoto to pick.
            var previousFiles = Directory.GetFiles(directory, uploadPhotoModel.ID + ".*");
            foreach (var previousFile in previousFiles)
            {
                File.Delete(previousFile);
            }

            // The stored name keeps the uploaded extension, which is what later decides the MIME
            // type when the file is served.
            var destFileName = uploadPhotoModel.ID + Path.GetExtension(file.Name);

            var destination = new FileStream(Path.Combine(directory, destFileName), FileMode.OpenOrCreate);
            Task.WaitAll(file.Value.CopyToAsync(destination));
            destination.Dispose();

            Log.Debug($"File upload completed for {uploadPhotoModel.ID} in {directory}. Returning JSON response acknowledging successful upload");

            // provide a JSON response with the results
            return NancyUtils.JsonResponse(new
            {
                id = uploadPhotoModel.ID,
                fileName = fileName
            });
        }
    }
}
