/*
 * Exposes HTTP routes for managing who serves a queue: listing, searching, adding, updating and
 * removing experts, reading and setting virtual agents and bots, and forcing presence refreshes.
 * Most handlers run inside TryCatchJson or TryCatchJson2 and a MinRoleInQueueJson check at Reader
 * or Editor level before touching data. Handlers that change membership write through QueueData,
 * then clear the ACL cache, post a QueueSettingsChanged event and tell QueueBot over IpcPipes to
 * reload its expert list. Virtual agent and bot handlers write through VirtualAgentData and then
 * send UpdateVirtualAgents. Expert ids in two routes may be either an integer or a GUID, resolved
 * by GetExpertId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using log4net;
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using Nancy.Security;

using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Queue;
using static DataLayer.DTOs.QueueRecord;
using DataLayer.Eventing;

using QueueBot.Core;
using QueueBot.Interfaces;
using Chime.DirectoryServices;
using Chime.Enums;
using Chime.Utils;

namespace ChimeSH.Modules.Queues
{
	/// <summary>
	/// Routes and authentication are set up only by the public constructor; the internal one just
	/// stores the GUID lookup.
	/// </summary>
	public class QueueExpertsModule : NancyModule
	{
		private static readonly ILog Log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		/// <summary>
		/// Static, so it is shared by every instance of the module and serializes AddExpertsToQueue
		/// calls made through it within this process.
		/// </summary>
		private static readonly object AddAgentsLock = new object();

		/// <summary>
		/// Maps an expert GUID to its integer id; read only by GetExpertId.
		/// </summary>
		internal readonly Func<Guid,int> GetExpertIdFromGuid;

		/// <summary>
		/// Registers no routes and requires no authentication. With the default null, GetExpertId
		/// throws NullReferenceException on GUID input, because it invokes the delegate directly.
		/// </summary>
		internal QueueExpertsModule( Func<Guid,int> getExpertFromGuid = null )
		{
			GetExpertIdFromGuid = getExpertFromGuid;
		}

		/// <summary>
		/// Authentication is required before route registration, so every route below is covered by
		/// it.
		/// </summary>
		public QueueExpertsModule() : this( ExpertData.Instance.GetExpertIdFromGuid )
		{
			this.RequiresMSOwinAuthentication();

			Get["/Queue/GetAgents/{id}"] = GetQueueExperts;
			Get["/Queue/SearchExperts/{id}"] = SearchExperts;
			Post["/Queue/AddExpert/{id}"] = AddQueueExperts;
			Post["/Queue/SetUpdateExpertProperties/{id}"] = SetUpdateExpertProperties;
			Post["/Queue/removeexpert/{id}/{expertID}"] = RemoveExpert;
			Get["/Queue/{id}/AvailableVirtualAgents"] = GetAvailableVirtualAgents;
			Get["/Queue/{id}/VirtualAgents"] = GetQueueVirtualAgents;
			Post["/Queue/{id}/VirtualAgents"] = SetVirtualAgentProperties;
			Post["/Queue/{queueId}/Bot"] = AddBot;
			Delete["/Queue/{queueId}/Bot/{botId}"] = RemoveBot;
			Post["/Queue/{queueId}/BotStage/{stage}"] = SetBotStage;
			Post["/Queue/{queueId}/RefreshPresence"] = ForcePresenceRefresh;
			Post["/Queue/{queueId}/RefreshPresence/{expertId}"] = ForceExpertPresenceRefresh;
		}

		/// <summary>
		/// Waits at most one second for the refresh task. The response is "Success" whether or not
		/// the task finished in that time.
		/// </summary>
		private object ForcePresenceRefresh( dynamic parameters )
		{
			var queueId = ( int ) parameters.queueId;
			return this.TryCatchJson( ( object ) parameters, this.MinRoleInQueueJson( queueId, MaxRolePermissions.Editor, o =>
			{
				IpcPipes.Instance.ForceQueueExpertPresenceRefresh( queueId ).Wait( 1000 );

				return NancyUtils.JsonResponse( "Success" );
			} ) );
		}

		private object ForceExpertPresenceRefresh( dynamic parameters )
		{
			var queueId = ( int ) parameters.queueId;
			// GetExpertId is called with a dynamic argument, so expertId is typed dynamic; the
			// (int) casts below convert it back.
			var expertId = GetExpertId( parameters.expertId );
			return this.TryCatchJson( ( object ) parameters, this.MinRoleInQueueJson( queueId, MaxRolePermissions.Editor, o =>
			{
				var expert = ExpertPool.Instance.Get( ( int ) expertId );
				// An unknown expert is only logged. The caller still gets "Success".
				if( expert == null )
				{
					Log.Warn( "No expert with ExpertId " + ( ( int ) expertId ).ToString() );
				}
				else
				{
					IpcPipes.Instance.ForceQueueExpertPresenceRefresh( expert.Uri ).Wait( 1000 );
				}

				return NancyUtils.JsonResponse( "Success" );
			} ) );
		}

		/// <summary>
		/// The value is converted to a string for Guid.TryParse. For example, "42" fails the GUID
		/// parse and is cast to 42, while a GUID string goes through GetExpertIdFromGuid.
		/// </summary>
		internal int GetExpertId( DynamicDictionaryValue input )
		{
			if( !Guid.TryParse( input, out var guid ) )
			{
				//It must be a number
				return ( int ) input;
			}

			return GetExpertIdFromGuid( guid );
		}

		// GET: Queue/GetAgents
		private object GetQueueExperts( dynamic parameters )
		{
			// Reader role is enough for this read-only listing.
			return this.TryCatchJson2( ( object ) parameters, this.MinRoleInQueueJson( ( int ) parameters.id, MaxRolePermissions.Reader, p =>
			{
				var queueId = ( int ) parameters.id;

				var queueInfo = QueueData.Instance.GetExpertsInQueue( queueId );
				// Experts whose readOnly is true are never reported as managers; a null readOnly
				// counts as false and is left alone.
				foreach( var expert in queueInfo.Where( i => i.readOnly.GetValueOrDefault() ) )
				{
					expert.isManager = false;
				}

				var routingSettings = QueueData.Instance.GetRoutingSettingsForQueue( queueId );

				var directoryService = ADHelper.Get();

				// IsPartOfTeam is only set when a Teams channel is configured. The member list is
				// fetched by blocking on .Result.
				if( routingSettings.TeamsChannel != null )
				{
					// Get the Teams team's member list
					var teamMembers = directoryService.GetTeamMembers( routingSettings.TeamsChannel.TeamId ).Result;

					// Check each expert against the team's member list
					foreach( var expert in queueInfo )
					{
						// SIP URIs are compared case-insensitively, so "SIP:A@x" matches
						// "sip:a@x".
						if( teamMembers.Any( m => string.Equals( m.SipURI, expert.uri, StringComparison.OrdinalIgnoreCase ) ) )
						{
							expert.IsPartOfTeam = true;
						}
					}
				}

				// The response bundles the current experts, the queue license and the full
				// membership history.
				return NancyUtils.JsonResponse( new
				{
					experts = queueInfo,
					queueLicense = DataLayer.QueueData.Instance.GetQueueLicense( queueId ), //Used to populate the Manager experts dropdowns
					history = GetQueueMembershipHistory( queueId )
				} );
			} ) );
		}

		/// <summary>
		/// Returns every QueueExperts row for the queue, including rows with a RemovedTimestamp, so
		/// past members appear too. ToList runs the query before the context is disposed.
		/// </summary>
		private static List<QueueMembershipHistoryItem> GetQueueMembershipHistory( int queueId )
		{
			using( var db = DataLayer.Data.DataExtensions.GetContext() )
			{
				return db.QueueExperts.Where( h => h.QueueID == queueId )
					.Select( h => new QueueMembershipHistoryItem {
						ExpertID = h.ExpertID,
						AddedById = h.AddedById,
                        AddedTimestamp = h.AddedTimestamp,
                        RemovedById = h.RemovedById,
                        RemovedTimestamp = h.RemovedTimestamp
					} )
					.ToList();
			}
		}

		/// <summary>
		/// The name properties are computed on each read from ExpertPool. An id that is not in the
		/// pool yields null, while a missing id (no value) yields an empty string.
		/// </summary>
		private class QueueMembershipHistoryItem
		{
			public int ExpertID { get; set; }

			public string AgentName => ExpertPool.Instance.Get( ExpertID )?.ExpertDN;

			public int? AddedById { get; set; }

			public string AddedBy => AddedById.HasValue ? ExpertPool.Instance.Get( AddedById.Value )?.ExpertDN : string.Empty;

			public DateTime AddedTimestamp { get; set; }

			/// <summary>
			/// "O" is the round-trip ISO 8601 format.
			/// </summary>
			public string AddedTime => AddedTimestamp.ToString( "O" );

			public int? RemovedById { get; set; }

			public string RemovedBy => RemovedById.HasValue ? ExpertPool.Instance.Get( RemovedById.Value )?.ExpertDN : string.Empty;

			public DateTime? RemovedTimestamp { get; set; }

			public string RemovedTime => RemovedTimestamp.HasValue ? RemovedTimestamp.Value.ToString( "O" ) : string.Empty;
		}

		// GET: Queue/SearchExperts
		private object SearchExperts( dynamic parameters )
		{
			return this.TryCatchJson( ( object ) parameters, _ =>
			{
				// A missing fragment query value becomes an empty string before the search.
				var frag = ( string ) Request.Query["fragment"] ?? "";
				var queueId = ( int ) parameters.id;

				var existingExperts = QueueData.Instance.GetExpertsInQueue( queueId );
				var existingExpertIds = existingExperts.Select( qe => qe.id ).ToList();
				
				var items = DataLayer.QueueData.Instance.SearchExperts( frag );
				// Results are matched to current members by id only.
				foreach( var item in items.Where( r => existingExpertIds.Contains( r.id ) ) )
				{
					item.AlreadyInQueue = true; //Don't allow the user to try to add these experts to the queue twice
				}

				return NancyUtils.JsonResponse( items );
			} );
		}

		// POST: Queue/AddExpert
		private object AddQueueExperts( dynamic parameters )
		{
			var queueId = ( int ) parameters.id;
			return this.TryCatchJson2( ( object ) parameters, this.MinRoleInQueueJson( queueId, MaxRolePermissions.Editor, o =>
			{
				var experts = this.Bind<List<QueueExpertPickerGridData>>();
				// Duplicate ids in the posted list are dropped, keeping the first entry for each
				// id.
				experts = experts.DistinctBy( data => data.id ).ToList();

				string warning = null;

				// Despite its name, this holds the number of free slots. For example, with 3 free
				// slots and 5 distinct experts, the warning reads "Could only add 3 users" and
				// only the first 3 are taken. With 0 free slots, nothing is added but the response
				// still succeeds with the warning.
				int currentNumExpertsInQueue = QueueData.Instance.GetNumberFreeExpertSlotsForQueue( queueId );
				if( currentNumExpertsInQueue < experts.Count )
				{
					warning = string.Format( "Warning: Could only add {0} users.", currentNumExpertsInQueue );
					Log.Warn( warning );
				}

				var expertDTOs = experts.Take( currentNumExpertsInQueue ).Select( m => QueueExpert.New( m.id ) ).ToList();

				// If the caller's login is not in ExpertPool, a null AddedBy id is passed on.
				var addedByExpert = ExpertPool.Instance.GetByLoginName( NancyUtils.GetUsername( this.Context ) );
                
                
				Log.Info( $"Adding agents to queue {queueId}\r\n{expertDTOs.Stringify()}" );

				lock( AddAgentsLock )
				{
					QueueData.Instance.AddExpertsToQueue( queueId, expertDTOs, addedByExpert?.ID );
				}

				// Get info of added experts
				List<QueueRecordExpert> agentInfo = EngineData.Instance.GetAgentInfo( queueId, expertDTOs.Select( e => e.id ).ToList() );

				foreach( var expert in agentInfo )
				{
					if( expert.IsDisabled )
					{
						QueueController.DisableExpertInQueue( queueId, expert.ID );
					}
					else
					{
						QueueController.EnableExpertInQueue( queueId, expert.ID );
					}
				}

				var routingSettings = QueueData.Instance.GetRoutingSettingsForQueue( queueId );

				var directoryService = ADHelper.Get();

				// Teams sync failures, including aggregated failures from WaitAll, are logged and
				// swallowed, so the membership change still reports success.
				if( routingSettings.TeamsChannel != null )
				{
					try
					{
						// Get the Teams team's member list
						var teamMembers = directoryService.GetTeamMembers( routingSettings.TeamsChannel.TeamId ).Result;

						// Add experts that are not part of the team to the team
						var addTasks = new List<System.Threading.Tasks.Task>();
						foreach( var expert in agentInfo )
						{
							// Only experts whose URI is not already in the team are added. The
							// additions run concurrently and are awaited together.
							if( !teamMembers.Any( m => string.Equals( m.SipURI, expert.Uri, StringComparison.OrdinalIgnoreCase ) ) )
							{
								Log.Debug( $"Queue {queueId}: Adding agent {expert.Uri} to Teams team {routingSettings.TeamsChannel.TeamId}" );
								addTasks.Add( directoryService.AddToTeam( expert.Uri, routingSettings.TeamsChannel.TeamId ) );
							}
						}
						System.Threading.Tasks.Task.WaitAll( addTasks.ToArray() );
					}
					catch( Exception ex )
					{
						Log.Error( $"Queue {queueId}: Unable to add agents to Microsoft Teams team {routingSettings.TeamsChannel.TeamId}, channel {routingSettings.TeamsChannel.ChannelName}\r\n" +
							$"{ex.Message}", ex );
					}
				}
				else
				{
					Log.Warn( $"Queue {queueId}: No Teams channel configured, cannot add agents to team" );
				}

				// These three steps run only after the database write, so listeners reload data
				// that already includes the change.
				ChimeRoleProvider.ClearAclCache();

				EventQueue.Instance.PostEvent( new QueueSettingsChanged( queueId ) );

				//Send message to QueueBot to update the list of experts.
				IpcPipes.Instance.UpdateExpertList( queueId );
				// The warning is null when every requested expert fit.
				return this.SuccessFailResponse( true, warning );
			} ) );
		}

		// POST: Queue/SetUpdateExpertProperties
		private object SetUpdateExpertProperties( dynamic parameters )
		{
			return this.TryCatchJson2( ( object ) parameters, this.MinRoleInQueueJson( ( int ) parameters.id, MaxRolePermissions.Editor, o =>
			{
				var experts = this.Bind<List<QueueSettingsExpert>>();
				// Each posted QueueSettingsExpert is converted to a QueueExpert before the update.
				var expertDtos = experts.Select( a => new QueueExpert( a ) ).ToList();

				Log.Info( $"Updating agents in queue {parameters.id}\r\n{expertDtos.Stringify()}" );

				var updatedByExpert = ExpertPool.Instance.GetByLoginName( NancyUtils.GetUsername( this.Context ) );
				DataLayer.QueueData.Instance.UpdateExpertsForQueue( parameters.id, expertDtos, updatedByExpert?.ID );

				ChimeRoleProvider.ClearAclCache();

				var queueId = ( int ) parameters.id;

				EventQueue.Instance.PostEvent( new QueueSettingsChanged( queueId ) );

				//Send message to QueueBot to update the list of experts.
				IpcPipes.Instance.UpdateExpertList( queueId );

				// Echoes the bound input rather than re-reading the stored rows.
				return NancyUtils.JsonResponse( experts );
			} ) );
		}

		// POST: Queue/removeexpert
		private object RemoveExpert( dynamic parameters )
		{
			return this.TryCatchJson2( ( object ) parameters, this.MinRoleInQueueJson( ( int ) parameters.id, MaxRolePermissions.Editor, o =>
			{
				// The route segment may be an integer id or an expert GUID.
				var expertId = GetExpertId( parameters.expertID );

				Log.Info( $"Removing agent {expertId} from queue {parameters.id}" );

				var removedByExpert = ExpertPool.Instance.GetByLoginName( NancyUtils.GetUsername( this.Context ) );
				QueueData.Instance.RemoveExpertFromQueue( parameters.id, expertId, removedByExpert?.ID );

				// The agent is removed from the running QueueController after the database row is
				// marked removed.
				QueueController.RemoveAgent( parameters.id, expertId );

				ChimeRoleProvider.ClearAclCache();

				var queueId = ( int ) parameters.id;

				EventQueue.Instance.PostEvent( new QueueSettingsChanged( queueId ) );

				//Send message to QueueBot to update the list of experts.
				IpcPipes.Instance.UpdateExpertList( queueId );

				return this.SuccessResponse();
			} ) );
		}
		#region Virtual Agents - API

		/// <summary>
		/// Editor role is required. Only enabled virtual agents are returned, split by type and
		/// sorted by name.
		/// </summary>
		private object GetAvailableVirtualAgents( dynamic parameters )
		{
			var queueId = ( int ) parameters.id;
			return this.TryCatchJson2( ( object ) parameters, this.MinRoleInQueueJson( queueId, MaxRolePermissions.Editor, o =>
			{
				var allVA = DataLayer.VirtualAgentData.Instance.GetVirtualAgentList();
				var bots = DataLayer.VirtualAgentData.Instance.GetAvailableBots();

				return NancyUtils.JsonResponse( new
				{
					notifications = allVA.Where( v => v.Type == VirtualAgentType.Queue && v.Enable ).OrderBy( v => v.Name ).ToList(),
					sequences = allVA.Where( v => v.Type == VirtualAgentType.Sequence && v.Enable ).OrderBy( v => v.Name ).ToList(),
					experiences = allVA.Where( v => v.Type == VirtualAgentType.Experience && v.Enable ).OrderBy( v => v.Name ).ToList(),
					secondary = allVA.Where( v => v.Type == VirtualAgentType.Secondary && v.Enable ).OrderBy( v => v.Name ).ToList(),
					bots = bots
				} );
			} ) );
		}

		private object GetQueueVirtualAgents( dynamic parameters )
		{
			var queueId = ( int ) parameters.id;
			return this.TryCatchJson2( ( object ) parameters, this.MinRoleInQueueJson( queueId, MaxRolePermissions.Reader, o =>
			{
				var va = DataLayer.QueueData.Instance.GetQueueVirtualAgents( parameters.id );

				return NancyUtils.JsonResponse( va );
			} ) );
		}

		private object SetVirtualAgentProperties( dynamic parameters )
		{
			var queueId = ( int ) parameters.id;
			return this.TryCatchJson2( ( object ) parameters, this.MinRoleInQueueJson( queueId, MaxRolePermissions.Editor, o =>
			{
				// The request body is bound into a QueueVirtualAgents model and stored for the
				// queue, then QueueBot is told to reload.
				var info = this.Bind<QueueVirtualAgents>();

				DataLayer.QueueData.Instance.SetQueueVirtualAgent( parameters.id, info );
				IpcPipes.Instance.UpdateVirtualAgents( ( int ) parameters.id );

				return this.SuccessResponse();
			} ) );
		}

		private object AddBot( dynamic parameters )
		{
			var queueId = ( int ) parameters.queueId;
			// BindModel binds the request body to BotRegistryInfo and passes it to the lambda
			// along with the parameters.
			return this.TryCatchJson( ( object ) parameters, this.MinRoleInQueueJson( queueId, MaxRolePermissions.Editor, this.BindModel<BotRegistryInfo>( ( info, o ) =>
				{
					var username = NancyUtils.GetUsername( Context );
					var expertId = ExpertData.Instance.GetExpertIdLoginName( username );

					// Clearing first means the posted bot replaces any bots the queue already had.
					VirtualAgentData.Instance.RemoveAllBotsFromQueue( queueId );
					// Records the calling expert and the current UTC time with the bot.
					VirtualAgentData.Instance.AddBot( queueId, expertId, DateTime.UtcNow, info );

					IpcPipes.Instance.UpdateVirtualAgents( queueId );

					return NancyUtils.JsonResponse( "Success" );
				}
			) ) );
		}

		private object RemoveBot( dynamic parameters )
		{
			var queueId = ( int ) parameters.queueId;
			// botId is read from the route, but the removal below clears every bot of the queue
			// regardless of it.
			var botId = ( int ) parameters.botId;
			return this.TryCatchJson( ( object ) parameters, this.MinRoleInQueueJson( queueId, MaxRolePermissions.Editor, o =>
				{
					VirtualAgentData.Instance.RemoveAllBotsFromQueue( queueId );

					IpcPipes.Instance.UpdateVirtualAgents( queueId );

					return NancyUtils.JsonResponse( "Success" );
				}
			) );
		}

		private object SetBotStage( dynamic parameters )
		{
			var queueId = ( int ) parameters.queueId;
			var stage = ( int ) parameters.stage;
			return this.TryCatchJson( ( object ) parameters, this.MinRoleInQueueJson( queueId, MaxRolePermissions.Editor, o =>
				{
					// A stage value that is not a defined BotStage, such as 99, changes nothing,
					// yet the response is still "Success".
					if( Enum.IsDefined( typeof( BotStage ), stage ) )
					{
						VirtualAgentData.Instance.SetBotStage( queueId, ( BotStage ) stage );
						IpcPipes.Instance.UpdateVirtualAgents( queueId );
					}

					return NancyUtils.JsonResponse( "Success" );
				}
			) );
		}
		#endregion

	}
}
