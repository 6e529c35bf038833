/*
 * Lists the reasons a bot chat session can end, which the queue listener passes to the session's
 * end handler when it turns a chat away.
 */
namespace QueueBot.Teams
{
	public enum BotChatSessionEndedReason
	{
		None,
		AgentPromptChatTakenByOther,
		AgentPromptIgnored,
		AgentRemoved,
		SeekerRemoved,
		SeekerIsAgentInQueue,
		ErroneousWebClientRefresh,
		WebClientChatAlreadyEnded,
		IncomingChatError,
		SurveyPostBack,
		BotCheckRequest,
		TeamsChannelPromptResponseReceived,
		BotMentionedRequest,
		ForceEnd, InitiatingChatWithBotInChannel, MovedToAgent
	}
}
