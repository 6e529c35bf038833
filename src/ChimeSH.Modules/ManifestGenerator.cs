/*
 * Writes a plain-text diagnostic manifest of the running service into a caller-supplied
 * StreamWriter. GenerateManifest calls the section writers in a fixed order: system info, update
 * history, process memory, bot traffic, global settings, queue status, database row counts, report
 * metrics and queue settings. Each section is a ConsoleTable or a StringBuilder block, followed by
 * a blank line. The queue id list is fetched once and shared by the status and settings sections.
 * The writer is flushed at the end but not closed, so the caller still owns the stream.
 */
using Chime.Settings;
using Chime.Utils.ConsoleTables;
using ChimeSH.Modules.Admin;
using DataLayer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace ChimeSH.Modules
{
    public static class ManifestGenerator
    {
        /// <summary>
        /// Eighty '=' characters, placed under the heading of each StringBuilder-based section.
        /// </summary>
        private static readonly string Divider = new string('=', 80);

        public static void GenerateManifest(StreamWriter writer)
        {

            AddSystemInfo(writer);

            AddUpdateHistory(writer);

            AddQueueProcInfo(writer);

            AddTrafficCounts(writer);

            AddGlobalSettings(writer);
            
            // Fetching the ids once means the status and settings sections describe exactly the
            // same set of queues.
            List<int> queueIds = QueueData.Instance.GetQueueIds(QueueFilter.All);
            AddQueueStatus(writer, queueIds);

            AddTableCounts(writer);
            
            AddReportMetrics(writer);
            
            AddQueueSettings(writer, queueIds);

            // Pushes buffered text to the underlying stream. The writer itself is left open.
            writer.Flush();
        }

        private static void AddUpdateHistory(StreamWriter writer)
        {
            using (var context = DataLayer.Data.DataExtensions.GetContext())
            {
                // Every row is loaded into memory before the context is disposed at the end of the
                // using block.
                List<DataLayer.Data.UpdateHistory> updateHistory = context.UpdateHistory.ToList();

                var table = new ConsoleTable("Chime Version", "Install Date");
                foreach (var update in updateHistory)
                {
                    // Timestamp is nullable, so a missing date becomes an empty cell. "R" gives
                    // the RFC1123 format.
                    table.AddRow(update.UpdateVersion, update.Timestamp?.ToString("R"));
                }

                writer.WriteLine(table.ToMinimalString());
                writer.WriteLine();
            }
        }

        private static void AddQueueProcInfo(StreamWriter writer)
        {
            var queues = ControlPanelModule.GetMonitorPanelData();
            var proc = System.Diagnostics.Process.GetCurrentProcess();
            // Private bytes are converted to MB by dividing twice by 1024. For example, 52428800
            // bytes gives 50.00 MB.
            var chimeMem = proc.PrivateMemorySize64 / 1024.0 / 1024;

            var table = new ConsoleTable("Queue ID", "Name", "PID", "RAM", "State");
            // The service's own process goes first, with "-" as its queue id and a fixed "Running"
            // state.
            table.AddRow("-", "Chime.exe", proc.Id, $"{chimeMem:f2} MB", "Running");

            foreach (var queue in queues)
            {
                // Queue memory is printed with an MB suffix and no conversion here, unlike the
                // service row above.
                table.AddRow(queue.queueID, queue.queueName, queue.QueuePID, $"{queue.QueueMemoryUsage:f2} MB", queue.status ? "Running" : "Stopped");
            }
            writer.WriteLine(table.ToMinimalString());
            writer.WriteLine();
        }

        private static void AddTrafficCounts(StreamWriter writer)
        {
            writer.WriteLine("Bot Framework Requests by Bot");
            foreach (KeyValuePair<string, int> kv in BotMessagingModule.TrafficCounts)
            {
                writer.WriteLine($"\t{kv.Key}: {kv.Value}");
            }
            // The placeholder line appears only when the dictionary has no entries.
            if (BotMessagingModule.TrafficCounts.Count == 0)
            {
                writer.WriteLine("\tNo incoming bot traffic");
            }

            writer.WriteLine("Bot Framework Requests by ServiceUrl");
            foreach (KeyValuePair<string, int> kv in BotMessagingModule.ServiceUrlCounts)
            {
                writer.WriteLine($"\t{kv.Key}: {kv.Value}");
            }
            if (BotMessagingModule.ServiceUrlCounts.Count == 0)
            {
                writer.WriteLine("\tNo incoming bot traffic");
            }
            writer.WriteLine();
        }

        private static void AddSystemInfo(TextWriter writer)
        {
            // Both local and UTC times are written in round-trip ("o") form.
            writer.WriteLine($"Current Time: {DateTime.Now:o} ({DateTime.UtcNow:o} UTC)");

            // Write, not WriteLine, so the table text follows the heading directly.
            writer.Write("System Information:");
            ConsoleTable table = Chime.Utils.SystemInformation.AsTable(typeof(ChimeService));
            // The start time is shown twice: in round-trip form as stored, and converted with
            // ToLocalTime.
            table.AddRow("Started at", $"{ChimeService.ServiceStartedAt:o} ({ChimeService.ServiceStartedAt.ToLocalTime()})");
            table.AddRow("Uptime", ChimeService.Uptime);
            writer.WriteLine(table.ToMinimalString());
            writer.WriteLine();
        }

        private static void AddGlobalSettings(TextWriter writer)
        {
            // Get Global Settings            
            ConsoleTable table = XmlConfigurationManager.AsTable();
            writer.Write(table.ToMinimalString());
            writer.WriteLine();
        }

        private static void AddQueueStatus(TextWriter writer, List<int> queueIds)
        {
            // Get Queue Data
            List<DataLayer.DTOs.Queue.QueueGridData> queueData = DataLayer.QueueData.Instance.GetQueueGridData(queueIds);

            foreach (var queue in queueData)
            {
                // QueueState from the data layer is replaced with the live online check before the
                // table is rendered.
                queue.QueueState = QueueController.IsQueueOnline(queue.id);
            }

            writer.WriteLine("Current Queue Status:");
            ConsoleTable table = new ConsoleTable("Queue ID", "Name", "Dispatcher URI", "State", "Online", "Experts Assigned");
            foreach (var queue in queueData)
            {
                // The "State" column shows isEnabled, while "Online" shows the live QueueState set
                // above.
                table.AddRow(queue.id, queue.name, queue.dispatcherUri, queue.isEnabled, queue.QueueState, queue.agentCount);
            }
            writer.Write(table.ToMinimalString());
            writer.WriteLine();
        }

        private static void AddTableCounts(TextWriter writer)
        {
            #region Table Counts
            // Sorted ascending, so the smallest tables are listed first.
            IOrderedEnumerable<DataLayer.DTOs.RowCount> tableCounts = EngineData.Instance.GetTableRowCounts().OrderBy(kv => kv.Count);

            StringBuilder builder = new StringBuilder("Chime Database Row Counts:\n");
            builder.AppendLine(Divider);
            foreach (var kv in tableCounts)
            {
                // Table names are left-aligned and padded to 40 characters so the counts line up.
                builder.Append($"\t{kv.TableName,-40} : {kv.Count}\n");
            }
            writer.Write(builder.ToString());
            writer.WriteLine();
            #endregion
        }

        private static void AddReportMetrics(TextWriter writer)
        {
            #region Report Metrics
            Dictionary<string, int> reportMetrics = ReportData.Instance.GetReportMetrics();

            StringBuilder builder = new StringBuilder("Report Count Metrics\n");
            builder.AppendLine(Divider);
            // Unlike the row counts above, metrics are sorted descending, so the largest counts
            // come first.
            foreach (var kv in reportMetrics.OrderByDescending(kv => kv.Value))
            {
                builder.Append($"\t{kv.Key,-40}: {kv.Value}\n");
            }

            writer.Write(builder.ToString());
            writer.WriteLine();
            #endregion
        }

        private static void AddQueueSettings(TextWriter writer, List<int> queueIds)
        {
            StringBuilder builder = new StringBuilder("Queue Settings:\n");
            builder.AppendLine(Divider);
            foreach (var queueId in queueIds)
            {
                // Queries one definition per queue id, so a system with N queues makes N calls
                // here.
                var queue = EngineData.Instance.GetQueueDefinition(queueId);

                builder.AppendLine(queue.PrettyPrint());
            }
            writer.Write(builder.ToString());
            writer.WriteLine();

        }
    }
}
