using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace DataLayer.DTOs.Health
{
    public struct HealthStatus
    {
        public bool Status { get; set; }
        public string Details { get; set; }
        public static HealthStatus OK(string details = null)
        {
            return new HealthStatus
            {
                Status = true,
                Details = details
            };
        }
        public static HealthStatus Bad(string details = null)
        {
            return new HealthStatus
            {
                Status = false,
                Details = (details ?? string.Empty).Trim()
            };
        }
    }

    public class HealthMonitor
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public bool Ok => 
            System.OK && Queues.All(q => q.Ok);

        public SystemHealth System { get; private set; }

        public List<QueueHealthMonitor> Queues { get; private set; }

        public HealthMonitor()
        {
            System = new SystemHealth();
            Queues = new List<QueueHealthMonitor>();
        }

        public void RunSystemHealthCheck(Func<bool> healthCheck, string componentName, Func<string> errorDetailsMsg, ref HealthStatus prop)
        {
            try
            {
                prop = healthCheck() ? HealthStatus.OK(errorDetailsMsg()) : HealthStatus.Bad(errorDetailsMsg());
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception checking {1}: {0}", ex, componentName);
                prop = HealthStatus.Bad(ex.Message);
            }
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("Status: " + (this.Ok ? "OK" : "Error"));

            builder.AppendLine("System:");
            foreach (var f in this.System.Fields)
            {
                builder.AppendFormat("\t{0}: {1}\r\n", f.Key, 
                    f.Value.Status ? "OK" : f.Value.Details ?? "Error");
            }

            builder.AppendLine("Queues:");
            foreach(var q in Queues)
            {
                builder.AppendFormat("\t{0}:\r\n", q.Name);
                foreach (var f in q.Fields)
                {
                    builder.AppendFormat("\t\t{0}: {1}\r\n", f.Key,
                        f.Value.Status ? "OK" : f.Value.Details ?? "Error");
                }
            }

            return builder.ToString();
        }
    }

    public class QueueHealthMonitor
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public int QueueId { get; private set; }
        public string Name { get; private set; }

        public bool Ok => Fields.All(f => f.Value.Status);

        public HealthStatus Process;
        public HealthStatus Routing;
        public HealthStatus IMConnection;
        public HealthStatus Alerting;
        public HealthStatus Scheduler;
        public HealthStatus Smtp;
        public HealthStatus SignalR;

        [JsonIgnore]
        public Dictionary<string, HealthStatus> Fields
        {
            get
            {
                Dictionary<string, HealthStatus> result = new Dictionary<string, HealthStatus>();
                foreach (var p in GetType().GetFields().Where(p => p.FieldType == typeof(HealthStatus)))
                {
                    result[p.Name] = (HealthStatus)p.GetValue(this);
                }
                return result;
            }
        }

        public QueueHealthMonitor(int queueId, string name = null)
        {
            QueueId = queueId;
            Name = name ?? QueueData.Instance.GetQueueName(queueId);
        }

        public void RunHealthCheck(Func<bool> healthCheck, string componentName, ref HealthStatus prop)
        {
            try
            {
                prop = healthCheck() ? HealthStatus.OK() : HealthStatus.Bad();
            } catch (Exception ex)
            {
                if (componentName.EndsWith("Alerting"))
                {
                    // Alerting may not be implemented, that's OK
                    prop = HealthStatus.OK();
                    return;
                }
                Log.Error($"Exception with health check {componentName}: {ex}");
                prop = HealthStatus.Bad(ex.Message);
            }
        }

    }

    public class SystemHealth
    {
        public HealthStatus Service;
        public HealthStatus ServiceAccount;
        public HealthStatus Smtp;
        public HealthStatus SQL;
        public HealthStatus ActiveDirectory;

        public bool OK => Fields.All(f => f.Value.Status);

        [JsonIgnore]
        public Dictionary<string, HealthStatus> Fields
        {
            get
            {
                Dictionary<string, HealthStatus> result = new Dictionary<string, HealthStatus>();
                foreach (var p in GetType().GetFields().Where(p => p.FieldType == typeof(HealthStatus)))
                {
                    result[p.Name] = (HealthStatus)p.GetValue(this);
                }
                return result;
            }
        }
    }
}
