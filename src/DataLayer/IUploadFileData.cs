/*
 * Contract for files uploaded to sessions: inserting a file by session guid or session id, reading
 * a file's path and name by file id, and listing or deleting files older than a date.
 */
using System;
using System.Collections.Generic;

namespace DataLayer
{
    public interface IUploadFileData
    {
        List<string> UploadedFilenamesOlderThan(DateTime date);
        void DeleteUploadedFilesOlderThan(DateTime date);
        int InsertUploadedFile(string filePath, string sessionGuid);
        string GetFilePath(int fileID);
        string GetFileName(int fileID);
        int GetSessionID(string sessionGuid);
        int InsertUploadedFile(string filePath, int sessionId);
    }
}
