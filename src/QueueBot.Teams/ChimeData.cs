/*
 * Defines the payloads the bot places in an activity's ChannelData. One says which Chime session
 * and recipient a message belongs to, and the other describes an agent message. Each
 * FromChannelData accepts the payload either as the typed object or as a raw JObject from JSON. It
 * returns null when neither form yields meaningful values.
 */
using System;
using System.Reflection;
using Chime.Enums;
using log4net;
using Microsoft.Bot.Schema;
using Newtonsoft.Json.Linq;
using QueueBot.Interfaces;

namespace QueueBot.Teams
{
	public class ChimeContextData
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Gives callers a named null for passing "no context data".
		/// </summary>
		public const ChimeContextData None = null;

		public int SessionID { get; set; }
		public SessionState SessionState { get; set; }
		public string RecipientSip { get; set; }
		public string SessionGuid { get; set; }

		public ChimeContextData()
		{
		}

		public ChimeContextData(ISession session, string recipientSip)
		{
			SessionID = session.SessionID;
			SessionState = session.State;
			RecipientSip = recipientSip;
			SessionGuid = session.SessionGuid;
		}

		/// <summary>
		/// Stores the SIP URI in its string form. GetActivitiesForSessionId later compares that
		/// string case-insensitively.
		/// </summary>
		public ChimeContextData(ISession session, SipUri recipientSip) : this(session, recipientSip.ToString())
		{
		}

		public static ChimeContextData FromChannelData(IActivity activity)
		{
			// The typed object is returned as is, even when its SessionID is 0.
			var ccd = activity.ChannelData as ChimeContextData;
			if (ccd != null)
			{
				return ccd;
			}

			if (activity.ChannelData is JObject json)
			{
				try
				{
					ccd = json.ToObject<ChimeContextData>();
					// A JSON payload with SessionID 0 counts as absent. For example,
					// {"SessionState": 1} with no SessionID yields null.
					if (ccd?.SessionID == 0)
					{
						return null;
					}
				}
				catch (Exception ex)
				{
					// If conversion throws, ccd is still null from the failed cast, so the method
					// returns null.
					Log.Error($"Exception in {ex.TargetSite.Name}", ex);
				}
			}

			return ccd;
		}
	}

	public class AgentMessageContextData
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

		public int SessionID { get; set; }
		public int AgentID { get; set; }
		public string AgentUri { get; set; }
		public bool IsInviteResponse { get; set; }

		/// <summary>
		/// Passing true makes calls from code a compile error. Newtonsoft.Json can still use it
		/// through reflection.
		/// </summary>
		[Obsolete("Don't use, JSON serializer", true)]
		public AgentMessageContextData()
		{
		}

		public AgentMessageContextData(int sessionID, IExpert agent)
		{
			SessionID = sessionID;
			AgentID = agent.ID;
			AgentUri = agent.Uri;
		}

		public static AgentMessageContextData FromChannelData(IActivity activity)
		{
			var amcd = activity.ChannelData as AgentMessageContextData;
			if (amcd != null)
			{
				return amcd;
			}

			if (activity.ChannelData is JObject json)
			{
				try
				{
					amcd = json.ToObject<AgentMessageContextData>();
					// Null is returned only when all three identifying fields are at their
					// defaults. A payload carrying just an AgentUri is still returned.
					if(amcd?.SessionID == 0 && amcd?.AgentID == 0 && amcd?.AgentUri == null)
					{
						return null;
					}
				}
				catch(Exception ex)
				{
					Log.Error($"Exception in {ex.TargetSite.Name}", ex);
				}
			}

			return amcd;
		}
	}

	public class ClientInfo
	{
		public string Platform { get; set; }
		public string Country { get; set; }
	}
}
