/*
 * Gathers log file paths from ./logs by the date stamp in their names and packs them, along with
 * generated diagnostics, into an in-memory zip. Basic selects every dated file for the last N
 * days. Advanced reads start, end, logs and options from the request, filters by log type, then
 * filters by each file's creation and last-write times. CreateZip copies the selected files, then
 * adds a system manifest, each queue's text resources, settings, interview and standard replies,
 * and the presence poller's state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ChimeSH.Modules;
using ChimeSH.Modules.Queues;
using ChimeSH.PresencePolling;
using DataLayer;
using DataLayer.DTOs;
using log4net;
using Nancy;
using Newtonsoft.Json;
using QueueBot;

namespace ChimeSH.Model.Logs
{
    public class LogZipModel
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string LogPath = "./logs/";

        public string ZipFileName { get; }
        public List<string> IncludedFiles { get; }

        /// <summary>
        /// Instances come only from Basic or Advanced, which resolve the file list up front.
        /// </summary>
        private LogZipModel(string filename, List<string> includedFiles)
        {
            ZipFileName = filename;
            IncludedFiles = includedFiles;
        }

        public static LogZipModel Basic(int numDays)
        {
            var endDate = DateTime.Now;
            // GetLogDates includes both ends, so numDays 2 yields three stamps: two days ago,
            // yesterday and today.
            var startDate = endDate.AddDays(-numDays);
            var logDates = GetLogDates(startDate, endDate);
            var logFiles = new List<string>();

            foreach (var logDate in logDates)
            {
                // Any file whose name contains the MM.dd.yyyy stamp matches, whatever its type,
                // except names containing "#id#".
                var filesByDate = Directory.GetFiles(LogPath, "*" + logDate + "*")
                    .Where(f => !f.Contains("#id#")).ToList();

                logFiles.AddRange(filesByDate);
            }

            return new LogZipModel(GetLogZipFilename(startDate, endDate), logFiles);
        }

        public static LogZipModel Advanced(Request request)
        {
            var endDateParam = NancyUtils.GetQueryParamUTC(request, "end");
            // A missing or default end means the last second of today. Supplied values are
            // converted to local time before use.
            var endDate = endDateParam == default(DateTime) ? DateTime.Today.AddDays(1).AddSeconds(-1) : endDateParam.ToLocalTime();

            var startDateParam = NancyUtils.GetQueryParamUTC(request, "start");
            var startDate = startDateParam == default(DateTime) ? DateTime.Today : startDateParam.ToLocalTime();

            // Add 1 day to end date so that it is inclusive of the end date
            endDate = endDate.AddDays(1);

            var logDates = GetLogDates(startDate, endDate);

            // Both lists are comma-separated, with empty entries removed, and a missing parameter
            // gives an empty array. With no options, FilterLogs rejects every file, which leaves
            // only the generated entries in the zip.
            string[] logs = ((string)request.Query["logs"] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string[] options = ((string)request.Query["options"] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            var logFiles = new List<string>();

            foreach (var logDate in logDates)
            {
                var filesByDate = Directory.GetFiles(LogPath, "*" + logDate + "*")
                    .Where(f => !f.Contains("#id#")).ToList();

                // Further filter logs by selected types. i.e. if retrieving Chime logs but only want QueueSQL logs, filter out the Chime logs.
                filesByDate = filesByDate.Where(f => FilterLogs(f, logs, options)).ToList();

                logFiles.AddRange(filesByDate);
            }

            // Time filtering runs on the full list after the name filters. With defaults, the
            // range runs from today 00:00 to tomorrow 23:59:59, because of the extra day added
            // above.
            logFiles = logFiles.Where(f => FilterByTime(f, startDate, endDate)).ToList();

            return new LogZipModel(GetLogZipFilename(startDate, endDate), logFiles);
        }

        public static List<string> GetLogDates(DateTime startDate, DateTime endDate)
        {
            var logDates = new List<string>();

            // Steps in whole days from the start's time of day. The last stamp is the latest day
            // whose same time of day is not after endDate, so today 00:00 to tomorrow 23:59:59
            // gives two stamps.
            while (startDate <= endDate)
            {
                logDates.Add(startDate.ToString("MM.dd.yyyy"));
                startDate = startDate.AddDays(1);
            }

            return logDates;
        }

        public static string GetLogZipFilename(DateTime startDate, DateTime endDate)
        {
            // Equal dates give a single-stamp name; otherwise the name shows the range, as in
            // ChimeLogs_<start>-<end>.zip.
            if (startDate == endDate)
            {
                return string.Format("ChimeLogs_{0:MM.dd.yyyy}.zip", endDate);
            }

            return string.Format("ChimeLogs_{0:MM.dd.yyyy}-{1:MM.dd.yyyy}.zip", startDate, endDate);
        }

        public static bool FilterLogs(string filename, string[] requestedLogs, string[] options)
        {
            // Each option is a log-name prefix. "chimesh" among the requested logs accepts main
            // logs named option-<stamp>.log, and every requested entry also accepts names
            // containing option-queue-<entry>. For example, logs "chimesh,7" with options "sql"
            // keeps sql-<stamp>.log and sql-queue-7-<stamp>.log.
            foreach (var option in options)
            {
                if (requestedLogs.Contains("chimesh") && Regex.IsMatch(filename, option + "-\\d+.\\d+.\\d+(.\\d+)?.log"))
                {
                    return true;
                }

                if (requestedLogs.Any(rl => filename.Contains(option + "-queue-" + rl)))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool FilterByTime(string filename, DateTime startDate, DateTime endDate)
        {
            try
            {
                var fi = new FileInfo(filename);
                // Keeps a file whose span from creation to last write overlaps [startDate,
                // endDate): it was created before the end and written to on or after the start.
                if (fi.CreationTime < endDate && fi.LastWriteTime >= startDate)
                {
                    return true;
                }
                return false;
            }
            catch(Exception ex)
            {
                // Any error while reading the file's times is logged, and the file is left out
                // instead of failing the whole request.
                Log.Error("Exception in " + ex.TargetSite.Name + ". Trying to access: " + filename, ex);
                return false;
            }
            
        }

        public MemoryStream CreateZip()
        {
            // leaveOpen true keeps this stream usable after the archive is disposed. Its position
            // is left after the written data, so a reader must seek to the start first.
            var stream = new MemoryStream();
            using (var logZip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var filePath in IncludedFiles)
                {
                    // ReadWrite and Delete sharing lets files still held open by another writer be
                    // copied.
                    using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    {
                        // Don't archive zero KB files (these are the blank/false debug logs)
                        if (fs.Length < 500)
                        {
                            Log.Debug("Skipping sub-500 byte file " + filePath);
                            continue;
                        }

                        // Entries take only the file name, so all logs sit at the root of the
                        // archive.
                        using (var entryStream =
                            logZip.CreateEntry(Path.GetFileName(filePath), CompressionLevel.Optimal).Open())
                        {
                            fs.CopyTo(entryStream);
                        }
                    }
                }

                // Generated entries follow the log files. The queue and presence helpers catch and
                // log their own errors, while a manifest failure propagates out of CreateZip.
                AddManifestFile(logZip);
                AddTextResources(logZip);
                AddQueueSettings(logZip);
                AddInterviews(logZip);
                AddLastPresenceView(logZip);
                AddStandardReplies(logZip);

                logZip.Dispose();
            }

            return stream;
        }

        private static void AddManifestFile(ZipArchive logZip)
        {
            using (var mem = new MemoryStream())
            using (var textWriter = new StreamWriter(mem))
            {
                ManifestGenerator.GenerateManifest(textWriter);

                // Rewinds the buffer so CopyTo copies the manifest from its start.
                mem.Position = 0;

                using (var manifestEntry = logZip.CreateEntry("SystemInfo.txt", CompressionLevel.Optimal).Open())
                {
                    mem.CopyTo(manifestEntry);
                }
            }
        }

        private static void AddTextResources(ZipArchive logZip)
        {
            // Ids come from QueueFilter.All, and each queue is exported in its own try block, so
            // one failure loses only that queue's entry.
            var queueIds = QueueData.Instance.GetQueueIds(QueueFilter.All);
            foreach (var queueId in queueIds)
            {
                try
                {
                    var trs = TextResourcesModule.ExportTextResource(queueId);
                    var serializedTrs = new MemoryStream();
                    var serializedModel = JsonConvert.SerializeObject(trs, Formatting.Indented);
                    using (var textWriter = new StreamWriter(serializedTrs))
                    {
                        textWriter.Write(serializedModel);
                        // Flush pushes the StreamWriter's buffered text into the MemoryStream;
                        // without it, the rewound stream could copy an empty or partial entry.
                        textWriter.Flush();
                        serializedTrs.Position = 0;
                        using (var trsEntry = logZip.CreateEntry(string.Format("text_resources/queue-{0}-trs.json", queueId)).Open())
                        {
                            serializedTrs.CopyTo(trsEntry);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Exception in " + e.TargetSite.Name + ": " + e.Message, e);
                }
            }
        }

        private static void AddQueueSettings(ZipArchive logZip)
        {
            var queueIds = QueueData.Instance.GetQueueIds(QueueFilter.All);
            foreach (var queueId in queueIds)
            {
                try
                {
                    var definition = EngineData.Instance.GetQueueDefinition(queueId);
                    // The settings entry carries Constants.FakePassword instead of the
                    // definition's stored password.
                    definition.Password = Constants.FakePassword;
                    var serialized = new MemoryStream();
                    var serializedModel = JsonConvert.SerializeObject(definition, Formatting.Indented);
                    using (var textWriter = new StreamWriter(serialized))
                    {
                        textWriter.Write(serializedModel);
                        textWriter.Flush();
                        serialized.Position = 0;
                        using (
                            var settingsEntry =
                                logZip.CreateEntry(string.Format("queue-settings/queue-{0}-settings.json", queueId))
                                    .Open())
                        {
                            serialized.CopyTo(settingsEntry);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Exception in " + e.TargetSite.Name + ": " + e.Message, e);
                }
            }
        }

        private static void AddInterviews(ZipArchive logZip)
        {
            var queueIds = QueueData.Instance.GetQueueIds(QueueFilter.All);
            foreach (var queueId in queueIds)
            {
                try
                {
                    var interviewDef = InterviewModule.GetInterviewDef(queueId);
                    // Queues without interview nodes get no entry.
                    if (interviewDef.Nodes.Count == 0)
                    {
                        continue;
                    }
                    
                    var serialized = new MemoryStream();
                    var serializedModel = JsonConvert.SerializeObject(interviewDef, Formatting.Indented);
                    using (var textWriter = new StreamWriter(serialized))
                    {
                        textWriter.Write(serializedModel);
                        textWriter.Flush();
                        serialized.Position = 0;
                        using (
                            var settingsEntry =
                                logZip.CreateEntry(string.Format("queue-interviews/queue-{0}-interview.json", queueId))
                                    .Open())
                        {
                            serialized.CopyTo(settingsEntry);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Exception in " + e.TargetSite.Name + ": " + e.Message, e);
                }
            }
        }

        private static void AddStandardReplies(ZipArchive logZip)
        {
            var queueIds = QueueData.Instance.GetQueueIds(QueueFilter.All);
            foreach (var queueId in queueIds)
            {
                try
                {
                    List<QueueStandardReply> standardReplies = QueueData.Instance.GetStandardRepliesForQueue(queueId);
                    // Queues with no standard replies get no entry. A null list would throw here
                    // and be logged by the catch below.
                    if (standardReplies.Count == 0)
                    {
                        continue;
                    }

                    var serialized = new MemoryStream();
                    var serializedModel = JsonConvert.SerializeObject(standardReplies, Formatting.Indented);
                    using (var textWriter = new StreamWriter(serialized))
                    {
                        textWriter.Write(serializedModel);
                        textWriter.Flush();
                        serialized.Position = 0;
                        using (
                            var settingsEntry =
                                logZip.CreateEntry(
                                        string.Format("queue-standardReplies/queue-{0}-standardReplies.json", queueId))
                                    .Open())
                        {
                            serialized.CopyTo(settingsEntry);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Exception in " + e.TargetSite.Name + ": " + e.Message, e);
                }
            }
        }

        private static void AddLastPresenceView(ZipArchive logZip)
        {
            try
            {
                // Takes a snapshot of PresencePoller's static state. Poll results are sorted by
                // value, then key, and their values are converted to strings before serialization.
                var presence = new
                {
                    Running = PresencePoller.Running,
                    CachedUsername = PresencePoller.CachedUsername,
                    LastPollTimestamp = PresencePoller.LastPollTimestamp,
                    LastPollResult = PresencePoller.LastPollResult.OrderBy(kv => kv.Value).ThenBy(d => d.Key)
                        .ToDictionary(d => d.Key, d => d.Value.ToString()),
                    LastError = PresencePoller.LastError
                };

                var serialized = new MemoryStream();
                var serializedModel = JsonConvert.SerializeObject(presence, Formatting.Indented);
                using (var textWriter = new StreamWriter(serialized))
                {
                    textWriter.Write(serializedModel);
                    textWriter.Flush();
                    serialized.Position = 0;
                    // Written once at the archive root, not per queue.
                    using (var settingsEntry = logZip.CreateEntry("presence-status.json").Open())
                    {
                        serialized.CopyTo(settingsEntry);
                    }
                }

            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name + ": " + e.Message, e);
            }
        }
    }
}
