/*
 * Bridges one seeker session to an external bot over Direct Line. Start opens a conversation,
 * listens on its WebSocket stream, keeps the conversation alive in the background and announces
 * the seeker to the bot. Bot activities from the socket are filtered, de-duplicated by id and
 * forwarded to the seeker, except that text starting with "/" is raised as SlashCommandReceived
 * instead. Seeker text goes the other way through SendMessage, and an inactivity timer, reset by
 * traffic in either direction, fires the queue's configured slash command when the conversation
 * goes quiet. Dispose cancels the shared token source, which stops the background loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Chime.Enums;
using log4net;
using Microsoft.Bot.Connector.DirectLine;
using Microsoft.Bot.Schema;
using Newtonsoft.Json;
using QueueBot.Base;
using QueueBot.Interfaces;
using Activity = Microsoft.Bot.Connector.DirectLine.Activity;
using ActivitySet = Microsoft.Bot.Connector.DirectLine.ActivitySet;
using Attachment = Microsoft.Bot.Connector.DirectLine.Attachment;
using ChannelAccount = Microsoft.Bot.Connector.DirectLine.ChannelAccount;
using ResourceResponse = Microsoft.Bot.Connector.DirectLine.ResourceResponse;

namespace QueueBot.Teams
{
    public class DirectLineSession : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

        /// <summary>
        /// Used only when serializing activities for logging, so null properties are left out of
        /// the logged JSON.
        /// </summary>
        private static readonly JsonSerializerSettings SkipNullJsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Holds the client and conversation from StartConversationAsync. SendMessage,
        /// EndConversation and SendInitialConversationUpdate dereference it, so they need Start to
        /// have got past its first step.
        /// </summary>
        private DirectLineSession.AuthenticationResults _result;

        /// <summary>
        /// The seeker as the bot sees it: the id is the seeker GUID, the name is the seeker DN and
        /// the role is "user". The AAD object id is added when the seeker data has one.
        /// </summary>
        private readonly Microsoft.Bot.Schema.ChannelAccount _from;
        private readonly ISession _session;

        /// <summary>
        /// Carries the latest watermark from the receive loop, which writes it, to the token
        /// refresh loop, which reads it when reconnecting.
        /// </summary>
        private readonly Message _message = new Message();

        /// <summary>
        /// FIFO of the ids of the most recent bot activities already forwarded.
        /// SuppressRepeatedActivities caps it at MaxQueueSize entries.
        /// </summary>
        private readonly Queue<string> _processedActivities = new Queue<string>();

        private const int MaxQueueSize = 10;
        /// <summary>
        /// One token source serves the whole session. The receive loop, the refresh loop and the
        /// posts to Direct Line all observe it, and Dispose cancels it.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource { get; } = new CancellationTokenSource();

        /// <summary>
        /// When the Direct Line conversation with the bot is started
        /// </summary>
        public DateTime BotSessionStartedUtc { get; private set; }

        public DataLayer.DTOs.BotInfo Bot { get; }

        /// <summary>
        /// Throws if botInfo is null or if its BotSecret is null, because StartConversationAsync
        /// builds the DirectLineClient from that secret.
        /// </summary>
        public DirectLineSession(ISession session, DataLayer.DTOs.BotInfo botInfo)
        {
            Guard.Against.Null(botInfo, nameof(botInfo));

            _from = new Microsoft.Bot.Schema.ChannelAccount(session.Seeker.SeekerGUID.ToString(), session.Seeker.SeekerDN, "user", null);
            // The AAD object id is set only when the key exists and its value is non-empty.
            // Otherwise the account is sent without it.
            if (session.Seeker.GetSeekerData().TryGetValue("AadObjectId", out var aadObjectId) &&
                !string.IsNullOrEmpty(aadObjectId))
                _from.AadObjectId = aadObjectId;

            Bot = botInfo;
            if (Bot.BotSecret == null)
                throw new ArgumentException("Bot Secret is null", nameof(Bot.BotSecret));

            _session = session;
        }

        /// <summary>
        /// Created on the first Start and kept until Dispose. AutoReset is false, so each reset
        /// arms a single expiry.
        /// </summary>
        private System.Timers.Timer _inactivityTimer = null;

        /// <summary>
        /// The order matters. The conversation must exist before anything can use _result. The
        /// stream socket is connected before the conversationUpdate is posted, so the bot's replies
        /// to it arrive on a socket that is already listening. RetrieveMessagesAsync and
        /// RefreshTokensAsync return as soon as their background loops are launched.
        /// </summary>
        public async Task Start()
        {
            _result = await StartConversationAsync(CancellationTokenSource.Token);

            await RetrieveMessagesAsync(_result.Conversation, CancellationTokenSource);
            await RefreshTokensAsync(_result.Conversation, _result.Client, CancellationTokenSource.Token);

            await SendInitialConversationUpdate();

            // Keeps the Elapsed handler from being attached twice if Start is called more than
            // once.
            if (_inactivityTimer == null)
            {
                _inactivityTimer = new System.Timers.Timer{AutoReset= false};
                _inactivityTimer.Elapsed += InactivityTimerOnElapsed;
            }

            ResetInactivityTimer();
        }

        /// <summary>
        /// Called from Start, for each forwarded bot activity, and on each SendMessage. It does
        /// nothing once Dispose has cleared the timer.
        /// </summary>
        private void ResetInactivityTimer()
        {
            // We allow bot sessions to remain active for as long as there is any activity on the conversation
            // but kill the bot session after some time if nothing is happening
            if (_inactivityTimer != null)
            {
                Log.Debug(
                    $"Resetting bot inactivity timer for session {_session.SessionID} for {_session.IMQueue.BotInactivityTimeoutSeconds} seconds");
                // Stopping before setting the interval restarts the countdown, so each call pushes
                // the expiry out by the full timeout. For example, a timeout of 120 seconds
                // becomes an interval of 120000 ms.
                _inactivityTimer.Stop();
                _inactivityTimer.Interval = 1000 * _session.IMQueue.BotInactivityTimeoutSeconds;
                _inactivityTimer.Start();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread once the timeout passes with no reset, so
        /// SlashCommandReceived is raised here off the caller's thread.
        /// </summary>
        private void InactivityTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            var slashCommand = _session.IMQueue.BotInactivityAction;
            if (BotSlashCommands.IsNotSlashCommand(slashCommand))
            {
                // Sanity check - if the value is invalid we put the session into agent queue for safety
                slashCommand = "/agent";
            }
            Log.Warn(
                $"Timing out bot {Bot.BotName} for session {_session.SessionID} because of inactivity after {_session.IMQueue.BotInactivityTimeoutSeconds} seconds - executing slash command {slashCommand}");
            OnSlashCommandReceived(slashCommand);
        }

        /// <summary>
        /// A new DirectLineClient is built from the bot secret on each call. A null conversation
        /// becomes an InvalidOperationException, so Start fails instead of continuing without one.
        /// The start time is recorded only after the conversation exists.
        /// </summary>
        private async Task<AuthenticationResults> StartConversationAsync( CancellationToken cancelToken )
        {
            var client = new DirectLineClient(Bot.BotSecret);

            var conversation = await client.Conversations.StartConversationAsync(cancelToken).ConfigureAwait(false);
            if (conversation == null)
                throw new InvalidOperationException("Unable to create DirectLine conversation - conversation is null");

            BotSessionStartedUtc = DateTime.UtcNow;

            return new AuthenticationResults
            {
                Conversation = conversation,
                Client = client
            };
        }

        /// <summary>
        /// Connects a ClientWebSocket to the conversation's stream URL and then returns, leaving a
        /// background task to read from it. A failed connect is logged, reported through
        /// SocketError and not retried here. Once connected, the reader runs until the socket
        /// leaves the Open state, and its continuation reconnects by calling this method again
        /// unless cancellation was requested.
        /// </summary>
        private async Task RetrieveMessagesAsync(Conversation conversation, CancellationTokenSource cancelSource)
        {
            if (cancelSource.IsCancellationRequested) return;

            var websocket = new ClientWebSocket();

            try
            {
                await websocket.ConnectAsync( new Uri( conversation.StreamUrl ), cancelSource.Token );
                Log.Debug(
                    $"Session {_session.SessionID}: Connected socket to {conversation.StreamUrl} for bot {Bot.BotName}");
            }
            catch (Exception e)
            {
                Log.Error($"Session {_session.SessionID}: Exception connecting socket to {conversation.StreamUrl} " +
                          e.Message, e);
                OnSocketError(e);
                return;
            }

            // The task is not awaited, so Start moves on while messages are read in the
            // background.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (websocket.State == WebSocketState.Open)
                        try
                        {
                            // One Direct Line message can span several frames, so bytes are
                            // accumulated until EndOfMessage. The seed result has EndOfMessage
                            // false only so the inner loop runs at least once.
                            var allBytes = new List<byte>();
                            var result = new WebSocketReceiveResult(0, WebSocketMessageType.Text, false);

                            var buffer = new byte[1024];
                            while (!result.EndOfMessage)
                            {
                                if (cancelSource.IsCancellationRequested)
                                {
                                    return;
                                }

                                result = await websocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancelSource.Token);
                                // Only non-zero bytes are kept. Each buffer is freshly allocated
                                // and zero-filled, so this drops the unused tail of a partly
                                // filled 1024-byte frame: a 300-byte frame of JSON text adds 300
                                // bytes, not 1024.
                                allBytes.AddRange(buffer.Where( b => b != 0 ));
                                buffer = new byte[1024];
                            }

                            var messageContent = Encoding.UTF8.GetString(allBytes.ToArray()).Trim();
                            Log.Debug($"Session {_session.SessionID}: Received message {messageContent}");

                            // A frame that deserializes to null is passed on with no activities,
                            // so CanDisplayMessage returns false for it.
                            var activitySet = JsonConvert.DeserializeObject<ActivitySet>(messageContent);
                            if (activitySet != null)
                            {
                                // The watermark is updated for every parsed set, including sets
                                // whose activities are all filtered out later.
                                _message.Watermark = activitySet.Watermark;
                            }

                            List<Microsoft.Bot.Connector.DirectLine.Activity> activities;
                            if (CanDisplayMessage(messageContent, activitySet, out activities))
                            {
                                foreach (var activity in activities)
                                {
                                    await HandleMessage( activity );
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // ignore this - it is triggered by CancelToken being canceled by our Dispose method
                            // we just let the loop exit gracefully
                        }
                        catch( WebSocketException wsex )
                        {
                            // A WebSocketException is logged, and the outer while then re-checks
                            // the socket state, so reading continues only if the socket is still
                            // Open.
                            Log.Error( $"Session {_session.SessionID}: Exception in {wsex.TargetSite.Name}", wsex );
                            // some of these errors are recoverable (like no route to bot)
                            // so just continue the while loop to keep listening for responses
                        }
                        catch( Exception ex )
                        {
                            Log.Error( $"Session {_session.SessionID}: Exception in {ex.TargetSite.Name}", ex );
                            // some of these errors are recoverable (like no route to bot)
                            // so just continue the while loop to keep listening for responses
                        }

                    // Reached once the socket is no longer Open. Control then passes to the
                    // continuation below.
                    Log.Warn( $"Session {_session.SessionID}: WebSocket to {conversation.StreamUrl} for bot {Bot.BotName} closed - Cancelled? {cancelSource.IsCancellationRequested}" );
                }
                catch (Exception ex)
                {
                    Log.Error($"Session {_session.SessionID}: Exception in {ex.TargetSite.Name}", ex);
                }
            }).ContinueWith(async task =>  // this is a critical failure for the websocket, just reconnect
            {
                // Runs whenever the reader task ends, whatever the reason. Cancellation from
                // Dispose is the only thing that stops the reconnect, so otherwise each closed
                // socket leads to a fresh connect and a new reader.
                if (cancelSource.IsCancellationRequested)
                {
                    // we were aborted, don't retry
                    return;
                }

                Log.Warn( $"Session {_session.SessionID}: Restarting websocket connection to {Bot.BotName}" );
                await RetrieveMessagesAsync( conversation, cancelSource ); // re-establish connection
            });
        }

        /// <summary>
        /// Forwards one filtered bot activity to the seeker. CanDisplayMessage keeps only
        /// activities with text or attachments, so empty text here means there are attachments.
        /// There are four outcomes: attachments only; text starting with "/", which is raised as a
        /// slash command and not shown; text with suggested actions, sent as a hero card; otherwise
        /// plain or templated text through SendTextToSeeker. Exceptions are logged and swallowed,
        /// so one bad activity does not end the receive loop.
        /// </summary>
        private async Task HandleMessage( Microsoft.Bot.Connector.DirectLine.Activity activity )
        {
            try
            {
                ResetInactivityTimer();

                Log.Info( JsonConvert.SerializeObject( activity, Formatting.Indented, SkipNullJsonSettings ) );

                var attachments = new List<Microsoft.Bot.Schema.Attachment>();

                if( activity.Attachments != null )
                {
                    // Converts Direct Line attachments to the Bot Schema type the seeker side
                    // takes, copying the five fields the two types share.
                    attachments = activity.Attachments.Select( a => new Microsoft.Bot.Schema.Attachment
                    {
                        Name = a.Name,
                        Content = a.Content,
                        ContentType = a.ContentType,
                        ContentUrl = a.ContentUrl,
                        ThumbnailUrl = a.ThumbnailUrl
                    } ).ToList();
                }

                // When the bot gives no layout, attachments default to "list".
                var attachmentLayout = activity.AttachmentLayout ?? "list";
                Log.Info( "Attachment layout: " + attachmentLayout );

                // SYSVAR CONSTRUCTION FROM ACTIVITY DATA
                var sysVars = new SystemVariables2( _session ) { BotName = activity.From.Name };

                if( string.IsNullOrEmpty( activity.Text ) && attachments.Any() )
                {
                    await _session.SendTextToSeeker( string.Empty, new ChimeAttachmentData( attachmentLayout, attachments.ToArray() ) );
                }
                else
                {
                    // For example, "Hi<br>there" becomes "Hi" and "there" on two lines. Only
                    // sysVars.Text gets this conversion; the slash command check below uses the
                    // raw text.
                    sysVars.Text = activity.Text.Replace( "<br>", Environment.NewLine );

                    if( activity.Text.StartsWith( "/" ) )
                    {
                        OnSlashCommandReceived(activity.Text);
                    }
                    else if( activity.SuggestedActions?.Actions != null && activity.SuggestedActions.Actions.Any() )
                    {
                        // The suggested actions become buttons on a hero card that carries the
                        // text, appended after any other attachments. The post itself has empty
                        // text, so the text appears only once, inside the card.
                        var text = activity.Text.Replace("<br>", Environment.NewLine);

                        var suggestedActions = new Microsoft.Bot.Schema.HeroCard
                        {
                            Text = text,
                            Buttons = activity.SuggestedActions.Actions.Select( a => new Microsoft.Bot.Schema.CardAction
                            {
                                Type = a.Type,
                                Title = a.Title,
                                Image = a.Image,
                                Value = a.Value
                            } ).ToList(),
                        }.ToAttachment();

                        attachments.Add(suggestedActions);
                        await _session.SendTextToSeeker(string.Empty, new ChimeAttachmentData(attachmentLayout, attachments.ToArray()));
                    }
                    else
                    {
                        await SendTextToSeeker(sysVars, new ChimeAttachmentData(attachmentLayout, attachments.ToArray()));
                    }
                }
            }
            catch( Exception ex )
            {
                Log.Error( $"Session {_session.SessionID} Error handling message from external bot {Bot.BotName} - { nameof(HandleMessage) }", ex );
            }
        }

        /// <summary>
        /// When the queue defines a ChatBotMessage text resource, the text is rendered through that
        /// template from sysVars and the attachments follow as a separate post. Otherwise the raw
        /// bot text and the attachments go in one post.
        /// </summary>
        private async Task SendTextToSeeker( SystemVariables2 sysVars, ChimeAttachmentData attachments = null )
        {
            // SEND MESSAGE TO SEEKER
            // check to see if the text resource needs to be templated (most do not)
            if( _session.IMQueue.QueueTextResourceTemplater.HasTextResource( TextResourceTypes.ChatBotMessage ) == false )
            {
                // send the raw text from the bot
                await _session.SendTextToSeeker( sysVars.Text, attachments );
            }
            else
            {
                await _session.SendTextResourceToSeeker( TextResourceTypes.ChatBotMessage, sysVars );

                // send all attachments as a single post so seeker can aggregate them in one layout
                if (attachments != null)
                    await _session.SendTextToSeeker( string.Empty, attachments );
            }
        }

        /// <summary>
        /// Checks a message and activity set from the bot to see if we should show it to the participant
        /// </summary>
        private bool CanDisplayMessage( string message, ActivitySet activitySet, out List<Microsoft.Bot.Connector.DirectLine.Activity> activities )
        {
            // Ignore activity sets we didn't receive
            if ( activitySet == null )
            {
                // A null set gives an empty list, so the method returns false and nothing is
                // recorded as processed.
                activities = new List<Microsoft.Bot.Connector.DirectLine.Activity>();
            }
            else
            {
                // Only show messages that clients would otherwise see. In this case, ignore bot messages.
                activities = activitySet.Activities
                    .Where( activity => IsFromBot( activity ) && HasContent( activity ) )
                    .OrderBy( a => a.Timestamp ).ToList();
            }

            // Ids are recorded here, before the display check. A kept activity therefore counts as
            // processed even when the message is blank and nothing is shown.
            SuppressRepeatedActivities( activities );

            // Display the message if we actually had something to show
            return !string.IsNullOrWhiteSpace( message ) && activities.Any();
        }

        /// <summary>
        /// Checks an activity to see if the message came from the bot
        /// </summary>
        private bool IsFromBot( Microsoft.Bot.Connector.DirectLine.Activity activity )
        {
            // An activity counts as from the bot when its sender id matches the configured bot id,
            // equals the sender's own name, or equals the configured bot name.
            if( activity == null ) return false;

            return activity.From.Id == Bot.BotId ||
                   activity.From.Id == activity.From.Name ||
                   Bot.BotName == activity.From.Id;
        }

        /// <summary>
        /// Checks an activity to see if it has content we can display to the participant
        /// </summary>
        private static bool HasContent( Microsoft.Bot.Connector.DirectLine.Activity activity )
        {
            if ( activity == null ) return false;

            // Text counts only when it is non-empty, and an attachment list counts only when it
            // has at least one entry.
            var hasText = !String.IsNullOrEmpty( activity.Text );

            var hasAttachments = activity.Attachments != null && activity.Attachments.Any();

            return hasText || hasAttachments;
        }

        /// <summary>
        /// When the this message is retrieved again, suppresses the message from being shown again. Microsoft bot
        /// framework sends us the conversation history for a conversation each time we retrieve the message. Thus, we
        /// need to make sure that we don't bombard the user with the same duplicate message if messages are still in
        /// the activity set when we poll Microsoft for the message.
        /// </summary>
        private void SuppressRepeatedActivities( List<Microsoft.Bot.Connector.DirectLine.Activity> activities )
        {
            // Iterates over a copy, because removing from the list being enumerated would throw.
            // For example, with the cap of 10, once ids a1 to a10 are recorded a new a11 evicts
            // a1, and a1 would no longer be suppressed if it arrived again.
            foreach ( var activity in activities.ToList() )
            {
                // Skip messages we've already processed.
                if ( _processedActivities.Contains( activity.Id ) )
                {
                    activities.Remove( activity );
                }
                else
                {
                    // Limit memory consumption by removing very old activities.
                    if ( _processedActivities.Count >= MaxQueueSize )
                        _processedActivities.Dequeue();
                    _processedActivities.Enqueue( activity.Id );
                }
            }
        }

        /// <summary>
        /// Launches a background loop and returns at once. The loop sleeps until one minute before
        /// the conversation expires, then calls ReconnectToConversationAsync with the last
        /// watermark and repeats with the same delay. For example, ExpiresIn of 1800 seconds gives
        /// 1800000 - 60000 = 1740000 ms.
        /// </summary>
        private async Task RefreshTokensAsync( Conversation conversation, DirectLineClient client, CancellationToken cancelToken )
        {
            _ = Task.Run(async () =>
            {
                // Cancellation from Dispose ends the loop through an OperationCanceledException
                // from Task.Delay or from the reconnect call. An ObjectDisposedException is also
                // swallowed. Any other error is logged and ends the loop with no restart.
                try
                {
                    Log.Info("Expires in " + conversation.ExpiresIn);
                    var millisecondsToRefresh = ((conversation.ExpiresIn ?? MaxQueueSize) * 1000) - 60000;

                    while (true)
                    {
                        await Task.Delay(millisecondsToRefresh, cancelToken);
                        await client.Conversations.ReconnectToConversationAsync
                        ( 
                            conversation.ConversationId, 
                            _message.Watermark, 
                            cancelToken 
                        );

                        Log.Debug(
                            $"Session {_session.SessionID}: Reconnected to conversation {conversation.ConversationId}");
                    }
                }
                catch (OperationCanceledException e)
                {
                    Console.WriteLine(e.Message);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception e)
                {
                    Log.Error("Exception in " + e.TargetSite.Name, e);
                }
            }, cancelToken);
            // Completes at once; the await only gives the async method something to await.
            await Task.FromResult(0);
        }

        /// <summary>
        /// Relies on _result, so Start must have run first. Any exception is logged and not
        /// rethrown to the caller. The endOfConversation activity carries only the seeker id, with
        /// no name.
        /// </summary>
        public async Task EndConversation()
        {
            try
            {
                // we cannot post messages to external bots after we received endOfConversation message
                // so post it as the last step
                await this.SendMessage( "/end" );
                var eocMessage = Activity.CreateEndOfConversationActivity();
                eocMessage.From = new ChannelAccount( _from.Id );

                Log.Debug( $"Session {_session.SessionID}: Posting message to directline: {JsonConvert.SerializeObject( eocMessage, Formatting.Indented, SkipNullJsonSettings )}" );
                await _result.Client.Conversations.PostActivityAsync( _result.Conversation.ConversationId, eocMessage as Microsoft.Bot.Connector.DirectLine.Activity );
            }
            catch( Exception ex )
            {
                Log.Error( $"Session {_session.SessionID}: Exception sending bot endOfConversation activity: {ex.Message}", ex );
            }
        }

        /// <summary>
        /// Announces the seeker to the bot with a conversationUpdate in which the seeker account is
        /// both the sender and the only added member. ChannelData is built from the inbound
        /// connection cast with as, which gives null when the connection is not a
        /// TeamsInboundConnection. Unlike SendMessage, this does not reset the inactivity timer;
        /// Start resets it afterwards.
        /// </summary>
        private async Task SendInitialConversationUpdate()
        {
            var message = Activity.CreateConversationUpdateActivity();
            var seekerChannelAccount = new ChannelAccount( _from.Id, _from.Name );
            message.From = seekerChannelAccount;
            message.MembersAdded = new List<ChannelAccount>() { seekerChannelAccount };
            message.ChannelData = new BotSeekerInfo( _session.InboundConnection as TeamsInboundConnection );

            Log.Debug( $"Session {_session.SessionID}: Posting message to directline: {JsonConvert.SerializeObject( message, Formatting.Indented, SkipNullJsonSettings )}" );
            var response = await _result.Client.Conversations.PostActivityAsync( _result.Conversation.ConversationId, (Activity)message, CancellationTokenSource.Token );

            Log.Debug( $"Session {_session.SessionID}: message send response: {JsonConvert.SerializeObject( response, Formatting.Indented )}" );
        }

        /// <summary>
        /// A message containing the literal "\"type\": \"AdaptiveCard\"" is dropped with no post
        /// and no timer reset. Otherwise the timer is reset, and the text, optional value and
        /// attachments are wrapped in a message activity from the seeker and posted to the
        /// conversation. A failed post propagates to the caller.
        /// </summary>
        public async Task SendMessage( string message, object value = null, List<Microsoft.Bot.Schema.Attachment> attachments = null )
        {
            if( message.Contains("\"type\": \"AdaptiveCard\"") )
            {
                return;
            }

            attachments = attachments ?? new List<Microsoft.Bot.Schema.Attachment>();

            ResetInactivityTimer();

            var seekerMessageToSend = (Microsoft.Bot.Connector.DirectLine.Activity)Microsoft.Bot.Connector.DirectLine.Activity.CreateMessageActivity();
            seekerMessageToSend.From = new ChannelAccount( _from.Id, _from.Name );
            seekerMessageToSend.Text = message;
            if( value != null )
                seekerMessageToSend.Value = value;
            seekerMessageToSend.ChannelData = new BotSeekerInfo( _session.InboundConnection as TeamsInboundConnection );
            // A null list was replaced with an empty one above, so the activity always carries an
            // attachment list, possibly empty.
            seekerMessageToSend.Attachments = attachments.Select( a => new Microsoft.Bot.Connector.DirectLine.Attachment( a.ContentType, a.ContentUrl, a.Content, a.Name, a.ThumbnailUrl ) ).ToList();
            
            Log.Debug( $"Session {_session.SessionID}: Posting message to directline: {JsonConvert.SerializeObject( seekerMessageToSend, Formatting.Indented, SkipNullJsonSettings )}" );
            var response = await _result.Client.Conversations.PostActivityAsync( _result.Conversation.ConversationId, seekerMessageToSend, CancellationTokenSource.Token );

            Log.Debug( $"Session {_session.SessionID}: message send response: {JsonConvert.SerializeObject( response, Formatting.Indented )}" );
        }

        /// <summary>
        /// The handler is unhooked before the timer is disposed, so a later expiry no longer raises
        /// a slash command, and clearing the field makes ResetInactivityTimer a no-op. Cancelling
        /// the token source then ends the receive loop, stops its reconnect and ends the refresh
        /// loop.
        /// </summary>
        public void Dispose()
        {
            Log.Info( $"Disposing Direct-line bot session to {this.Bot.BotName} for session {_session.SessionID}" );
            
            // Shut down the retriever and refresher tasks gracefully.
            
            if (_inactivityTimer != null)
            {
                _inactivityTimer.Elapsed -= InactivityTimerOnElapsed;
                _inactivityTimer.Dispose();
                _inactivityTimer = null;
            }
            
            CancellationTokenSource.Cancel();
            CancellationTokenSource.Dispose();
        }

        [Serializable]
        private class Message
        {
            /// <summary>
            /// Volatile because the receive task writes it and the refresh task reads it from
            /// another thread.
            /// </summary>
            private volatile string _watermark;

            public string Watermark
            {
                get => _watermark;
                set => _watermark = value;
            }
        }

        [Serializable]
        private class AuthenticationResults
        {
            public Conversation Conversation { get; set; }
            public DirectLineClient Client { get; set; }
        }


        /// <summary>
        /// Raised for bot text starting with "/" and for the inactivity action. Both run on
        /// background threads, so handlers cannot assume they run on the caller's thread.
        /// </summary>
        public event EventHandler<DirectLineBotSlashCommandEventArgs> SlashCommandReceived;

        void OnSlashCommandReceived( string command )
        {
            SlashCommandReceived?.Invoke( this, new DirectLineBotSlashCommandEventArgs( command ) );
        }

        /// <summary>
        /// Raised only when connecting the stream socket fails, either during Start or on a
        /// reconnect after the socket closed. Start still carries on after such a failure, and
        /// errors while reading are logged instead.
        /// </summary>
        public event EventHandler<Exception> SocketError;

        protected virtual void OnSocketError( Exception e )
        {
            SocketError?.Invoke( this, e );
        }
    }
}
