using Microsoft.Bot.Schema;
using Newtonsoft.Json;

namespace Chime.IPC.Messages
{
    public class EnqueueActivityMessage : IpcMessage
    {
        public string ActivityJson { get; set; }


        public Activity GetActivity()
        {
            return JsonConvert.DeserializeObject<Activity>(this.ActivityJson);
        }

        public EnqueueActivityMessage() { }

        public EnqueueActivityMessage(Activity activity)
        {
            this.ActivityJson = JsonConvert.SerializeObject(activity);
        }
    }
}
