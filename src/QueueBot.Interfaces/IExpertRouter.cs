/*
 * Contract for routing queued sessions to experts: Enqueue hands a session to the router,
 * SetRoutingMethod chooses the strategy that CurrentRoutingMethod reports, and PickChat lets an
 * agent take a chosen chat.
 */
using Chime.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QueueBot.Interfaces
{
    public interface IExpertRouter
    {
        bool Running { get; }
        ITemporaryUnavailableAgentList TempUnavailableList { get; }
        IExpertList ExpertList { get; }

        void SetRoutingMethod(RouteMethods routingStrategy);
        Task Enqueue(ISession session);
        void Stop();
        bool SeekerNotTimedOut(TimeSpan waittime);
        RouteMethods CurrentRoutingMethod { get; }
        RoutingOptions RoutingOptions { get; }
        QueueRoutingSettings RoutingSettings { get; }
        QueueInfo Info { get; }
        IQueueTextResourceTemplater Templater { get; set; }

        /// <summary>
        /// Lockout and prompting each pair a trigger method with an event carrying the same
        /// argument type.
        /// </summary>
        void LockoutAgent(LockoutAgentEventArgs e);
        event EventHandler<LockoutAgentEventArgs> AgentLockedOut;
        event EventHandler<PromptAgentEventArgs> AgentPrompted;
        void OnAgentPrompted(PromptAgentEventArgs e);
        Task PickChat(PickChatArguments args);
        /// <summary>
        /// Returns whether the settings are valid, with details in the out result.
        /// </summary>
        bool ValidateSettings(out QueueStartValidationResult result);
        List<IExpert> GetAgentsWithOpenBotSlots();
    }
}
