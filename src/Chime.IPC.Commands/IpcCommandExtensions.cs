using log4net;
using Microsoft.Bot.Schema;
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace Chime.IPC.Commands
{
    public static class IpcCommandExtensions
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly JsonSerializerSettings SkipNullJsonSettings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        public static string DebugPrint(this IpcCommand cmd)
        {
            if (cmd is ActivityCommand act)
            {
                try
                {
                    var parsedActivity = JsonConvert.DeserializeObject<Activity>(act.ActivityJson);
                    return JsonConvert.SerializeObject(parsedActivity, Formatting.Indented, SkipNullJsonSettings);
                }

                catch (Exception ex)
                {
                    Log.Warn("Exception in " + ex.TargetSite.Name, ex);
                    return JsonConvert.SerializeObject(cmd, Formatting.Indented, SkipNullJsonSettings);
                }

            }

            return JsonConvert.SerializeObject(cmd, Formatting.Indented, SkipNullJsonSettings);
        }

    }
}
