using Chime.Enums;
using DataLayer.DTOs;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QueueBot.Interfaces
{
    public interface IExtensionManager
    {
        IIMQueue Queue { get; }

        /// <summary>
        /// Associate the VA plugin with the queueID        
        /// </summary>
        /// <param name="qID"></param>        
        void MatchPluginManagerToVAs(int qID);
        /// <summary>
        /// Two loaders: one plain, one that also updates the database; both report success as a
        /// bool.
        /// </summary>
        bool LoadVirtualAgents();
        bool LoadVirtualAgentsAndUpdateDb();
        Task TurnOffVirtualAgents();
        bool HasVirtualAgentType(VirtualAgentType vaType);
        /// <summary>
        /// Returns a list of loaded virtual agents        
        /// </summary>
        /// <returns></returns>
        List<VirtualAgentProps> GetVirtualAgents();

        /// <summary>
        /// Checks if Plugin was loaded
        /// If vaID is null, this means that the plugin exists in the code base (plugin dropped-in)        
        /// was not loaded (no vaID).
        /// If vaID is not null, then the plugin was loaded        
        /// </summary>
        /// <param name="vaID"></param>
        /// <returns></returns>
        bool DidVaLoadSuccessfully(int vaID);

        /// <summary>
        /// Callback entry point to send back seeker that needs a VA        
        /// </summary>
        /// <param name="s"></param>
        /// <param name="vaTypeNeeded"></param>
        /// <param name="prevState"></param>
        Task BrokerIncomingSeekerToPluginManager(ISession s, VirtualAgentType vaTypeNeeded, PreviousSessionState? prevState);
        /// <summary>
        /// Messages are addressed by session ID and email rather than by ISession like the broker
        /// call above.
        /// </summary>
        Task BrokerMessageToPluginManager(int sessionId, string email, string message, VirtualAgentType vaTypeNeeded);
        /// <summary>
        /// The result is a bool wrapped in a Task, so callers must await it to read it.
        /// </summary>
        Task<bool> SeekerDisconnected(int sessionId, VirtualAgentType vaTypeNeeded);
        /// <summary>
        /// ChangeState is synchronous, unlike the other broker calls; keepAlive is passed along
        /// with the VA type.
        /// </summary>
        void ChangeState(ISession session, VirtualAgentType currentVaType, bool keepAlive);
    }
}
