/*
 * Serves one log file from ./logs as a text download. The file is either today's debug log for a
 * given queue, or the one named by a "filename" query value, falling back to today's main debug
 * log.
 */
using System;
using System.IO;
using System.Text;
using ChimeSH.Modules;
using Nancy;

namespace ChimeSH.Model.Logs
{
    public class LogFileModel
    {
        private const string LogPath = "./logs/";
        private string LogFile { get; }

        public LogFileModel(int queueId)
        {
            LogFile = TodaysQueueLog(queueId);
        }

        public LogFileModel(Request request) 
        {
            // GetFileName drops any directory part of the query value, so only names directly
            // under LogPath are opened.
            LogFile = Path.GetFileName((string)request.Query["filename"] ?? TodaysMainLog());
        }

        public Response GetResponse()
        {
            var filePath = LogPath + LogFile;
            if (!File.Exists(filePath)) throw new FileNotFoundException("Log file not found", LogFile);
            // Sharing ReadWrite and Delete lets the file be read while another writer still has it
            // open.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs))
            {
                return NancyUtils.TextFileResponse(Encoding.UTF8.GetBytes(sr.ReadToEnd()), LogFile);
            }
        }

        private static string TodaysMainLog()
        {
            return "debug-" + FormatDateString(DateTime.Now) + ".log";
        }

        private static string TodaysQueueLog(int queueId)
        {
            return string.Format("debug-queue-{0}-{1}.log", queueId, FormatDateString(DateTime.Now));
        }
        
        private static string FormatDateString(DateTime date)
        {
            // Month and day are zero-padded, which gives the MM.dd.yyyy stamp that the zip builder
            // also searches for.
            return string.Format("{0:00}.{1:00}.{2}", date.Month, date.Day, date.Year);
        }
    }
}
