namespace Chime.IPC.Commands
{
    public class UpdateRoutingMenuCommand : IpcCommand
    {
        public bool ShowInLyncClient { get; set; }

        public bool ShowInWebClient { get; set; }

        public int RoutingTagTimeout { get; set; }
    }
}
