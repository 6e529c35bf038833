using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Reflection;
using Chime.Enums;
using Chime.Settings;
using DataLayer.DTOs.Queue;
using log4net;

// ReSharper disable once CheckNamespace
namespace DataLayer.Data
{
    public static class DataExtensions
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static readonly TextWriter DBLogger = TextWriter.Synchronized(new CompositeWriter());

        public static Queue GetQueue(this QMLyncDataContext db, int id)
        {
            return db.Queues.FirstOrDefault(q => (q.QueueID == id));
        }
        public static Queue GetQueue(this QMLyncDataContext db, string queueUri)
        {
            return db.Queues.FirstOrDefault(q => q.Channel.URI == queueUri);
        }

        public static Session GetSession(this QMLyncDataContext db, string sessionGuid,  DateTime? dateFilter = null)
        {
            var session = db.Sessions.FirstOrDefault(s => s.SessionsGUID == sessionGuid);
      
            //Everything should be good. Return it.
            if (session != null)
                return session;

            // Try to find any matching Session IDs to which this message could belong.
            dateFilter = dateFilter ?? DateTime.UtcNow.AddDays(-10); // arbitrary cut off for screening session ids

            var sessions = db.Sessions.Where(s => s.SessionStartTime > dateFilter && s.MetaData.Contains(string.Format("\"sip\": [{0}]", sessionGuid))).OrderByDescending(s => s.SessionID).ToList();
            Log.Warn("Found multiple sessions matching " + sessionGuid +"\r\n"+ sessions.Aggregate(string.Empty, (s, session1) => s+string.Format("Queue {0} Session {1}\r\n",session1.QueueID, session1.SessionID)));
            return sessions.FirstOrDefault();
        }
        public static Session GetSession(this QMLyncDataContext db, int sessionId)
        {
            return db.Sessions.FirstOrDefault(s => s.SessionID == sessionId);
        }

        public static Message GetMessage(this QMLyncDataContext db, int messageId)
        {
            return db.Messages.FirstOrDefault(m => m.MessageID == messageId);
        }

        public static Seeker GetSeeker(this QMLyncDataContext db, string email)
        {
            return db.Seekers.FirstOrDefault(s => s.Email == email);
        }
        public static Seeker GetSeeker(this QMLyncDataContext db, int seekerID)
        {
            return db.Seekers.FirstOrDefault(s => s.SeekerID == seekerID);
        }
        public static SessionTag GetSessionTag(this QMLyncDataContext db, int tagId)
        {
            return db.SessionTags.FirstOrDefault(t => t.SessionTagID == tagId);
        }

        public static Expert GetExpert(this QMLyncDataContext db, string uri)
        {
            return db.Experts.FirstOrDefault(e => e.URI == uri);
        }
        public static Expert GetExpert(this QMLyncDataContext db, Guid guid)
        {
            return db.Experts.FirstOrDefault(e => e.GUID == guid);
        }
        public static Expert GetExpert(this QMLyncDataContext db, int expertId)
        {
            return db.Experts.FirstOrDefault(e => e.ExpertID == expertId);
        }

        public static string GetSeekerName(this Seeker seeker)
        {
            var name = seeker.FirstName + " " + seeker.LastName;
            if (!string.IsNullOrWhiteSpace(seeker.Email))
            {
                name += "\n(" + seeker.Email +")";
            }
            if (!string.IsNullOrWhiteSpace(seeker.SIP))
            {
                name += "\n(" + seeker.SIP + ")";
            }

            return name.Trim();
        }

        public static QMLyncDataContext GetContext()
        {
            var db = new QMLyncDataContext(ChimeSettings.DB.GetConnectionString().ToString());

            if (ChimeSettings.Logging.LogSql) 
                db.Log = DBLogger;
            db.CommandTimeout = ChimeSettings.DB.DBCommandTimeout;

            return db;
        }

        public static QueueTextResource BuildFrom(this TextResourceSet refTr)
        {
            var tr = new QueueTextResource();
            foreach (var txtResVal in refTr.TextResourceValues)
            {
                tr.TextResources[(TextResourceTypes)txtResVal.ResourceType] = new DataLayer.DTOs.Queue.TextResourceValue
                {
                    Text = txtResVal.Text,
                    ContentType = txtResVal.ContentType,
                    Type = (TextResourceTypes)txtResVal.ResourceType
                };
            }
            return tr;
        }

        public static void TryResolveConflicts(this QMLyncDataContext db)
        {
            foreach (var conflict in db.ChangeConflicts)
            {
                Log.WarnFormat("Conflicted row {0}", conflict.Object.GetType().Name);
                foreach (var memberConflict in conflict.MemberConflicts)
                {
                    Log.WarnFormat("{0} is expected to be {1} but is {2}", memberConflict.Member.Name, memberConflict.CurrentValue, memberConflict.DatabaseValue);
                }
            }
            Log.Warn("Attempting to resolve conflicts");
            db.ChangeConflicts.ResolveAll(RefreshMode.KeepChanges);
            db.SubmitChanges();
        }

    }
}
