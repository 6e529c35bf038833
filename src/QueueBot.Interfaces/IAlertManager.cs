/*
 * Contract for a startable, stoppable alert manager with a health check.
 */
using System.Threading.Tasks;

namespace QueueBot.Interfaces
{
    public interface IAlertManager
    {
        bool Running { get; }

        Task Start();
        void Stop();
        bool CheckHealth();
    }
}
