using System.Threading.Tasks;
using QueueBot.Interfaces;

namespace QueueBot.Base
{
    /// <summary>
    /// The alert manager of a queue whose licence does not include alerting: sends nothing.
    /// </summary>
    public class NoAlertManager : IAlertManager
    {
        public bool Running => false;

        public Task Start()
        {
            return Task.CompletedTask;
        }

        public void Stop()
        {
        }

        public bool CheckHealth()
        {
            return true;
        }
    }
}
