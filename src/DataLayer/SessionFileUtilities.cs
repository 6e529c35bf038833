using System;
using System.Reflection;
using Chime.Settings;
using log4net;
using System.IO;

namespace DataLayer
{
    public static class SessionFileUtilities
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string UploadedFilesDirectory = "./UploadedFiles";

        /// <summary>
        /// Obsolete use overload that takes in sessionGuid instead.
        /// </summary>
        public static int SaveSessionFile(int sessionId, string filename, Stream file)
        {
            Log.Debug($"Uploading a file for session {sessionId}: {filename}");

            string localFilename = sessionId + "-" + filename;
            
            string localFilePath = GetUploadFilePath(localFilename);
            using (var writer = new FileStream(localFilePath, FileMode.Create))
            {
                file.CopyTo(writer);
            }
            
            
            return UploadFileData.Instance.InsertUploadedFile(localFilePath, sessionId);
        }

        public static int SaveSessionFile(string sessionGuid, string filename, Stream file)
        {
            Log.Debug("Uploading a file for session " + sessionGuid);

            // Use _ for path separator.
            string localFilename = SessionGuidUtilities.MakeFileSessionGuid(sessionGuid) + "-" + filename;
            string localFilePath = GetUploadFilePath(localFilename);
            using (var writer = new FileStream(localFilePath, FileMode.Create))
            {
                file.CopyTo(writer);
            }

            return UploadFileData.Instance.InsertUploadedFile(localFilePath, sessionGuid);
        }

        private static string GetUploadFilePath(string localFilename)
        {
            string localFilePath = Path.Combine(UploadedFilesDirectory, localFilename);
            string baseDirectory = Path.GetFullPath(UploadedFilesDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(localFilePath);
            if (!fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("File name must stay inside the upload directory.", nameof(localFilename));
            }

            return localFilePath;
        }

        public static string GetSessionFileUrl(int fileId)
        {
            return

                $"{ChimeSettings.WebServer.PreferredUriScheme}{ChimeSettings.WebServer.GetFQDN()}/Chime/Utility/GetSessionFile?FileID={fileId}";
        }
    }
}
