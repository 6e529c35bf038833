/*
 * Builds the tabular results for session and queue-availability reports. Most grid methods copy
 * their rows into a list and, for HTML output, write a details button (and sometimes rating stars)
 * into each row. Each then picks an ordered set of shared GridLabel columns and, for CSV in a
 * non-UTC zone, shifts stored UTC times into that zone before handing rows and labels to
 * CreateGrid. The rows are changed in place, so the objects the caller passed in carry the links,
 * stars and shifted times afterwards. Several CSV layouts hide the ID column and split start,
 * connect and end times into date and time columns whose headers carry the zone's display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using DataLayer.DTOs;
using DataLayer.DTOs.Report;

namespace Chime.ReportUtilities
{
    public static class GridHelpers
    {

        /// <summary>
        /// Column labels shared by the grids below; each pairs a header text with a key. ID is
        /// shown in HTML grids, and CSV grids use ID.CopyWith(hidden: true) in its place.
        /// </summary>
        public static readonly GridLabel ID = new GridLabel("ID", "id", hidden: false);

        /// <summary>
        /// Empty header: this column is keyed to the DetailsLink property that AddDetailsLinks
        /// fills with an HTML button.
        /// </summary>
        public static readonly GridLabel DetailsLink = new GridLabel("", "DetailsLink");

        /// <summary>
        /// SessionStarted and SessionEnded are the HTML time columns; CSV layouts replace them with
        /// the zone-labelled factories below.
        /// </summary>
        public static readonly GridLabel SessionStarted = new GridLabel("Session Started", "started");

        public static readonly GridLabel SessionEnded = new GridLabel("Session Ended", "ended");

        public static readonly GridLabel SeekerName = new GridLabel("Guest", "seekerName");

        public static readonly GridLabel Question = new GridLabel("Question", "question");

        /// <summary>
        /// Private labels like this one appear only in the layouts built inside this class.
        /// </summary>
        private static readonly GridLabel ChatType = new GridLabel("Entry Point", "ChatType");

        public static readonly GridLabel State = new GridLabel("State", "state");

        private static readonly GridLabel WaitTime = new GridLabel("Wait Time", "waitTime");

        private static readonly GridLabel ConnectedTime = new GridLabel("Connected Time", "connectedTime");

        public static readonly GridLabel AgentName = new GridLabel("Agent", "expert");

        private static readonly GridLabel BotName = new GridLabel("Bot", "BotName");

        /// <summary>
        /// Header and key differ here: the Handled by Bot column is keyed to Resolved.
        /// </summary>
        private static readonly GridLabel HandledByBot = new GridLabel("Handled by Bot", "Resolved");

        public static readonly GridLabel ProblemTag = new GridLabel("Problem Tag", "ProblemTag");

        private static readonly GridLabel SessionTags = new GridLabel("Session Tags", "SessionTags");

        /// <summary>
        /// AddRatingStars rewrites the Rating property this column is keyed to, in HTML grids only.
        /// </summary>
        private static readonly GridLabel Rating = new GridLabel("Rating", "Rating");

        private static readonly GridLabel SeekerComment = new GridLabel("Guest Comment", "SeekerComment");

        private static readonly GridLabel CommentSentiment = new GridLabel("Comment Sentiment Score",
            "SeekerCommentSentimentPercentage");

        public static readonly GridLabel SeekerEmail = new GridLabel("Guest Email", "SeekerEmail");

        private static readonly GridLabel SeekerPhone = new GridLabel("Guest Phone", "SeekerPhone");

        public static readonly GridLabel SessionComment =
            new GridLabel("Session Comments", "CombinedSessionComments");

        public static readonly GridLabel DeflectionReason = new GridLabel("Deflection Cause", "DeflectionReason");

        public static readonly GridLabel DeflectionComment = new GridLabel("Deflection Comment", "DeflectionComment");

        public static readonly GridLabel Locale = new GridLabel("Locale", "Locale");

        public static readonly GridLabel QueueId = new GridLabel("Queue Id", "QueueId");
        /// <summary>
        /// Timestamp, QueueOnline and AvailabilityReason belong to the availability grid, where
        /// QueueId appears only in the CSV layout.
        /// </summary>
        public static readonly GridLabel Timestamp = new GridLabel("Timestamp", "Timestamp");
        public static readonly GridLabel QueueOnline = new GridLabel("Queue State", "AvailableStr");
        public static readonly GridLabel QueueName = new GridLabel("Queue", "QueueName");
        public static readonly GridLabel AvailabilityReason = new GridLabel("Reason", "Reason");

        /// <summary>
        /// Same key as SessionStarted but with a header ending in the zone's display name, used as
        /// the single start column of CSV output. The zone must not be null because DisplayName is
        /// read; callers default it to UTC first.
        /// </summary>
        public static GridLabel SessionStartedOffset(TimeZoneInfo offset)
            => new GridLabel("Session Started " + offset.DisplayName, "started");

        /// <summary>
        /// Split date column for CSV. Like the factories below, it appends offset.DisplayName to
        /// the header and reads its own key (startedDate here), so each zone gives a distinct
        /// header for the same field.
        /// </summary>
        public static GridLabel SessionStartedDate(TimeZoneInfo offset)
            => new GridLabel("Session Started Date " + offset.DisplayName, "startedDate");

        public static GridLabel SessionStartedTime(TimeZoneInfo offset)
            => new GridLabel("Session Started Time " + offset.DisplayName, "startedTime");

        public static GridLabel SessionAcceptedDate(TimeZoneInfo offset)
            => new GridLabel("Session Connected Date " + offset.DisplayName, "acceptedDate");

        public static GridLabel SessionAcceptedTime(TimeZoneInfo offset)
            => new GridLabel("Session Connected Time " + offset.DisplayName, "acceptedTime");

        public static GridLabel SessionEndDate(TimeZoneInfo offset)
            => new GridLabel("Session Ended Date " + offset.DisplayName, "endDate");

        public static GridLabel SessionEndTime(TimeZoneInfo offset)
            => new GridLabel("Session Ended Time " + offset.DisplayName, "endTime");

        /// <summary>
        /// Formats the row's id into the data-sessionid attribute of a small button with a
        /// new-window icon.
        /// </summary>
        private static string CreateDetailsLink(QueueSessionDetails d)
            => string.Format("<button class='btn btn-primary btn-xs view-session' data-sessionid='{0}'><i class='glyphicons glyphicons-new-window'></i></button>", d.id);

        /// <summary>
        /// Overwrites DetailsLink on every row. The rows are changed through the sequence, so
        /// callers pass a materialized list; enumerating a lazy projection here would change
        /// throwaway objects that CreateGrid never sees.
        /// </summary>
        public static void AddDetailsLinks(this IEnumerable<QueueSessionDetails> sessions)
        {
            foreach (var session in sessions)
            {
                session.DetailsLink = CreateDetailsLink(session);
            }
        }

        private static void AddRatingStars(IEnumerable<QueueSessionDetails> sessions)
        {
            foreach (var session in sessions)
            {
                int r;
                // Ratings that are not integers, including null or an already starred string, are
                // left untouched, so a second pass adds no more stars.
                if( !int.TryParse( session.Rating, out r ) )
                    continue;
                // An integer rating is replaced by that many star icons: "3" becomes three <i
                // class='fa fa-star' /> tags, while "0" or a negative number becomes an empty
                // string.
                session.Rating = "";
                for (int i = 0; i < r; i++)
                {
                    session.Rating += "<i class='fa fa-star' />"; 
                }
            }
        }

        public static GridResult CreateGrid<T>( IEnumerable<GridLabel> gridLabels, IEnumerable<T> sessions, int total )
            where T : class
        {
            // Every grid shares this envelope: an empty ChartInfo, success set to true, and a
            // total passed in separately from the rows, so a caller may report a count other than
            // the number of rows in data. The labels are copied into a new list.
            return new GridResult( new ChartInfo( "", "", "", 1 ) )
            {
                success = true,
                total = total,
                data = sessions,
                labels = gridLabels.ToList()
            };

        }

        /// <summary>
        /// Session detail grid for HTML or CSV. timeZone only matters for CSV, where null means
        /// UTC; for HTML it may stay null because the time adjustment returns before touching it.
        /// </summary>
        public static GridResult BasicDetailsGrid( 
            this IEnumerable<QueueSessionDetails> data, bool isCsv = false, TimeZoneInfo timeZone = null, bool includeDisposition = true)
        {
            var offset = timeZone;
            // ToList gives one materialized set of row objects, so the links and shifted times
            // written below land on the same objects handed to CreateGrid.
            var sessions = data.ToList();
            GridLabel[] gridLabels;
            if (!isCsv)
            {
                AddDetailsLinks(sessions);
                gridLabels = new[]
                {
                    ID,DetailsLink,SessionStarted,SessionEnded,SeekerName,Question,ChatType,ProblemTag,State,WaitTime,ConnectedTime,AgentName
                };
            }
            else
            {
                // The label factories below read DisplayName, so the zone has to be non-null
                // before they run.
                offset = offset ?? TimeZoneInfo.Utc;
                // CSV swaps the two display time columns for six date and time columns covering
                // start, connect and end, all headed with the zone's name, and hides ID.
                // DetailsLink stays in this layout, though no links are written on the CSV path.
                gridLabels = new[]
                {
                    ID.CopyWith(hidden: true),DetailsLink,SessionStartedDate(offset),SessionStartedTime(offset),SessionAcceptedDate(offset),SessionAcceptedTime(offset),SessionEndDate(offset),SessionEndTime(offset),SeekerName,Question,ChatType,ProblemTag,State,WaitTime,ConnectedTime,AgentName
                };
           }
           // With includeDisposition false the shared State label is filtered out of either
           // layout; every other column keeps its order.
           gridLabels = includeDisposition ? gridLabels : gridLabels.Where(l => l != State).ToArray();

           // Works only on the rows, not the labels: for CSV in a non-UTC zone it shifts the start
           // and end times of the caller's objects in place.
           AdjustTimezonesForSessions(isCsv, offset, sessions);

            return CreateGrid(gridLabels, sessions, sessions.Count);
        }
        /// <summary>
        /// Availability event grid for one queue. It returns the GridResult typed as ChartBase and
        /// reports data.Count as the total rather than the number of events in the list.
        /// </summary>
        public static ChartBase QueueAvailabilityGrid(
            QueueAvailabilityData data, bool isCsv, TimeZoneInfo offset)
        {
            // Every record gets the parent's queue name so the QueueName column has a value on
            // each row.
            foreach (var record in data.AvailabilityEvents)
            {
                record.QueueName = data.QueueName;
            }
            GridLabel[] gridLabels;
            if (!isCsv)
            {
                gridLabels = new[]
                {
                    QueueName, Timestamp, QueueOnline, AvailabilityReason
                };
            }
            else
            {
                // The zone defaults to UTC for CSV; this layout has no zone-labelled headers, so
                // the zone only drives the Timestamp shift below.
                offset = offset ?? TimeZoneInfo.Utc;
                // CSV puts the QueueId column ahead of the HTML columns.
                gridLabels = new[]
                {
                    QueueId, QueueName, Timestamp, QueueOnline, AvailabilityReason
                };
            }
            // Shifts each event's Timestamp from UTC into the zone, for CSV output only.
            AdjustTimezonesForAvailability(isCsv, offset, data.AvailabilityEvents);

            return CreateGrid(gridLabels, data.AvailabilityEvents, data.Count);
        }

        /// <summary>
        /// Same flow as BasicDetailsGrid, with a Locale column in place of Entry Point and Problem
        /// Tag and no option to drop State.
        /// </summary>
        public static GridResult LocaleGrid(List<QueueSessionDetails> data, bool isCsv = false, TimeZoneInfo offset= null)
        {
            var sessions = data.ToList<QueueSessionDetails>();
            GridLabel[] gridLabels;
            if (!isCsv)
            {
                AddDetailsLinks(sessions);
                gridLabels = new[]
                {
                    ID,DetailsLink, SessionStarted,SessionEnded,SeekerName,Question,  State,Locale,WaitTime,ConnectedTime,AgentName
                };
            }
            else
            {
                offset = offset ?? TimeZoneInfo.Utc;
                gridLabels = new[]
                {
                    ID.CopyWith(hidden: true),DetailsLink,SessionStartedDate(offset),SessionStartedTime(offset),SessionAcceptedDate(offset),SessionAcceptedTime(offset),SessionEndDate(offset),SessionEndTime(offset),SeekerName,Question,State, Locale,WaitTime,ConnectedTime,AgentName
                };
            }

            AdjustTimezonesForSessions(isCsv, offset, sessions);

            return CreateGrid(gridLabels, sessions, sessions.Count);
        }

        /// <summary>
        /// Deflected session grid; it adds the guest email and the deflection cause and comment,
        /// and its CSV layout has no connected date or time columns.
        /// </summary>
        public static GridResult DeflectedGrid(this IEnumerable<QueueSessionDetails> data, bool isCsv=false, TimeZoneInfo offset = null)
        {
            var sessions = data.ToList<QueueSessionDetails>();
            GridLabel[] gridLabels;
            if (!isCsv)
            {
                AddDetailsLinks(sessions);
                gridLabels = new[]
                {
                    ID,DetailsLink,SessionStarted,SessionEnded,SeekerName,SeekerEmail,Question,State,DeflectionReason,DeflectionComment
                };
            }
            else
            {
                offset = offset ?? TimeZoneInfo.Utc;
                gridLabels = new[]
                {
                    ID.CopyWith(hidden: true),DetailsLink,SessionStartedDate(offset),SessionStartedTime(offset),SessionEndDate(offset),SessionEndTime(offset),SeekerName,SeekerEmail,Question,State,DeflectionReason,DeflectionComment
                };
            }

            AdjustTimezonesForSessions(isCsv, offset, sessions);

            return CreateGrid(gridLabels, sessions, sessions.Count);
        }
        /// <summary>
        /// Bot session grid. Unlike the other session grids it works on the caller's list directly
        /// rather than a copy; it shows the bot name and the Resolved field, and has no wait time
        /// column.
        /// </summary>
        public static GridResult BotDetailsGrid(List<QueueSessionDetails> sessions, bool isCsv=false, TimeZoneInfo offset=null)
        {
            GridLabel[] gridLabels;
            if (!isCsv)
            {
                AddDetailsLinks(sessions);
                gridLabels = new[]
                {
                    ID,DetailsLink, SessionStarted,SessionEnded,SeekerName,Question,ProblemTag,State,  ConnectedTime,BotName,HandledByBot,AgentName
                };
            }
            else
            {
                offset = offset ?? TimeZoneInfo.Utc;
                gridLabels = new[]
                {
                    ID.CopyWith(hidden: true),DetailsLink,SessionStartedDate(offset),SessionStartedTime(offset),SessionAcceptedDate(offset),SessionAcceptedTime(offset),SessionEndDate(offset),SessionEndTime(offset),SeekerName,Question,ProblemTag,State,ConnectedTime,BotName,HandledByBot,AgentName
                };
            }

            AdjustTimezonesForSessions(isCsv, offset, sessions);
            return CreateGrid(gridLabels, sessions, sessions.Count);
        }

        /// <summary>
        /// Builds a grid from any labels and rows, using the row count as the total; no links,
        /// stars or time shifts are applied.
        /// </summary>
        public static GridResult CustomGrid<T>( List<T> data, GridLabel[] labels )
            where T : class
        {
            return CreateGrid( labels, data, data.Count );
        }

        /// <summary>
        /// Unresolved session grid. The zone defaults to UTC for both outputs, but only CSV uses
        /// it, in a single start column headed with the zone's display name.
        /// </summary>
        public static GridResult UnresolvedGrid(List<QueueSessionDetails> data, bool isCsv, TimeZoneInfo offset = null)
        {
            offset = offset ?? TimeZoneInfo.Utc;
            var sessions = data.ToList<QueueSessionDetails>();
            if (!isCsv)
            {
                AddDetailsLinks(sessions);
            }
            // The ternaries pick the hidden ID copy and the zone-labelled start column for CSV;
            // otherwise both outputs share the same columns in the same order.
            GridLabel[] gridLabels =
            {
                isCsv?ID.CopyWith(hidden: true):ID,DetailsLink,isCsv?SessionStartedOffset(offset):SessionStarted,SeekerName,SeekerEmail,Question,State,AgentName
            };

            AdjustTimezonesForSessions(isCsv, offset, sessions);

            return CreateGrid(gridLabels, sessions, sessions.Count);
        }

        /// <summary>
        /// Timed-out session grid: the same flow as UnresolvedGrid, adding the guest phone and
        /// dropping the agent column.
        /// </summary>
        public static GridResult TimedOutGrid(List<QueueSessionDetails> data, bool isCsv, TimeZoneInfo offset = null)
        {
            offset = offset ?? TimeZoneInfo.Utc;
            var sessions = data.ToList<QueueSessionDetails>();
            if (!isCsv)
            {
                AddDetailsLinks(sessions);
            }
            // Email and phone get a bold red style through CopyWith here, while DeflectedGrid and
            // UnresolvedGrid show SeekerEmail without it.
            GridLabel[] gridLabels =
            {
                isCsv?ID.CopyWith(hidden: true):ID,DetailsLink,isCsv?SessionStartedOffset(offset):SessionStarted,SeekerName,SeekerEmail.CopyWith(style:"font-weight:bold; color:red;"),SeekerPhone.CopyWith(style:"font-weight:bold; color:red;"),Question,State
            };

            AdjustTimezonesForSessions(isCsv, offset, sessions);

            return CreateGrid(gridLabels, sessions, sessions.Count);
        }

        /// <summary>
        /// Ratings grid: HTML output turns numeric ratings into stars, while CSV keeps the raw
        /// rating text, next to the guest comment and its sentiment score.
        /// </summary>
        public static GridResult RatingsGrid(List<QueueSessionDetails> data, bool isCsv, TimeZoneInfo offset = null)
        {
            offset = offset ?? TimeZoneInfo.Utc;
            var sessions = data.ToList<QueueSessionDetails>();
            if (!isCsv)
            {
                AddDetailsLinks(sessions);
                AddRatingStars(sessions);
            }
            GridLabel[] gridLabels =
            {
                isCsv?ID.CopyWith(hidden: true):ID,DetailsLink,isCsv?SessionStartedOffset(offset):SessionStarted,SeekerName,Question,AgentName, Rating, SeekerComment, CommentSentiment
            };

            AdjustTimezonesForSessions(isCsv, offset, sessions);

            return CreateGrid(gridLabels, sessions, sessions.Count);
        }

        /// <summary>
        /// Session comments grid, with the same flow as UnresolvedGrid and the combined session
        /// comments as its last column.
        /// </summary>
        public static GridResult SessionCommentsGrid(List<QueueSessionDetails> data, bool isCsv, TimeZoneInfo offset = null)
        {
            offset = offset ?? TimeZoneInfo.Utc;
            var sessions = data.ToList<QueueSessionDetails>();
            if (!isCsv)
            {
                AddDetailsLinks(sessions);
            }
            GridLabel[] gridLabels =
            {
                isCsv?ID.CopyWith(hidden: true):ID,DetailsLink,isCsv?SessionStartedOffset(offset):SessionStarted,SeekerName,Question,AgentName, SessionComment
            };

            AdjustTimezonesForSessions(isCsv, offset, sessions);

            return CreateGrid(gridLabels, sessions, sessions.Count);
        }


        /// <summary>
        /// Treats stored session times as UTC and converts them to the target zone, only for CSV
        /// and only when the zone is not UTC. For HTML the zone may be null, since &amp;&amp; stops
        /// before Equals is called. Example: a 14:00 start converted into a zone at UTC-5 becomes
        /// 09:00, and a null end time stays null. TimeZoneInfo.ConvertTime throws ArgumentException
        /// for a time whose Kind is Local, because UTC is given as the source.
        /// </summary>
        private static void AdjustTimezonesForSessions(bool isCsv, TimeZoneInfo offset, List<QueueSessionDetails> sessions)
        {
            if (isCsv && !offset.Equals(TimeZoneInfo.Utc))
            {
                foreach (var session in sessions)
                {
                    session.SessionStartTime = TimeZoneInfo.ConvertTime(session.SessionStartTime, TimeZoneInfo.Utc, offset);
                    if (session.SessionEndTime.HasValue)
                        session.SessionEndTime = TimeZoneInfo.ConvertTime(session.SessionEndTime.Value, TimeZoneInfo.Utc, offset);
                }
            }
        }
        /// <summary>
        /// Same rule for availability events: only CSV with a non-UTC zone, converting each
        /// Timestamp from UTC in place.
        /// </summary>
        private static void AdjustTimezonesForAvailability(bool isCsv, TimeZoneInfo offset, List<QueueAvailabilityRecord> events)
        {
            if (isCsv && !offset.Equals(TimeZoneInfo.Utc))
            {
                foreach (var e in events)
                {
                    e.Timestamp = TimeZoneInfo.ConvertTime(e.Timestamp, TimeZoneInfo.Utc, offset);
                }
            }
        }

        /// <summary>
        /// HTML-only grid with a Session Tags column; it always writes details links and never
        /// shifts times.
        /// </summary>
        public static GridResult BasicDetailsGridSessionTags( IEnumerable<QueueSessionDetails> data )
        {
            var sessions = data.ToList();
            AddDetailsLinks( sessions );
            GridLabel[] gridLabels = 
            {
                ID,DetailsLink,SessionStarted,SeekerName,Question,SessionTags,State,WaitTime,ConnectedTime,AgentName
            };
            return CreateGrid( gridLabels, sessions, sessions.Count );
        }
        /// <summary>
        /// HTML-only grid with details links and star ratings; as an extension method it can be
        /// called on any session sequence.
        /// </summary>
        public static GridResult BasicDetailsGridWithRating( this IEnumerable<QueueSessionDetails> data )
        {
            var sessions = data.ToList();
            AddDetailsLinks( sessions );
            AddRatingStars(sessions);
            GridLabel[] gridLabels =
            {
                ID,DetailsLink, SessionStarted,SeekerName,Question,ProblemTag,State,WaitTime,ConnectedTime,AgentName, Rating
            };
            return CreateGrid( gridLabels, sessions, sessions.Count );
        }
    }
}
