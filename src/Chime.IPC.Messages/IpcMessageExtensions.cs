using log4net;
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace Chime.IPC.Messages
{
    public static class IpcMessageExtensions
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly JsonSerializerSettings SkipNullJsonSettings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        public static string DebugPrint(this IpcMessage msg)
        {
            if (msg is EnqueueActivityMessage enq)
            {
                try
                {
                    var parsedActivity = enq.GetActivity();
                    return JsonConvert.SerializeObject(parsedActivity, Formatting.Indented, SkipNullJsonSettings);
                }
                catch (Exception ex)
                {
                    Log.Warn("Exception in " + ex.TargetSite.Name, ex);
                    return JsonConvert.SerializeObject(msg, Formatting.Indented, SkipNullJsonSettings);
                }

            }

            return JsonConvert.SerializeObject(msg, Formatting.Indented, SkipNullJsonSettings);
        }
    }
}
