using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.IPC;
using Chime.IPC.Messages;
using log4net;
using QueueBot.Interfaces;

namespace QueueBot.Routing
{
    /// <summary>
    /// Offers the queue's waiting sessions to its agents through the queue's route method, and handles agents' picks.
    /// </summary>
    public class ExpertRouter : IExpertRouter, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const int RouteMethodMask = 0xFF;

        private readonly ISessionList _sessionList;
        private RouteMethod _routeMethod;

        public ExpertRouter(QueueInfo info, QueueRoutingSettings routingSettings, IExpertList expertList, ISessionList sessionList, IQueueTextResourceTemplater templater)
        {
            Info = info ?? throw new ArgumentNullException(nameof(info));
            RoutingSettings = routingSettings ?? throw new ArgumentNullException(nameof(routingSettings));
            ExpertList = expertList;
            _sessionList = sessionList;
            Templater = templater;
            TempUnavailableList = new TemporaryUnavailableAgentList(e => AgentLockedOut?.Invoke(this, e), () => RoutingSettings.ExpertTimeOutSeconds);
            Running = true;
        }

        public bool Running { get; private set; }

        public ITemporaryUnavailableAgentList TempUnavailableList { get; }

        public IExpertList ExpertList { get; }

        public RouteMethods CurrentRoutingMethod => _routeMethod?.RouteMethodType ?? RouteMethods.AdHoc;

        public RoutingOptions RoutingOptions => RoutingSettings.RoutingOptions;

        public QueueRoutingSettings RoutingSettings { get; }

        public QueueInfo Info { get; }

        public IQueueTextResourceTemplater Templater { get; set; }

        public event EventHandler<LockoutAgentEventArgs> AgentLockedOut;

        public event EventHandler<PromptAgentEventArgs> AgentPrompted;

        public void SetRoutingMethod(RouteMethods routingStrategy)
        {
            var method = (RouteMethods)((int)routingStrategy & RouteMethodMask);
            if (_routeMethod != null && _routeMethod.RouteMethodType == method)
            {
                return;
            }

            var waiting = _routeMethod?.GetWaitingChats().ToList() ?? new List<ISession>();
            var old = _routeMethod;
            _routeMethod = method == RouteMethods.TeamsChannel ? (RouteMethod)new TeamsChannel(this) : new AdHoc(this);
            old?.Dispose();
            Log.Info($"Queue {Info.QueueName}: routing by {_routeMethod.RouteMethodType}");

            foreach (var session in waiting)
            {
                _routeMethod.RouteSession(session);
            }
        }

        public async Task Enqueue(ISession session)
        {
            if (_routeMethod == null || !Running)
            {
                Log.Error($"Queue {Info.QueueName}: cannot route session {session.SessionID}, the router is stopped");
                return;
            }

            var result = await _routeMethod.RouteSession(session);
            Log.Debug($"Queue {Info.QueueName} Session {session.SessionID}: routing by {_routeMethod.RouteMethodType}: {result}");
        }

        public void Stop()
        {
            Running = false;
            _routeMethod?.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }

        public bool SeekerNotTimedOut(TimeSpan waittime)
        {
            return RoutingSettings.SeekerTimeOutSeconds < 0 || waittime < TimeSpan.FromSeconds(RoutingSettings.SeekerTimeOutSeconds);
        }

        /// <summary>
        /// Another queue locked an agent out (or released him): the same holds here, without telling the others again.
        /// </summary>
        public void LockoutAgent(LockoutAgentEventArgs e)
        {
            var expert = ExpertList[e.ExpertID];
            if (expert == null)
            {
                return;
            }

            if (e.UntilUtc > DateTime.UtcNow)
            {
                TempUnavailableList.TryAdd(expert, e.UntilUtc - DateTime.UtcNow, false);
            }
            else
            {
                TempUnavailableList.TryRemove(expert, false);
            }
        }

        public void OnAgentPrompted(PromptAgentEventArgs e)
        {
            AgentPrompted?.Invoke(this, e);
        }

        public Task PickChat(PickChatArguments args)
        {
            if (args.Session == null)
            {
                args.Session = _sessionList.GetSession(args.SessionGuid);
            }

            if (args.Session == null)
            {
                Log.Warn($"Queue {Info.QueueName}: agent {args.ExpertId} picked session {args.SessionGuid}, which is not in the queue");
                if (!args.IsDecline)
                {
                    IpcSender.SendMessage(new PickChatResult { SessionGuid = args.SessionGuid, ExpertId = args.ExpertId, OperationID = args.OperationID, Result = PickChatResultCode.NotAlive });
                }

                return Task.CompletedTask;
            }

            return _routeMethod.PickChat(args);
        }

        public bool ValidateSettings(out QueueStartValidationResult result)
        {
            result = null;
            if (CurrentRoutingMethod == RouteMethods.TeamsChannel && string.IsNullOrEmpty(RoutingSettings.TeamsChannelId))
            {
                result = new QueueStartValidationResult
                {
                    Subject = "Unable to start Queue - No Teams channel",
                    Message = $"Unable to start queue {Info.QueueName}\r\nThe queue routes to a Teams channel, but no channel is configured",
                };
                return false;
            }

            return true;
        }

        public List<IExpert> GetAgentsWithOpenBotSlots()
        {
            return ExpertList.ExpertsNotFullyUtilized.Where(e => e.Available).ToList();
        }
    }
}
