using System;
using System.Threading.Tasks;
using DataLayer;

namespace QueueBot.VirtualAgents
{
    public static class VATimeoutHelpers
    {
        /// <summary>
        /// Runs a lambda in a task with a timeout, returns false if the lambda times out
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="timeoutMillis"></param>
        /// <returns></returns>
        internal static async Task<bool> RunTimedOperation(Action operation, int timeoutMillis)
        {
            var task = Task.Run(operation);
            var delay = Task.Delay(timeoutMillis);
            var result = await Task.WhenAny(task, delay);
            if (task == result) await task;

            return (task == result);
        }

        /// <summary>
        /// Gets the timeout for a virtual agent operation
        /// </summary>
        /// <param name="vaId"> The id of the virtual agent to fetch info for</param>
        /// <returns></returns>
        internal static int GetVirtualAgentTimeout(int vaId)
        {
            return VirtualAgentData.Instance.GetVirtualAgentTimeout(vaId);
        }
    }
}
