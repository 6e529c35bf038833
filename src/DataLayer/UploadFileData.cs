/*
 * Exposes uploaded-file records through a lazily created singleton; for the SQL data source this
 * is a private class that runs LINQ queries on a new data context in each call. Inserts attach the
 * file to the last session in a transfer chain and stamp it with the current UTC time. The
 * age-based lookup and delete compare that stamp with a cutoff from the caller. File ids returned
 * by the inserts are the keys later used to fetch the stored path, or the display name, which is
 * the stored file name without its session prefix.
 */
using DataLayer.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DataLayer
{
    public abstract class UploadFileData
    {
        /// <summary>
        /// The instance of the data layer
        /// </summary>
        public static IUploadFileData Instance
        {
            get { return Lazy.Value; }
        }

        /// <summary>
        /// This class also must be constructed indirectly through the Instance property.
        /// </summary>
        protected UploadFileData()
        {
        }

        /// <summary>
        /// The data source type to use.
        /// </summary>
        private static DataSourceType _dataSourceType = DataSourceType.SQL;

        /// <summary>
        /// Runs once, on the first read of Instance. Lazy caches an exception thrown by its
        /// factory, so a SQLite or unknown source type makes every later read throw the same error.
        /// </summary>
        private static readonly Lazy<IUploadFileData> Lazy = new Lazy<IUploadFileData>(() => {
            switch (_dataSourceType)
            {
                case DataSourceType.SQL:
                    return new SqlUploadFileData();
                case DataSourceType.SQLite:
                    throw new NotImplementedException();
                default:
                    throw new NotSupportedException("UploadFileData._dataSourceType = " + _dataSourceType.ToString());
            }
        });

        private class SqlUploadFileData : IUploadFileData
        {
            public List<string> UploadedFilenamesOlderThan(DateTime date)
            {
                using (QMLyncDataContext context = DataExtensions.GetContext())
                {
                    // The comparison is strict, so a file stamped exactly at date is not returned;
                    // Uploaded is written in UTC, so date is compared as a UTC time.
                    return (from f in context.UploadedFiles where f.Uploaded < date select f.FilePath).ToList();
                }
            }
            public void DeleteUploadedFilesOlderThan(DateTime date)
            {
                using (QMLyncDataContext context = DataExtensions.GetContext())
                {
                    // Selects the same rows as UploadedFilenamesOlderThan, so calling that first
                    // with the same date gives the paths of the records removed here, provided no
                    // upload happens in between.
                    var files = from f in context.UploadedFiles where f.Uploaded < date select f;
                    context.UploadedFiles.DeleteAllOnSubmit(files);
                    context.SubmitChanges();
                }
            }

            public int InsertUploadedFile(string filePath, string sessionGuid)
            {
                using (QMLyncDataContext context = DataExtensions.GetContext())
                {
                    Session session = context.Sessions.FirstOrDefault(f => f.SessionsGUID == sessionGuid);
                    if (session == null)
                    {
                        throw new ArgumentException("No session found with sessionGUID " + sessionGuid, "sessionGuid");
                    }

                    // Get the last session in case the session was transfered.
                    while (session.TransferredToSessionID.HasValue)
                    {
                        // Example: if session 5 was transferred to 8 and 8 was transferred to 12,
                        // the file is recorded under session 12.
                        session = session.TransferredToSession;
                    }


                    UploadedFile file = new UploadedFile();
                    file.FilePath = filePath;
                    file.SessionId = session.SessionID;
                    file.Uploaded = DateTime.UtcNow;
                    context.UploadedFiles.InsertOnSubmit(file);
                    context.SubmitChanges();

                    // Read only after SubmitChanges has carried out the insert.
                    return file.FileId;
                }
            }
            /// <summary>
            /// Works like the GUID overload, except that the starting session is looked up by its
            /// numeric id.
            /// </summary>
            public int InsertUploadedFile(string filePath, int sessionId)
            {
                using (var context = DataExtensions.GetContext())
                {
                    Session session = context.GetSession(sessionId);

                    if (session == null)
                    {
                        throw new ArgumentException("No session found with sessionId " + sessionId, "sessionId");
                    }

                    // Get the last session in case the session was transfered.
                    while (session.TransferredToSessionID.HasValue)
                    {
                        session = session.TransferredToSession;
                    }

                    UploadedFile file = new UploadedFile();
                    file.FilePath = filePath;
                    file.SessionId = session.SessionID;
                    file.Uploaded = DateTime.UtcNow;
                    context.UploadedFiles.InsertOnSubmit(file);
                    context.SubmitChanges();

                    return file.FileId;
                }
            }

            public string GetFilePath(int fileID)
            {
                using (QMLyncDataContext context = DataExtensions.GetContext())
                {
                    UploadedFile file = context.UploadedFiles.FirstOrDefault(f => f.FileId == fileID);

                    if (file == null)
                    {
                        throw new ArgumentException("No file with FileID=" + fileID, "fileID");
                    }

                    return file.FilePath;
                }
            }

            public string GetFileName(int fileID)
            {
                using (QMLyncDataContext context = DataExtensions.GetContext())
                {
                    UploadedFile file = context.UploadedFiles.FirstOrDefault(f => f.FileId == fileID);

                    if (file == null)
                    {
                        throw new ArgumentException("No file found with FileId " + fileID, "fileID");
                    }

                    string filename = Path.GetFileName(file.FilePath);
                    string guid = file.Session.SessionsGUID;
                    if (filename != null)
                    {
                        // Removes every occurrence of the session-derived prefix followed by a
                        // dash. For example, a stored name of P-report.pdf, where P is what
                        // MakeFileSessionGuid returns for the file's session GUID, yields
                        // report.pdf. A name without the prefix is returned unchanged.
                        string actualFilename = filename.Replace(SessionGuidUtilities.MakeFileSessionGuid(guid) + "-", "");
                        return actualFilename;
                    }

                    // Reached only when Path.GetFileName yields null, which happens for a null
                    // stored path.
                    throw new InvalidOperationException("Invalid path for uploaded file");
                }
            }


            public int GetSessionID(string sessionGuid)
            {
                using (var context = DataExtensions.GetContext())
                {
                    // GetSession is passed the GUID and null. Unlike InsertUploadedFile, this
                    // method follows no transfer chain, so the id returned belongs to the matched
                    // session itself.
                    Session session = context.GetSession(sessionGuid, null);

                    if (session == null)
                    {
                        throw new ArgumentException("No session found with Session Guid = " + sessionGuid, "sessionGuid");
                    }

                    return session.SessionID;
                }
            }
        }
    }
}
