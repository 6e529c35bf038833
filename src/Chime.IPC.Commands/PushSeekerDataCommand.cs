using System.Collections.Generic;

namespace Chime.IPC.Commands
{
    public class PushSeekerDataCommand : IpcCommand
    {
        public string SeekerGuid { get; set; }

        public Dictionary<string, string> SeekerData { get; set; }
    }
}
