-- Chime database schema (SQL Server). Generated from the LINQ to SQL mapping in DataLayer.Data
-- (src/DataLayer.Data and the other entity classes): one table per entity,
-- the columns with the entities' DbTypes, primary keys, and a foreign key for each mapped association.
-- Run by the Configuration Wizard in batches split at the lines GO, on the database it connects to.

CREATE TABLE [dbo].[Organizations] (
    [OrganizationID] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(250) NOT NULL,
    CONSTRAINT [PK_Organizations] PRIMARY KEY ([OrganizationID])
)
GO

CREATE TABLE [dbo].[Experts] (
    [ExpertID] INT IDENTITY(1,1) NOT NULL,
    [URI] NVARCHAR(250) NOT NULL,
    [GUID] UNIQUEIDENTIFIER NOT NULL,
    [LoginName] NVARCHAR(250) NULL,
    [FirstName] NVARCHAR(250) NULL,
    [LastName] NVARCHAR(250) NULL,
    [Email] NVARCHAR(250) NULL,
    [OrganizationID] INT NULL,
    [IsAdmin] BIT NOT NULL,
    [IsArchived] BIT NOT NULL,
    [MaxConcurrent] INT NOT NULL,
    [MaxConversationsDay] INT NOT NULL,
    [ApiKey] UNIQUEIDENTIFIER NULL,
    [ApiKeyCreated] DATETIME NULL,
    CONSTRAINT [PK_Experts] PRIMARY KEY ([ExpertID]),
    CONSTRAINT [FK_Experts_OrganizationID] FOREIGN KEY ([OrganizationID]) REFERENCES [dbo].[Organizations] ([OrganizationID])
)
GO

CREATE TABLE [dbo].[Alerts] (
    [AlertID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [CreatorID] INT NOT NULL,
    [OnBehalfOfID] INT NULL,
    [CreationDate] DATETIME NOT NULL,
    [StartDate] DATETIME NULL,
    [ExpirationDate] DATETIME NULL,
    [Priority] BIT NOT NULL,
    [AlertStyle] INT NULL,
    [BackgroundColor] NVARCHAR(50) NULL,
    [BodyColor] NVARCHAR(50) NULL,
    [TitleColor] NVARCHAR(50) NULL,
    [WindowPosition] INT NULL,
    [WindowSize] INT NULL,
    [SendEmailOnExpiration] BIT NOT NULL,
    CONSTRAINT [PK_Alerts] PRIMARY KEY ([AlertID]),
    CONSTRAINT [FK_Alerts_CreatorID] FOREIGN KEY ([CreatorID]) REFERENCES [dbo].[Experts] ([ExpertID]),
    CONSTRAINT [FK_Alerts_OnBehalfOfID] FOREIGN KEY ([OnBehalfOfID]) REFERENCES [dbo].[Experts] ([ExpertID])
)
GO

CREATE TABLE [dbo].[ChannelTypes] (
    [ChannelTypesID] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(50) NOT NULL,
    CONSTRAINT [PK_ChannelTypes] PRIMARY KEY ([ChannelTypesID])
)
GO

CREATE TABLE [dbo].[DispatcherTypes] (
    [DispatcherTypeID] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(50) NOT NULL,
    CONSTRAINT [PK_DispatcherTypes] PRIMARY KEY ([DispatcherTypeID])
)
GO

CREATE TABLE [dbo].[Channels] (
    [ChannelID] INT IDENTITY(1,1) NOT NULL,
    [URI] NVARCHAR(250) NOT NULL,
    [ChannelTypesID] INT NOT NULL,
    [DispatcherTypeID] INT NOT NULL,
    [ConnectionInfo] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(500) NULL,
    [Domain] NVARCHAR(500) NULL,
    [ServerFQDN] NVARCHAR(250) NULL,
    [Username] NVARCHAR(250) NULL,
    [Password] NVARCHAR(MAX) NULL,
    [IsVerified] BIT NULL,
    [IsArchived] BIT NOT NULL,
    CONSTRAINT [PK_Channels] PRIMARY KEY ([ChannelID]),
    CONSTRAINT [FK_Channels_ChannelTypesID] FOREIGN KEY ([ChannelTypesID]) REFERENCES [dbo].[ChannelTypes] ([ChannelTypesID]),
    CONSTRAINT [FK_Channels_DispatcherTypeID] FOREIGN KEY ([DispatcherTypeID]) REFERENCES [dbo].[DispatcherTypes] ([DispatcherTypeID])
)
GO

CREATE TABLE [dbo].[Licenses] (
    [LicenseID] INT IDENTITY(1,1) NOT NULL,
    [Key] NVARCHAR(MAX) NOT NULL,
    CONSTRAINT [PK_Licenses] PRIMARY KEY ([LicenseID])
)
GO

CREATE TABLE [dbo].[QueueModes] (
    [QueueModesID] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(50) NOT NULL,
    CONSTRAINT [PK_QueueModes] PRIMARY KEY ([QueueModesID])
)
GO

CREATE TABLE [dbo].[QueueSchedules] (
    [QueueScheduleID] INT IDENTITY(1,1) NOT NULL,
    [ScheduleMode] INT NOT NULL,
    [MondayOn] DATETIME NULL,
    [MondayOff] DATETIME NULL,
    [TuedayOn] DATETIME NULL,
    [TuesdayOff] DATETIME NULL,
    [WednesdayOn] DATETIME NULL,
    [WednesdayOff] DATETIME NULL,
    [ThursdayOn] DATETIME NULL,
    [ThursdayOff] DATETIME NULL,
    [FridayOn] DATETIME NULL,
    [FridayOff] DATETIME NULL,
    [SaturdayOn] DATETIME NULL,
    [SaturdayOff] DATETIME NULL,
    [SundayOn] DATETIME NULL,
    [SundayOff] DATETIME NULL,
    CONSTRAINT [PK_QueueSchedules] PRIMARY KEY ([QueueScheduleID])
)
GO

CREATE TABLE [dbo].[VirtualAgents] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(250) NOT NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Author] NVARCHAR(250) NULL,
    [FileName] NVARCHAR(500) NULL,
    [Type] INT NOT NULL,
    [Version] NVARCHAR(50) NULL,
    [Enable] BIT NOT NULL,
    [Timeout] INT NOT NULL,
    CONSTRAINT [PK_VirtualAgents] PRIMARY KEY ([ID])
)
GO

CREATE TABLE [dbo].[Queues] (
    [QueueID] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(250) NOT NULL,
    [Description] NVARCHAR(MAX) NULL,
    [ChannelsID] INT NOT NULL,
    [CreatorID] INT NOT NULL,
    [OrganizationID] INT NULL,
    [LicenseID] INT NULL,
    [LanguageID] INT NOT NULL,
    [NotificationID] INT NOT NULL,
    [QueueModesID] INT NOT NULL,
    [ScheduleID] INT NULL,
    [RolloverQueueID] INT NULL,
    [PreVAID] INT NULL,
    [PostVAID] INT NULL,
    [ConvVAID] INT NULL,
    [AgentConnectedVAID] INT NULL,
    [AcceptTimeout] INT NULL,
    [AlwaysOn] BIT NOT NULL,
    [AllowAgentDisable] BIT NOT NULL,
    [AllowAgentsToDisable] BIT NOT NULL,
    [AutoDeflectionMode] INT NOT NULL,
    [BestMatchMenuTimeout] INT NOT NULL,
    [BotInactivityAction] NVARCHAR(250) NULL,
    [BotInactivityTimeoutSeconds] INT NOT NULL,
    [DefaultServiceUrl] NVARCHAR(500) NULL,
    [EnableCWE] BIT NOT NULL,
    [EnableChatTranscripts] BIT NOT NULL,
    [ExpertUrl] NVARCHAR(500) NULL,
    [FailedAlertRetrySeconds] INT NOT NULL,
    [FifoRouting] BIT NOT NULL,
    [IsArchived] BIT NOT NULL,
    [IsEnabled] BIT NOT NULL,
    [LandingPageClients] INT NOT NULL,
    [LandingPageRoutingTagDisplay] INT NOT NULL,
    [MaxExpiredAlertMinutes] INT NOT NULL,
    [PublishedPublicly] BIT NOT NULL,
    [QueueEmail] NVARCHAR(250) NULL,
    [RoutingOptions] INT NOT NULL,
    [RoutingStrategy] INT NOT NULL,
    [SeekerNotificationInterval] INT NULL,
    [SeekerTimeOut] INT NULL,
    [SendChatTranscriptsByDefault] BIT NOT NULL,
    [SendEmailOnExpiration] BIT NOT NULL,
    [SendEmailOnTimeout] BIT NOT NULL,
    [SendEmailOnTimeoutBody] NVARCHAR(MAX) NULL,
    [SendEmailOnTimeoutRecipients] NVARCHAR(MAX) NULL,
    [SendEmailOnTimeoutSubject] NVARCHAR(500) NULL,
    [ShowBestMatchMenu_LyncClient] BIT NOT NULL,
    [ShowBestMatchMenu_WebClient] BIT NOT NULL,
    [ShowUnTaggedSuggestionsPublicly] BIT NOT NULL,
    [SortSuggestionsByUpVotes] BIT NOT NULL,
    [SuggestionsViewMode] INT NOT NULL,
    [TargetASA] INT NULL,
    [TargetChatDuration] INT NULL,
    [TargetConcurrent] INT NULL,
    [TeamsAppTabs] INT NOT NULL,
    [TextAnalyticsFlags] INT NOT NULL,
    [UseQueueEmailAddress] BIT NOT NULL,
    [WhiteListEnabled] BIT NOT NULL,
    CONSTRAINT [PK_Queues] PRIMARY KEY ([QueueID]),
    CONSTRAINT [FK_Queues_ChannelsID] FOREIGN KEY ([ChannelsID]) REFERENCES [dbo].[Channels] ([ChannelID]),
    CONSTRAINT [FK_Queues_CreatorID] FOREIGN KEY ([CreatorID]) REFERENCES [dbo].[Experts] ([ExpertID]),
    CONSTRAINT [FK_Queues_LicenseID] FOREIGN KEY ([LicenseID]) REFERENCES [dbo].[Licenses] ([LicenseID]),
    CONSTRAINT [FK_Queues_OrganizationID] FOREIGN KEY ([OrganizationID]) REFERENCES [dbo].[Organizations] ([OrganizationID]),
    CONSTRAINT [FK_Queues_QueueModesID] FOREIGN KEY ([QueueModesID]) REFERENCES [dbo].[QueueModes] ([QueueModesID]),
    CONSTRAINT [FK_Queues_ScheduleID] FOREIGN KEY ([ScheduleID]) REFERENCES [dbo].[QueueSchedules] ([QueueScheduleID]),
    CONSTRAINT [FK_Queues_RolloverQueueID] FOREIGN KEY ([RolloverQueueID]) REFERENCES [dbo].[Queues] ([QueueID]),
    CONSTRAINT [FK_Queues_PreVAID] FOREIGN KEY ([PreVAID]) REFERENCES [dbo].[VirtualAgents] ([ID]),
    CONSTRAINT [FK_Queues_PostVAID] FOREIGN KEY ([PostVAID]) REFERENCES [dbo].[VirtualAgents] ([ID]),
    CONSTRAINT [FK_Queues_ConvVAID] FOREIGN KEY ([ConvVAID]) REFERENCES [dbo].[VirtualAgents] ([ID]),
    CONSTRAINT [FK_Queues_AgentConnectedVAID] FOREIGN KEY ([AgentConnectedVAID]) REFERENCES [dbo].[VirtualAgents] ([ID])
)
GO

CREATE TABLE [dbo].[AlertTemplates] (
    [AlertTemplateID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [OnBehalfOfID] INT NULL,
    [Priority] BIT NOT NULL,
    [AlertStyle] INT NULL,
    [BackgroundColor] NVARCHAR(50) NULL,
    [BodyColor] NVARCHAR(50) NULL,
    [TitleColor] NVARCHAR(50) NULL,
    [WindowPosition] INT NULL,
    [WindowSize] INT NULL,
    [Recipients] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_AlertTemplates] PRIMARY KEY ([AlertTemplateID]),
    CONSTRAINT [FK_AlertTemplates_QueueID] FOREIGN KEY ([QueueID]) REFERENCES [dbo].[Queues] ([QueueID]),
    CONSTRAINT [FK_AlertTemplates_OnBehalfOfID] FOREIGN KEY ([OnBehalfOfID]) REFERENCES [dbo].[Experts] ([ExpertID])
)
GO

CREATE TABLE [dbo].[AlertContents] (
    [AlertContentID] INT IDENTITY(1,1) NOT NULL,
    [AlertID] INT NULL,
    [AlertTemplateID] INT NULL,
    [LanguagesID] INT NOT NULL,
    [Title] NVARCHAR(500) NULL,
    [Body] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_AlertContents] PRIMARY KEY ([AlertContentID]),
    CONSTRAINT [FK_AlertContents_AlertID] FOREIGN KEY ([AlertID]) REFERENCES [dbo].[Alerts] ([AlertID]),
    CONSTRAINT [FK_AlertContents_AlertTemplateID] FOREIGN KEY ([AlertTemplateID]) REFERENCES [dbo].[AlertTemplates] ([AlertTemplateID])
)
GO

CREATE TABLE [dbo].[AlertRecipients] (
    [AlertRecipientID] INT IDENTITY(1,1) NOT NULL,
    [URI] NVARCHAR(250) NOT NULL,
    [DisplayName] NVARCHAR(250) NULL,
    CONSTRAINT [PK_AlertRecipients] PRIMARY KEY ([AlertRecipientID])
)
GO

CREATE TABLE [dbo].[AlertDeliveries] (
    [AlertDeliveryID] INT IDENTITY(1,1) NOT NULL,
    [AlertID] INT NOT NULL,
    [RecipientID] INT NOT NULL,
    [DeliverAfter] DATETIME NOT NULL,
    [DeliveryTime] DATETIME NULL,
    [LastIMPresence] INT NULL,
    [PresenceTimestamp] DATETIME NULL,
    [Locked] BIT NOT NULL,
    [OptionSelected] INT NULL,
    [SentByEmail] BIT NOT NULL,
    [ViewedAt] DATETIME NULL,
    CONSTRAINT [PK_AlertDeliveries] PRIMARY KEY ([AlertDeliveryID]),
    CONSTRAINT [FK_AlertDeliveries_AlertID] FOREIGN KEY ([AlertID]) REFERENCES [dbo].[Alerts] ([AlertID]),
    CONSTRAINT [FK_AlertDeliveries_RecipientID] FOREIGN KEY ([RecipientID]) REFERENCES [dbo].[AlertRecipients] ([AlertRecipientID])
)
GO

CREATE TABLE [dbo].[AliasDispatchers] (
    [QueueID] INT NOT NULL,
    [DispatcherID] INT NOT NULL,
    CONSTRAINT [PK_AliasDispatchers] PRIMARY KEY ([QueueID], [DispatcherID]),
    CONSTRAINT [FK_AliasDispatchers_DispatcherID] FOREIGN KEY ([DispatcherID]) REFERENCES [dbo].[Channels] ([ChannelID]) ON DELETE CASCADE,
    CONSTRAINT [FK_AliasDispatchers_QueueID] FOREIGN KEY ([QueueID]) REFERENCES [dbo].[Queues] ([QueueID])
)
GO

CREATE TABLE [dbo].[BestMatches] (
    [BestMatchID] INT IDENTITY(1,1) NOT NULL,
    [Text] NVARCHAR(250) NOT NULL,
    [Icon] NVARCHAR(250) NULL,
    CONSTRAINT [PK_BestMatches] PRIMARY KEY ([BestMatchID])
)
GO

CREATE TABLE [dbo].[BestMatchJoins] (
    [BestMatchID] INT NOT NULL,
    [ExpertID] INT NOT NULL,
    CONSTRAINT [PK_BestMatchJoins] PRIMARY KEY ([BestMatchID], [ExpertID]),
    CONSTRAINT [FK_BestMatchJoins_BestMatchID] FOREIGN KEY ([BestMatchID]) REFERENCES [dbo].[BestMatches] ([BestMatchID]),
    CONSTRAINT [FK_BestMatchJoins_ExpertID] FOREIGN KEY ([ExpertID]) REFERENCES [dbo].[Experts] ([ExpertID])
)
GO

CREATE TABLE [dbo].[BotRegistry] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [BotName] NVARCHAR(250) NOT NULL,
    [BotId] NVARCHAR(250) NOT NULL,
    [BotSecret] NVARCHAR(250) NOT NULL,
    [Description] NVARCHAR(250) NOT NULL,
    [CreatedUtc] DATETIME NOT NULL,
    [Archived] BIT NOT NULL,
    CONSTRAINT [PK_BotRegistry] PRIMARY KEY ([ID])
)
GO

CREATE TABLE [dbo].[Questions] (
    [QuestionID] INT IDENTITY(1,1) NOT NULL,
    [Questions] NVARCHAR(MAX) NULL,
    [SessionID] INT NULL,
    CONSTRAINT [PK_Questions] PRIMARY KEY ([QuestionID])
)
GO

CREATE TABLE [dbo].[Seekers] (
    [SeekerID] INT IDENTITY(1,1) NOT NULL,
    [SeekerGUID] UNIQUEIDENTIFIER NOT NULL,
    [FirstName] NVARCHAR(250) NULL,
    [LastName] NVARCHAR(250) NULL,
    [Email] NVARCHAR(250) NULL,
    [SIP] NVARCHAR(250) NULL,
    [ADName] NVARCHAR(250) NULL,
    CONSTRAINT [PK_Seekers] PRIMARY KEY ([SeekerID])
)
GO

CREATE TABLE [dbo].[Sessions] (
    [SessionID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [SeekerID] INT NOT NULL,
    [QuestionID] INT NOT NULL,
    [SessionStartTime] DATETIME NOT NULL,
    [StartedRoutingUTC] DATETIME NULL,
    [SessionEndTime] DATETIME NULL,
    [WaitTime] TIME NULL,
    [ConnectedTime] TIME NULL,
    [Resolved] BIT NOT NULL,
    [TransferedFromQueueID] INT NULL,
    [TransferedToQueueID] INT NULL,
    [TransferredFromSessionID] INT NULL,
    [TransferredToSessionID] INT NULL,
    [IsSample] BIT NULL,
    [SessionsGUID] NVARCHAR(200) NOT NULL,
    [IPAddress] NVARCHAR(40) NULL,
    [IsWebSeeker] BIT NULL,
    [MetaData] NVARCHAR(MAX) NULL,
    [SeekerStatus] INT NOT NULL,
    [Rating] INT NULL,
    [Comment] NVARCHAR(2000) NULL,
    [GuestCommentSentimentScore] FLOAT NULL,
    [GuestAggregateSentimentScore] FLOAT NULL,
    [AgentAggregateSentimentScore] FLOAT NULL,
    CONSTRAINT [PK_Sessions] PRIMARY KEY ([SessionID]),
    CONSTRAINT [FK_Sessions_QuestionID] FOREIGN KEY ([QuestionID]) REFERENCES [dbo].[Questions] ([QuestionID]),
    CONSTRAINT [FK_Sessions_SeekerID] FOREIGN KEY ([SeekerID]) REFERENCES [dbo].[Seekers] ([SeekerID]),
    CONSTRAINT [FK_Sessions_TransferredFromSessionID] FOREIGN KEY ([TransferredFromSessionID]) REFERENCES [dbo].[Sessions] ([SessionID]),
    CONSTRAINT [FK_Sessions_TransferredToSessionID] FOREIGN KEY ([TransferredToSessionID]) REFERENCES [dbo].[Sessions] ([SessionID]),
    CONSTRAINT [FK_Sessions_QueueID] FOREIGN KEY ([QueueID]) REFERENCES [dbo].[Queues] ([QueueID]),
    CONSTRAINT [FK_Sessions_TransferedFromQueueID] FOREIGN KEY ([TransferedFromQueueID]) REFERENCES [dbo].[Queues] ([QueueID]),
    CONSTRAINT [FK_Sessions_TransferedToQueueID] FOREIGN KEY ([TransferedToQueueID]) REFERENCES [dbo].[Queues] ([QueueID])
)
GO

CREATE TABLE [dbo].[BotSessionDeflections] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [SessionId] INT NOT NULL,
    [QueueId] INT NOT NULL,
    [DeflectedByBotId] INT NOT NULL,
    [WasDeflected] BIT NOT NULL,
    [StartedTimestampUtc] DATETIME NULL,
    [TimestampUtc] DATETIME NOT NULL,
    CONSTRAINT [PK_BotSessionDeflections] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_BotSessionDeflections_SessionId] FOREIGN KEY ([SessionId]) REFERENCES [dbo].[Sessions] ([SessionID]),
    CONSTRAINT [FK_BotSessionDeflections_DeflectedByBotId] FOREIGN KEY ([DeflectedByBotId]) REFERENCES [dbo].[BotRegistry] ([ID])
)
GO

CREATE TABLE [dbo].[ChatRoomMessages] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [SenderExpertID] INT NOT NULL,
    [MessageText] NVARCHAR(MAX) NULL,
    [IsManagerRoom] BIT NOT NULL,
    [TimeStampUTC] DATETIME NOT NULL,
    CONSTRAINT [PK_ChatRoomMessages] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_ChatRoomMessages_SenderExpertID] FOREIGN KEY ([SenderExpertID]) REFERENCES [dbo].[Experts] ([ExpertID])
)
GO

CREATE TABLE [dbo].[FenmeVan] (
    [UpdateVersion] NVARCHAR(50) NOT NULL,
    [Timestamp] DATETIME NULL,
    CONSTRAINT [PK_FenmeVan] PRIMARY KEY ([UpdateVersion])
)
GO

CREATE TABLE [dbo].[Interviews] (
    [InterviewID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [RootNode] NVARCHAR(250) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [TimeoutAction] INT NOT NULL,
    [TimeoutSeconds] INT NOT NULL,
    CONSTRAINT [PK_Interviews] PRIMARY KEY ([InterviewID])
)
GO

CREATE TABLE [dbo].[InterviewNodes] (
    [InterviewNodeID] INT IDENTITY(1,1) NOT NULL,
    [InterviewID] INT NOT NULL,
    [Name] NVARCHAR(250) NULL,
    [CardBody] NVARCHAR(MAX) NULL,
    [Choices] NVARCHAR(MAX) NULL,
    [ChoiceStyle] INT NOT NULL,
    [SubmitLabel] NVARCHAR(250) NULL,
    CONSTRAINT [PK_InterviewNodes] PRIMARY KEY ([InterviewNodeID]),
    CONSTRAINT [FK_InterviewNodes_InterviewID] FOREIGN KEY ([InterviewID]) REFERENCES [dbo].[Interviews] ([InterviewID])
)
GO

CREATE TABLE [dbo].[Languages] (
    [LanguagesID] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(100) NOT NULL,
    [RTL] BIT NOT NULL,
    CONSTRAINT [PK_Languages] PRIMARY KEY ([LanguagesID])
)
GO

CREATE TABLE [dbo].[SessionExperts] (
    [SessionExpertID] INT IDENTITY(1,1) NOT NULL,
    [SessionID] INT NOT NULL,
    [ExpertID] INT NOT NULL,
    [Participated] BIT NOT NULL,
    [DeclineReason] INT NULL,
    [Timestamp] DATETIME NULL,
    CONSTRAINT [PK_SessionExperts] PRIMARY KEY ([SessionExpertID]),
    CONSTRAINT [FK_SessionExperts_SessionID] FOREIGN KEY ([SessionID]) REFERENCES [dbo].[Sessions] ([SessionID]),
    CONSTRAINT [FK_SessionExperts_ExpertID] FOREIGN KEY ([ExpertID]) REFERENCES [dbo].[Experts] ([ExpertID])
)
GO

CREATE TABLE [dbo].[Messages] (
    [MessageID] INT IDENTITY(1,1) NOT NULL,
    [SessionID] INT NOT NULL,
    [SessionExpertID] INT NULL,
    [SeekerID] INT NOT NULL,
    [Message] NVARCHAR(MAX) NULL,
    [SenderURI] NVARCHAR(250) NULL,
    [SentBySeeker] BIT NOT NULL,
    [SentTime] DATETIME NOT NULL,
    [SentimentScore] FLOAT NULL,
    CONSTRAINT [PK_Messages] PRIMARY KEY ([MessageID]),
    CONSTRAINT [FK_Messages_SessionID] FOREIGN KEY ([SessionID]) REFERENCES [dbo].[Sessions] ([SessionID]),
    CONSTRAINT [FK_Messages_SessionExpertID] FOREIGN KEY ([SessionExpertID]) REFERENCES [dbo].[SessionExperts] ([SessionExpertID])
)
GO

CREATE TABLE [dbo].[Notifications] (
    [NotificationID] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(50) NOT NULL,
    CONSTRAINT [PK_Notifications] PRIMARY KEY ([NotificationID])
)
GO

CREATE TABLE [dbo].[Outages] (
    [OutageID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [CreatorID] INT NOT NULL,
    [Title] NVARCHAR(250) NULL,
    [Body] NVARCHAR(MAX) NULL,
    [CreatedTime] DATETIME NOT NULL,
    [isActive] BIT NOT NULL,
    [isPlanned] BIT NOT NULL,
    [isScheduled] BIT NOT NULL,
    [outageStart] DATETIME NULL,
    [outageStop] DATETIME NULL,
    CONSTRAINT [PK_Outages] PRIMARY KEY ([OutageID])
)
GO

CREATE TABLE [dbo].[QnAKnowledgeBases] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [KnowledgeBaseId] NVARCHAR(250) NOT NULL,
    [KnowledgeBaseName] NVARCHAR(250) NULL,
    [DisplayName] NVARCHAR(250) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [EndpointKey] NVARCHAR(250) NULL,
    [HostUrl] NVARCHAR(500) NULL,
    [CreatedUTC] DATETIME NOT NULL,
    [IsArchived] BIT NOT NULL,
    CONSTRAINT [PK_QnAKnowledgeBases] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[QueueAgentAvailabilities] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [ExpertID] INT NOT NULL,
    [BecameAvailable] BIT NOT NULL,
    [IMPresence] INT NULL,
    [Timestamp] DATETIME NOT NULL,
    CONSTRAINT [PK_QueueAgentAvailabilities] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_QueueAgentAvailabilities_QueueID] FOREIGN KEY ([QueueID]) REFERENCES [dbo].[Queues] ([QueueID])
)
GO

CREATE TABLE [dbo].[QueueAgentAvailabilityArchives] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [ExpertID] INT NOT NULL,
    [BecameAvailable] BIT NOT NULL,
    [Timestamp] DATETIME NOT NULL,
    CONSTRAINT [PK_QueueAgentAvailabilityArchives] PRIMARY KEY ([ID])
)
GO

CREATE TABLE [dbo].[QueueAgentDisabilities] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [ExpertID] INT NOT NULL,
    [BecameAvailable] BIT NOT NULL,
    [ChangedByID] INT NULL,
    [Timestamp] DATETIME NOT NULL,
    CONSTRAINT [PK_QueueAgentDisabilities] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_QueueAgentDisabilities_QueueID] FOREIGN KEY ([QueueID]) REFERENCES [dbo].[Queues] ([QueueID]),
    CONSTRAINT [FK_QueueAgentDisabilities_ExpertID] FOREIGN KEY ([ExpertID]) REFERENCES [dbo].[Experts] ([ExpertID]),
    CONSTRAINT [FK_QueueAgentDisabilities_ChangedByID] FOREIGN KEY ([ChangedByID]) REFERENCES [dbo].[Experts] ([ExpertID])
)
GO

CREATE TABLE [dbo].[QueueAvailabilities] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [Available] BIT NOT NULL,
    [Reason] INT NULL,
    [Timestamp] DATETIME NOT NULL,
    CONSTRAINT [PK_QueueAvailabilities] PRIMARY KEY ([ID])
)
GO

CREATE TABLE [dbo].[QueueBestMatchJoins] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [BestMatchID] INT NOT NULL,
    [SortOrder] INT NOT NULL,
    CONSTRAINT [PK_QueueBestMatchJoins] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_QueueBestMatchJoins_QueueID] FOREIGN KEY ([QueueID]) REFERENCES [dbo].[Queues] ([QueueID]),
    CONSTRAINT [FK_QueueBestMatchJoins_BestMatchID] FOREIGN KEY ([BestMatchID]) REFERENCES [dbo].[BestMatches] ([BestMatchID])
)
GO

CREATE TABLE [dbo].[QueueBots] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [QueueId] INT NOT NULL,
    [BotRegistryId] INT NOT NULL,
    [ConversationStage] INT NOT NULL,
    [AddedUtc] DATETIME NOT NULL,
    [AddedBy] INT NOT NULL,
    CONSTRAINT [PK_QueueBots] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_QueueBots_QueueId] FOREIGN KEY ([QueueId]) REFERENCES [dbo].[Queues] ([QueueID]),
    CONSTRAINT [FK_QueueBots_BotRegistryId] FOREIGN KEY ([BotRegistryId]) REFERENCES [dbo].[BotRegistry] ([ID]),
    CONSTRAINT [FK_QueueBots_AddedBy] FOREIGN KEY ([AddedBy]) REFERENCES [dbo].[Experts] ([ExpertID])
)
GO

CREATE TABLE [dbo].[QueueExperts] (
    [QueueExpertID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [ExpertID] INT NOT NULL,
    [GroupID] INT NULL,
    [Priority] INT NOT NULL,
    [IsManager] BIT NOT NULL,
    [ReadOnly] BIT NULL,
    [IsArchived] BIT NOT NULL,
    [DisabledAtStart] BIT NOT NULL,
    [AddedById] INT NULL,
    [AddedTimestamp] DATETIME NOT NULL,
    [RemovedById] INT NULL,
    [RemovedTimestamp] DATETIME NULL,
    CONSTRAINT [PK_QueueExperts] PRIMARY KEY ([QueueExpertID]),
    CONSTRAINT [FK_QueueExperts_QueueID] FOREIGN KEY ([QueueID]) REFERENCES [dbo].[Queues] ([QueueID]),
    CONSTRAINT [FK_QueueExperts_ExpertID] FOREIGN KEY ([ExpertID]) REFERENCES [dbo].[Experts] ([ExpertID])
)
GO

CREATE TABLE [dbo].[QueueGroups] (
    [GroupID] INT IDENTITY(1,1) NOT NULL,
    [GroupName] NVARCHAR(250) NULL,
    [Priority] INT NOT NULL,
    CONSTRAINT [PK_QueueGroups] PRIMARY KEY ([GroupID])
)
GO

CREATE TABLE [dbo].[QueueKnowledgeBaseJoins] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [QueueId] INT NOT NULL,
    [KnowledgeBaseId] INT NOT NULL,
    CONSTRAINT [PK_QueueKnowledgeBaseJoins] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_QueueKnowledgeBaseJoins_QueueId] FOREIGN KEY ([QueueId]) REFERENCES [dbo].[Queues] ([QueueID]),
    CONSTRAINT [FK_QueueKnowledgeBaseJoins_KnowledgeBaseId] FOREIGN KEY ([KnowledgeBaseId]) REFERENCES [dbo].[QnAKnowledgeBases] ([Id])
)
GO

CREATE TABLE [dbo].[QueueTeamChannels] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [QueueId] INT NOT NULL,
    [TeamsChannelId] NVARCHAR(250) NOT NULL,
    [ChannelName] NVARCHAR(250) NOT NULL,
    [TeamId] NVARCHAR(250) NULL,
    CONSTRAINT [PK_QueueTeamChannels] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_QueueTeamChannels_QueueId] FOREIGN KEY ([QueueId]) REFERENCES [dbo].[Queues] ([QueueID])
)
GO

CREATE TABLE [dbo].[QueueTextResourceValues] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [QueueId] INT NOT NULL,
    [ResourceType] INT NOT NULL,
    [ContentType] NVARCHAR(100) NULL,
    [Text] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_QueueTextResourceValues] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_QueueTextResourceValues_QueueId] FOREIGN KEY ([QueueId]) REFERENCES [dbo].[Queues] ([QueueID])
)
GO

CREATE TABLE [dbo].[QueueWhitelistAlertGroups] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [CN] NVARCHAR(250) NULL,
    [SAMAccountName] NVARCHAR(250) NULL,
    [Description] NVARCHAR(500) NULL,
    CONSTRAINT [PK_QueueWhitelistAlertGroups] PRIMARY KEY ([ID])
)
GO

CREATE TABLE [dbo].[ReportMetrics] (
    [ReportName] NVARCHAR(250) NOT NULL,
    [RunCount] INT NOT NULL,
    CONSTRAINT [PK_ReportMetrics] PRIMARY KEY ([ReportName])
)
GO

CREATE TABLE [dbo].[SessionComments] (
    [SessionCommentID] INT IDENTITY(1,1) NOT NULL,
    [SessionID] INT NOT NULL,
    [ExpertID] INT NOT NULL,
    [Comment] NVARCHAR(MAX) NULL,
    [CreatedAt] DATETIME NOT NULL,
    [UpdatedAt] DATETIME NULL,
    CONSTRAINT [PK_SessionComments] PRIMARY KEY ([SessionCommentID]),
    CONSTRAINT [FK_SessionComments_SessionID] FOREIGN KEY ([SessionID]) REFERENCES [dbo].[Sessions] ([SessionID]),
    CONSTRAINT [FK_SessionComments_ExpertID] FOREIGN KEY ([ExpertID]) REFERENCES [dbo].[Experts] ([ExpertID])
)
GO

CREATE TABLE [dbo].[SessionTags] (
    [SessionTagID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [Tag] NVARCHAR(250) NOT NULL,
    CONSTRAINT [PK_SessionTags] PRIMARY KEY ([SessionTagID]),
    CONSTRAINT [FK_SessionTags_QueueID] FOREIGN KEY ([QueueID]) REFERENCES [dbo].[Queues] ([QueueID])
)
GO

CREATE TABLE [dbo].[SessionTagJoins] (
    [SessionID] INT NOT NULL,
    [SessionTagID] INT NOT NULL,
    CONSTRAINT [PK_SessionTagJoins] PRIMARY KEY ([SessionID], [SessionTagID]),
    CONSTRAINT [FK_SessionTagJoins_SessionID] FOREIGN KEY ([SessionID]) REFERENCES [dbo].[Sessions] ([SessionID]),
    CONSTRAINT [FK_SessionTagJoins_SessionTagID] FOREIGN KEY ([SessionTagID]) REFERENCES [dbo].[SessionTags] ([SessionTagID])
)
GO

CREATE TABLE [dbo].[StandardReplyTypes] (
    [TypeID] INT IDENTITY(1,1) NOT NULL,
    [Type] NVARCHAR(50) NOT NULL,
    CONSTRAINT [PK_StandardReplyTypes] PRIMARY KEY ([TypeID])
)
GO

CREATE TABLE [dbo].[StandardReplies] (
    [ReplyID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [Name] NVARCHAR(250) NULL,
    [Description] NVARCHAR(500) NULL,
    [Body] NVARCHAR(MAX) NULL,
    [Embed] NVARCHAR(MAX) NULL,
    [Source] NVARCHAR(500) NULL,
    [LanguageID] INT NOT NULL,
    [TypeID] INT NOT NULL,
    CONSTRAINT [PK_StandardReplies] PRIMARY KEY ([ReplyID]),
    CONSTRAINT [FK_StandardReplies_QueueID] FOREIGN KEY ([QueueID]) REFERENCES [dbo].[Queues] ([QueueID]),
    CONSTRAINT [FK_StandardReplies_LanguageID] FOREIGN KEY ([LanguageID]) REFERENCES [dbo].[Languages] ([LanguagesID]),
    CONSTRAINT [FK_StandardReplies_TypeID] FOREIGN KEY ([TypeID]) REFERENCES [dbo].[StandardReplyTypes] ([TypeID])
)
GO

CREATE TABLE [dbo].[Suggestions] (
    [SuggestionID] INT IDENTITY(1,1) NOT NULL,
    [QueueID] INT NOT NULL,
    [Name] NVARCHAR(50) NULL,
    [Description] NVARCHAR(250) NULL,
    [ExternalLink] NVARCHAR(500) NULL,
    [Priority] INT NOT NULL,
    [LanguageID] INT NOT NULL,
    [CreatedByUserID] INT NOT NULL,
    [CreatedDate] DATETIME NOT NULL,
    [IsArchived] BIT NOT NULL,
    [SuggestionType] INT NOT NULL,
    CONSTRAINT [PK_Suggestions] PRIMARY KEY ([SuggestionID]),
    CONSTRAINT [FK_Suggestions_CreatedByUserID] FOREIGN KEY ([CreatedByUserID]) REFERENCES [dbo].[Experts] ([ExpertID]),
    CONSTRAINT [FK_Suggestions_LanguageID] FOREIGN KEY ([LanguageID]) REFERENCES [dbo].[Languages] ([LanguagesID]),
    CONSTRAINT [FK_Suggestions_QueueID] FOREIGN KEY ([QueueID]) REFERENCES [dbo].[Queues] ([QueueID])
)
GO

CREATE TABLE [dbo].[SuggestionBestMatchJoins] (
    [SuggestionID] INT NOT NULL,
    [QueueBestMatchID] INT NOT NULL,
    CONSTRAINT [PK_SuggestionBestMatchJoins] PRIMARY KEY ([SuggestionID], [QueueBestMatchID]),
    CONSTRAINT [FK_SuggestionBestMatchJoins_SuggestionID] FOREIGN KEY ([SuggestionID]) REFERENCES [dbo].[Suggestions] ([SuggestionID]),
    CONSTRAINT [FK_SuggestionBestMatchJoins_QueueBestMatchID] FOREIGN KEY ([QueueBestMatchID]) REFERENCES [dbo].[QueueBestMatchJoins] ([ID])
)
GO

CREATE TABLE [dbo].[SuggestionVotes] (
    [ID] INT IDENTITY(1,1) NOT NULL,
    [SuggestionID] INT NOT NULL,
    [IsUpVote] BIT NOT NULL,
    [VoteDate] DATETIME NOT NULL,
    CONSTRAINT [PK_SuggestionVotes] PRIMARY KEY ([ID]),
    CONSTRAINT [FK_SuggestionVotes_SuggestionID] FOREIGN KEY ([SuggestionID]) REFERENCES [dbo].[Suggestions] ([SuggestionID])
)
GO

CREATE TABLE [dbo].[TextResourceSets] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(250) NOT NULL,
    [Description] NVARCHAR(500) NULL,
    [LanguageID] INT NOT NULL,
    CONSTRAINT [PK_TextResourceSets] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_TextResourceSets_LanguageID] FOREIGN KEY ([LanguageID]) REFERENCES [dbo].[Languages] ([LanguagesID])
)
GO

CREATE TABLE [dbo].[TextResourceValues] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [TextResourceSetId] INT NOT NULL,
    [ResourceType] INT NOT NULL,
    [ContentType] NVARCHAR(100) NULL,
    [Text] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_TextResourceValues] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_TextResourceValues_TextResourceSetId] FOREIGN KEY ([TextResourceSetId]) REFERENCES [dbo].[TextResourceSets] ([Id]) ON DELETE CASCADE
)
GO

CREATE TABLE [dbo].[UploadedFiles] (
    [FileId] INT IDENTITY(1,1) NOT NULL,
    [SessionId] INT NOT NULL,
    [FilePath] NVARCHAR(MAX) NULL,
    [Uploaded] DATETIME NOT NULL,
    CONSTRAINT [PK_UploadedFiles] PRIMARY KEY ([FileId]),
    CONSTRAINT [FK_UploadedFiles_SessionId] FOREIGN KEY ([SessionId]) REFERENCES [dbo].[Sessions] ([SessionID])
)
GO

CREATE TABLE [dbo].[WebClients] (
    [WebClientID] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(50) NULL,
    [Logo] IMAGE NULL,
    [CustomCSS] NVARCHAR(MAX) NULL,
    [UsePrechatForm] BIT NOT NULL,
    [CustomForm] NVARCHAR(MAX) NULL,
    [UseCustomForm] BIT NOT NULL,
    [ValidateForm] BIT NOT NULL,
    [EnableFileUpload] BIT NOT NULL,
    [EnableSeekerRating] BIT NOT NULL,
    [AuthenticateSeeker] BIT NOT NULL,
    [ShowOutages] BIT NOT NULL,
    [ShowQueueImage] BIT NOT NULL,
    [ShowAgentImage] BIT NOT NULL,
    [IsSample] BIT NULL,
    [PageTitle] NVARCHAR(200) NULL,
    [SoundEnabledByDefault] BIT NOT NULL,
    [StartChatAutomatically] BIT NOT NULL,
    [ShowQnA] BIT NOT NULL,
    CONSTRAINT [PK_WebClients] PRIMARY KEY ([WebClientID])
)
GO

CREATE TABLE [dbo].[WebClientJoins] (
    [QueueID] INT NOT NULL,
    [WebClientID] INT NOT NULL,
    CONSTRAINT [PK_WebClientJoins] PRIMARY KEY ([QueueID]),
    CONSTRAINT [FK_WebClientJoins_QueueID] FOREIGN KEY ([QueueID]) REFERENCES [dbo].[Queues] ([QueueID]),
    CONSTRAINT [FK_WebClientJoins_WebClientID] FOREIGN KEY ([WebClientID]) REFERENCES [dbo].[WebClients] ([WebClientID])
)
GO

-- Seed rows: the lookup values and the rows the code reads by a fixed id.

-- Dispatcher platforms; the ids are DataLayer.DTOs.ChannelTypes / PlatformTypes and DataLayer.Data.QueueType.
SET IDENTITY_INSERT [dbo].[ChannelTypes] ON
INSERT INTO [dbo].[ChannelTypes] ([ChannelTypesID], [Name]) VALUES (1, N'Lync')
INSERT INTO [dbo].[ChannelTypes] ([ChannelTypesID], [Name]) VALUES (2, N'Sametime')
INSERT INTO [dbo].[ChannelTypes] ([ChannelTypesID], [Name]) VALUES (3, N'SignalR')
INSERT INTO [dbo].[ChannelTypes] ([ChannelTypesID], [Name]) VALUES (4, N'XMPP')
INSERT INTO [dbo].[ChannelTypes] ([ChannelTypesID], [Name]) VALUES (5, N'Office365')
INSERT INTO [dbo].[ChannelTypes] ([ChannelTypesID], [Name]) VALUES (6, N'Teams')
SET IDENTITY_INSERT [dbo].[ChannelTypes] OFF
GO

SET IDENTITY_INSERT [dbo].[DispatcherTypes] ON
INSERT INTO [dbo].[DispatcherTypes] ([DispatcherTypeID], [Name]) VALUES (1, N'Bot')
SET IDENTITY_INSERT [dbo].[DispatcherTypes] OFF
GO

-- Language 1 (English) is used for new queues' standard replies (QueueData.CreateQueue).
SET IDENTITY_INSERT [dbo].[Languages] ON
INSERT INTO [dbo].[Languages] ([LanguagesID], [Name], [RTL]) VALUES (1, N'English', 0)
SET IDENTITY_INSERT [dbo].[Languages] OFF
GO

-- Queue mode and notification 1 are used for new queues (QueueBasicSettings.CreateNew).
SET IDENTITY_INSERT [dbo].[QueueModes] ON
INSERT INTO [dbo].[QueueModes] ([QueueModesID], [Name]) VALUES (1, N'Standard')
SET IDENTITY_INSERT [dbo].[QueueModes] OFF
GO

SET IDENTITY_INSERT [dbo].[Notifications] ON
INSERT INTO [dbo].[Notifications] ([NotificationID], [Name]) VALUES (1, N'Default')
SET IDENTITY_INSERT [dbo].[Notifications] OFF
GO

-- Standard reply types: 1 adaptive card, 2 text (the Teams conference link of a new queue), 3 video, 6 web link
-- (QueueStandardReply.ReplyType, StandardRepliesModule.GetStandardReplyTypes).
SET IDENTITY_INSERT [dbo].[StandardReplyTypes] ON
INSERT INTO [dbo].[StandardReplyTypes] ([TypeID], [Type]) VALUES (1, N'Card')
INSERT INTO [dbo].[StandardReplyTypes] ([TypeID], [Type]) VALUES (2, N'TXT')
INSERT INTO [dbo].[StandardReplyTypes] ([TypeID], [Type]) VALUES (3, N'Video')
INSERT INTO [dbo].[StandardReplyTypes] ([TypeID], [Type]) VALUES (6, N'WebLink')
SET IDENTITY_INSERT [dbo].[StandardReplyTypes] OFF
GO

-- New queues take the first organization (QueueData.CreateQueue).
SET IDENTITY_INSERT [dbo].[Organizations] ON
INSERT INTO [dbo].[Organizations] ([OrganizationID], [Name]) VALUES (1, N'Default')
SET IDENTITY_INSERT [dbo].[Organizations] OFF
GO

-- Web client 1 is the default web client (QueueData.AssignInitialQueueWebClient, AdminData.GetWebClientForQueue).
SET IDENTITY_INSERT [dbo].[WebClients] ON
INSERT INTO [dbo].[WebClients] ([WebClientID], [Name], [Logo], [CustomCSS], [UsePrechatForm], [CustomForm], [UseCustomForm], [ValidateForm], [EnableFileUpload], [EnableSeekerRating], [AuthenticateSeeker], [ShowOutages], [ShowQueueImage], [ShowAgentImage], [IsSample], [PageTitle], [SoundEnabledByDefault], [StartChatAutomatically], [ShowQnA])
VALUES (1, N'Default', NULL, NULL, 0, NULL, 0, 0, 0, 1, 0, 1, 1, 1, 0, N'Chime', 1, 0, 0)
SET IDENTITY_INSERT [dbo].[WebClients] OFF
GO

-- The placeholder dispatcher of queues without one (QueueData.GetDummyDispatcherID looks it up by this URI).
SET IDENTITY_INSERT [dbo].[Channels] ON
INSERT INTO [dbo].[Channels] ([ChannelID], [URI], [ChannelTypesID], [DispatcherTypeID], [ConnectionInfo], [Description], [Domain], [ServerFQDN], [Username], [Password], [IsVerified], [IsArchived])
VALUES (1, N'No Dispatcher Assigned', 6, 1, NULL, N'No Dispatcher Assigned', NULL, NULL, NULL, NULL, 0, 0)
SET IDENTITY_INSERT [dbo].[Channels] OFF
GO
