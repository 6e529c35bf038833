/*
 * Stores and reads alerts, their per-recipient delivery rows, templates, and queue or alias login
 * credentials, with every public method opening and disposing its own data context from the
 * injected factory. PostAlert adds any missing recipients, then the alert, its per-language
 * contents and one delivery row per recipient. The dispatch methods read deliveries that are
 * undelivered, due, unlocked and on an unexpired alert, and some of them set Locked on what they
 * return. MarkSent, MarkFailed and the postpone and presence methods then record the outcome or
 * move DeliverAfter later by the queue's retry seconds. Only the database is shared between calls,
 * and the Locked flag on delivery rows is what keeps a delivery from being handed out twice.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using DataLayer.Data;
using DataLayer.DTOs.Alert;
using log4net;

namespace DataLayer
{
    /// <summary>
    /// Holds no state except the context factory, so one instance can serve any number of calls,
    /// and every call sees the database as it is at that moment.
    /// </summary>
    internal class MockableAlertData : IAlertData
    {
        /// <summary>
        /// Written to only when the bulk insert of delivery rows in PostAlert fails and the code
        /// falls back to row-by-row insertion.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType
        );

        /// <summary>
        /// Invoked once per public method inside a using block, so every result is turned into a
        /// list or a record object before the context is disposed.
        /// </summary>
        private readonly Func<IDataContext> GetContext;

        public MockableAlertData(Func<IDataContext> createContext)
        {
            this.GetContext = createContext;
        }

        // Post a new alert to a queue and create memebers of the alert delivery table for members of chatrooms
        public void PostAlert(EnhancedAlertModel model, string creatorUri)
        {
            // Checked before any context is created, so a null model never opens a connection.
            if (model == null) { throw new ArgumentNullException("model"); }

            using (var db = this.GetContext())
            {
                if (db.GetQueue(model.QueueId) == null)
                {
                    throw new ArgumentException("No queue with id " + model.QueueId.ToString());
                }

                // The creator must already exist as an expert, because the alert stores the
                // creator's ExpertID rather than the URI.
                var creator = db.Repository<Expert>().FirstOrDefault(e => e.URI == creatorUri);
                if (creator == null)
                {
                    throw new ArgumentException("No expert with uri " + creatorUri, creatorUri);
                }

                // Snapshot that maps each recipient URI to its AlertRecipientID, used to test
                // which URIs are new and later to set RecipientID on each delivery row.
                var dbRecipients = GetRecipients(db);

                // Add any recipients that don't already exist as a recipient
                var anyNewRecipients = false;
                // Only URIs missing from the snapshot get a new AlertRecipient row, and each one
                // is also handed to AlertData.RecipientWorker by its URI.
                foreach (var recipient in model.Recipients.Where(r => !dbRecipients.ContainsKey(r.Value)))
                {
                    var alertRecipient = new AlertRecipient
                    {
                        URI = recipient.Value,
                    };
                    db.Insert(alertRecipient);
                    anyNewRecipients = true;
                    AlertData.RecipientWorker.Enqueue(recipient.Value);
                }

                // This submit commits the new recipients on its own. A later throw, such as an
                // invalid OnBehalfOfID, therefore leaves these recipients in the database.
                db.SubmitChanges();

                // If there were new recipients get the updated list of recipients (and IDs)
                if (anyNewRecipients)
                {
                    // The reload is needed because new rows only get IDs once submitted. Without
                    // it, dbRecipients[recipient.Value] in the delivery projection would throw
                    // KeyNotFoundException for each new URI.
                    dbRecipients = GetRecipients(db);
                }

                var now = DateTime.UtcNow;
                // A missing DeliveryDate means "now", and the same value becomes both the alert's
                // StartDate and every delivery's DeliverAfter, so such an alert is due at once.
                var deliverAfter = model.DeliveryDate.GetValueOrDefault(now);

                var newAlert = new Alert
                {
                    QueueID = model.QueueId,
                    CreatorID = creator.ExpertID,
                    CreationDate = now,
                    StartDate = deliverAfter,
                    ExpirationDate = model.ExpirationDate,
                    Priority = model.IsHighPriority,
                    SendEmailOnExpiration = model.SendEmailOnExpiration,
                };

                // Without settings the colour, window, style and OnBehalfOfID columns keep their
                // defaults.
                if (model.Settings != null)
                {
                    if (model.Settings.OnBehalfOfID.HasValue)
                    {
                        // An OnBehalfOfID must name an existing expert; otherwise the method
                        // throws before the alert row is inserted.
                        if (!db.Repository<Expert>().Any(e => e.ExpertID == model.Settings.OnBehalfOfID.Value))
                        {
                            throw new ArgumentException("Invalid OnBehalfOfID: no expert with ExpertID = " + model.Settings.OnBehalfOfID.ToString());
                        }
                    }
                    newAlert.TitleColor = model.Settings.TitleColor;
                    newAlert.BodyColor = model.Settings.BodyColor;
                    newAlert.BackgroundColor = model.Settings.BackgroundColor;
                    newAlert.OnBehalfOfID = model.Settings.OnBehalfOfID;
                    newAlert.WindowPosition = (int)model.Settings.WindowPosition;
                    newAlert.WindowSize = (int)model.Settings.WindowSize;
                    // ShowQueueImage is merged into the stored style as a bit flag: the chosen
                    // AlertStyle is ORed with ShowQueueLogo and then cast to int.
                    if (model.Settings.ShowQueueImage)
                    {
                        newAlert.AlertStyle = (int)(model.Settings.AlertStyle | AlertStyle.ShowQueueLogo);
                    }
                    else
                    {
                        newAlert.AlertStyle = (int)model.Settings.AlertStyle;
                    }
                }

                db.Insert(newAlert);
                // Submitting here gives newAlert its generated AlertID, which both the content
                // rows and the delivery rows below need.
                db.SubmitChanges();

                foreach (var content in model.Contents)
                {
                    // A null title or body is stored as an empty string, not as null.
                    AlertContent contentData = new AlertContent
                    {
                        AlertID = newAlert.AlertID,
                        LanguagesID = content.LanguageID,
                        Title = content.Title ?? "",
                        Body = content.Body ?? ""
                    };

                    db.Insert(contentData);
                    
                }
                db.SubmitChanges();

                // One unlocked delivery, not marked as sent by email, is built for each entry in
                // model.Recipients, with DeliverAfter equal to the alert's StartDate.
                var deliveryRecords = model
                    .Recipients
                    .Select(recipient => new AlertDelivery
                    {
                        AlertID = newAlert.AlertID,
                        RecipientID = dbRecipients[recipient.Value],
                        DeliverAfter = deliverAfter,
                        Locked = false,
                        SentByEmail = false
                    })
                    .ToList();

                try
                {
                    // The bulk path is not followed by SubmitChanges here. Only the fallback
                    // queues the rows on the context and submits them, and that path runs only
                    // when InvalidOperationException is thrown.
                    db.BulkInsertAll(deliveryRecords);
                }
                catch (InvalidOperationException e)
                {
                    Log.Warn("Failed to add alert using bulk insert, falling back to basic insertion", e);
                    db.InsertAll(deliveryRecords.AsQueryable());
                    db.SubmitChanges();
                }
            }
        }

        /// <summary>
        /// Fetches only URI and ID pairs. When two rows share a URI, the first one returned wins
        /// and the rest are ignored.
        /// </summary>
        private static Dictionary<string, int> GetRecipients(IDataContext db)
        {
            var dbRecipients = new Dictionary<string, int>();
            foreach (var dbRecipient in db.Repository<AlertRecipient>().Select(ar => new { ar.URI, ar.AlertRecipientID }).ToList())
            {
                if (!dbRecipients.ContainsKey(dbRecipient.URI))
                {
                    dbRecipients[dbRecipient.URI] = dbRecipient.AlertRecipientID;
                }
            }

            return dbRecipients;
        }

        /// <summary>
        /// The query keeps alerts in the queue that are unexpired (expiration at or after now) and
        /// have at least one undelivered, due delivery. In memory, each alert then gives one
        /// AlertInstance per undelivered, due and unlocked delivery. Nothing is locked here. The
        /// result is keyed by recipient URI, and recipients with no instances are absent.
        /// </summary>
        public Dictionary<string, List<AlertInstance>> GetPendingAlertsByRecipient(
            int queueId)
        {
            using (var db = this.GetContext())
            {
                if (db.GetQueue(queueId) == null)
                {
                    throw new ArgumentException("No queue with id " + queueId.ToString(), "queueId");
                }
                var alerts = db.Repository<Alert>().Where(a => a.QueueID == queueId && (a.ExpirationDate == null || a.ExpirationDate.Value >= DateTime.UtcNow)
                    && a.AlertDeliveries.Any(ad => ad.DeliveryTime == null && ad.DeliverAfter <= DateTime.UtcNow));
                var queryResult = new List<AlertInstance>();
                foreach (var alert in alerts)
                {
                    // The alert filter does not look at Locked, so an alert whose due deliveries
                    // are all locked passes the query but adds no instances.
                    var r = alert.AlertDeliveries.Where(ad =>
                        !ad.DeliveryTime.HasValue &&
                        ad.DeliverAfter <= DateTime.UtcNow &&
                        !ad.Locked
                    ).Select(ad => new AlertInstance(alert, ad)).ToList();
                    queryResult.AddRange(r);
                }

                // Groups by the URI on each instance's Recipient, so one dictionary entry holds
                // all of a recipient's pending instances across alerts.
                return queryResult.GroupBy(a => a.Recipient.Uri).ToDictionary(a => a.Key, grouping => grouping.ToList());
            }
        }

        /// <summary>
        /// Each ID is looked up with its own query, unknown IDs are skipped, and all changes are
        /// committed in one SubmitChanges.
        /// </summary>
        public void LockAlerts(List<int> deliveryIds)
        {
            using (var db = this.GetContext())
            {
                foreach (var deliveryId in deliveryIds)
                {
                    var record = db.Repository<AlertDelivery>()
                        .FirstOrDefault(ad => ad.AlertDeliveryID == deliveryId);

                    if (record != null)
                    {
                        record.Locked = true;
                    }
                }

                db.SubmitChanges();
            }
        }

        // Get all recipients that have pending alerts for queue
        public List<RecipientAddress>
            GetRecipientsWithPendingAlertsForQueue(int queueId)
        {
            // The delivery filter inside SelectMany checks undelivered and unlocked but not
            // DeliverAfter. A recipient can be listed for a delivery that is not yet due if the
            // same alert has some other due delivery. Distinct makes each URI appear once, and
            // nothing is locked.
            using (var db = this.GetContext())
            {
                if (db.GetQueue(queueId) == null)
                {
                    throw new ArgumentException("No queue with id " + queueId.ToString(), "queueId");
                }
                var recipientAddresses = db
                    .Repository<Alert>()
                    .Where(a => a.QueueID == queueId && (a.ExpirationDate == null || a.ExpirationDate.Value >= DateTime.UtcNow) &&
                       a.AlertDeliveries.Any(ad => ad.DeliveryTime == null && ad.DeliverAfter <= DateTime.UtcNow))
                    .SelectMany(a => a.AlertDeliveries.Where(ad => ad.DeliveryTime == null && !ad.Locked))
                    .Select(ad => ad.AlertRecipient.URI)
                    .Distinct()
                    .Select(r => new RecipientAddress { Uri = r });
                return recipientAddresses.ToList();
            }
        }

        // Get all non-expired alerts for a particular recipient in a particular queue.
        public List<AlertInstance> GetAlertsForRecipientFromQueue(
            string recipientUri,
            int queueId)
        {
            using (var db = this.GetContext())
            {
                if (db.GetQueue(queueId) == null)
                {
                    throw new ArgumentException("No queue with id " + queueId.ToString(), "queueId");
                }
                // The expiration test sits inside the Any lambda but still refers to the alert, so
                // it acts as a plain alert-level filter.
                var alerts = db
                    .Repository<Alert>()
                    .Where(a =>
                        a.QueueID == queueId &&
                        a.AlertDeliveries.Any(ad => ad.DeliveryTime == null && ad.DeliverAfter <= DateTime.UtcNow &&
                        (a.ExpirationDate == null || a.ExpirationDate.Value >= DateTime.UtcNow) &&
                        ad.AlertRecipient.URI == recipientUri));
                var alertInstances = new List<AlertInstance>();
                foreach (var alert in alerts)
                {
                    var toReturn = alert.AlertDeliveries
                        .Where(ad => !ad.DeliveryTime.HasValue && ad.DeliverAfter <= DateTime.UtcNow &&
                        ad.AlertRecipient.URI == recipientUri && !ad.Locked)
                        .Select(ad => new AlertInstance(alert, ad)).ToList();
                    alertInstances.AddRange(toReturn);
                }

                // Returned deliveries are locked within the same call, so a second call returns
                // none of them until MarkSent or MarkFailed clears Locked. First cannot miss,
                // because each DeliveryId came from a row read through this context.
                foreach (var alertInstance in alertInstances)
                {
                    var toLock = db.Repository<AlertDelivery>()
                        .First(ad => ad.AlertDeliveryID == alertInstance.DeliveryId);
                    toLock.Locked = true;
                }

                db.SubmitChanges();
                return alertInstances;
            }
        }

        /// <summary>
        /// The delivery must match both IDs or the method throws. It is unlocked and rescheduled
        /// rather than marked delivered, so a later pending query picks it up again.
        /// </summary>
        public void MarkFailed(int alertId, int deliveryId)
        {
            using (var db = this.GetContext())
            {
                var delivery = db.Repository<AlertDelivery>()
                    .FirstOrDefault(ad => ad.AlertID == alertId && ad.AlertDeliveryID == deliveryId);
                if (delivery == null)
                {
                    throw new ArgumentException(string.Format("No AlertDelivery record with AlertId = {0} and DeliveryId = {1}", alertId, deliveryId));
                }

                delivery.Locked = false;
                // Reads the retry delay from the delivery's own queue. If no queue row is found,
                // FirstOrDefault gives 0 and the delivery is due again at once. With 300 seconds
                // it becomes due five minutes from now.
                var failedAlertRetryPeriod = db
                    .Repository<Queue>()
                    .Where(q => q.QueueID == delivery.Alert.QueueID)
                    .Select(q => q.FailedAlertRetrySeconds)
                    .FirstOrDefault();
                delivery.DeliverAfter = DateTime.UtcNow.AddSeconds(failedAlertRetryPeriod);

                db.SubmitChanges();
            }
        }

        /// <summary>
        /// The retry delay comes from the queueId argument, not from each delivery's own alert. IDs
        /// with no row are skipped, and Locked is left as it is.
        /// </summary>
        public void PostponeAlertsForOfflineRecipients(
            int queueId, IEnumerable<int> deliveryIds)
        {
            using (var db = this.GetContext())
            {
                var failedAlertRetryPeriod = db
                    .Repository<Queue>()
                    .Where(q => q.QueueID == queueId)
                    .Select(q => q.FailedAlertRetrySeconds)
                    .FirstOrDefault();

                foreach (var deliveryId in deliveryIds)
                {
                    var delivery = db.Repository<AlertDelivery>()
                        .FirstOrDefault(ad => ad.AlertDeliveryID == deliveryId);
                    if (delivery != null)
                    {
                        delivery.DeliverAfter = DateTime.UtcNow.AddSeconds(failedAlertRetryPeriod);
                        delivery.PresenceTimestamp = DateTime.UtcNow;
                        // Records the offline presence value as an int, alongside the timestamp
                        // set on the line above.
                        delivery.LastIMPresence = (int)Chime.Enums.PresenceAvailability.Offline;
                    }
                }

                db.SubmitChanges();
            }
        }

        /// <summary>
        /// A delivery can be marked sent only once. A second call throws InvalidOperationException
        /// quoting the first DeliveryTime in round-trip "O" format. Marking sent also clears
        /// Locked.
        /// </summary>
        public void MarkSent(int alertId, int deliveryId, bool byEmail = false)
        {
            using (var db = this.GetContext())
            {
                var delivery = db.Repository<AlertDelivery>()
                    .FirstOrDefault(ad => ad.AlertID == alertId && ad.AlertDeliveryID == deliveryId);
                if (delivery == null)
                {
                    throw new ArgumentException(string.Format("No AlertDelivery record with AlertId = {0} and DeliveryId = {1}", alertId, deliveryId));
                }

                if (delivery.DeliveryTime != null)
                {
                    throw new InvalidOperationException(
                        string.Format("AlertDelivery {0},{1} has already been marked delivered at {2}", alertId, deliveryId, delivery.DeliveryTime.Value.ToString("O"))
                    );
                }

                delivery.DeliveryTime = DateTime.UtcNow;
                delivery.Locked = false;
                delivery.SentByEmail = byEmail;

                db.SubmitChanges();
            }
        }

        /// <summary>
        /// Like MarkSent, a delivery can be marked viewed only once, and a repeat call throws
        /// InvalidOperationException.
        /// </summary>
        public void MarkViewed(int alertId, int deliveryId)
        {
            using (var db = this.GetContext())
            {
                var delivery = db.Repository<AlertDelivery>()
                    .FirstOrDefault(ad => ad.AlertID == alertId && ad.AlertDeliveryID == deliveryId);
                if (delivery == null)
                {
                    throw new ArgumentException(string.Format("No AlertDelivery record with AlertId = {0} and DeliveryId = {1}", alertId, deliveryId));
                }

                if (delivery.ViewedAt != null)
                {
                    throw new InvalidOperationException(
                        string.Format("AlertDelivery {0},{1} has already been marked viewed at {2}", alertId, deliveryId, delivery.ViewedAt.Value.ToString("O"))
                    );
                }

                // On a change conflict the method calls itself. That call opens a fresh context
                // and reloads the row, so if another writer has set ViewedAt meanwhile, it throws
                // the already-viewed exception instead of overwriting.
                try
                {
                    delivery.ViewedAt = DateTime.UtcNow;
                    db.SubmitChanges();
                }
                catch (ChangeConflictException)
                {
                    this.MarkViewed(alertId, deliveryId);
                }
            }
        }

        /// <summary>
        /// Stores the response enum as its integer value, replacing any earlier answer. The
        /// delivery must match both IDs.
        /// </summary>
        public void AckResponse(int alertId, int deliveryId, AlertResponseOptions response)
        {
            using (var db = this.GetContext())
            {
                var delivery = db.Repository<AlertDelivery>()
                    .FirstOrDefault(ad => ad.AlertID == alertId && ad.AlertDeliveryID == deliveryId);
                if (delivery == null)
                {
                    throw new ArgumentException(string.Format("No AlertDelivery record with AlertId = {0} and DeliveryId = {1}", alertId, deliveryId));
                }
                delivery.OptionSelected = (int)response;
                db.SubmitChanges();
            }
        }

        /// <summary>
        /// Content is checked before any context is opened: null throws ArgumentNullException and
        /// an empty list throws ArgumentException. Recipients are stored as the given string.
        /// Unlike PostAlert, titles and bodies are stored without null-to-empty conversion, and
        /// ShowQueueImage is not merged into AlertStyle.
        /// </summary>
        public int SaveTemplate(
            int queueId,
            List<AlertContentModel> content,
            bool isHighPriority,
            string recipients,
            EnhancedAlertSettings settings = null)
        {
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }

            if (content.Count == 0)
            {
                throw new ArgumentException("Cannot create alert with no content!", "content");
            }

            using (var db = this.GetContext())
            {
                if (db.GetQueue(queueId) == null)
                {
                    throw new ArgumentException("No queue with id " + queueId.ToString(), "queueId");
                }

                var template = new AlertTemplate
                {
                    QueueID = queueId,
                    Priority = isHighPriority,
                    Recipients = recipients
                };
                if (settings != null)
                {
                    template.OnBehalfOfID = settings.OnBehalfOfID;
                    template.TitleColor = settings.TitleColor;
                    template.BodyColor = settings.BodyColor;
                    template.BackgroundColor = settings.BackgroundColor;
                    template.WindowPosition = (int)settings.WindowPosition;
                    template.WindowSize = (int)settings.WindowSize;
                    template.AlertStyle = (int)settings.AlertStyle;
                }
                db.Insert(template);
                // The template must be submitted first so that AlertTemplateID exists for the
                // content rows linked to it.
                db.SubmitChanges();

                foreach (var alertContent in content)
                {
                    var contentData = new AlertContent
                    {
                        AlertTemplateID = template.AlertTemplateID,
                        LanguagesID = alertContent.LanguageID,
                        Title = alertContent.Title,
                        Body = alertContent.Body
                    };
                    db.Insert(contentData);
                }

                db.SubmitChanges();
                // Returns the generated ID, which the caller can later pass to GetAlertTemplate or
                // DeleteAlertTemplate.
                return template.AlertTemplateID;
            }
        }

        public List<AlertTemplateData> GetAlertTemplates(int queueId)
        {
            using (var db = this.GetContext())
            {
                var queue = db.GetQueue(queueId);
                if (queue == null)
                {
                    throw new ArgumentException("No queue with id " + queueId.ToString(), "queueId");
                }

                // Reads the templates through the queue's navigation property and converts them to
                // AlertTemplateData before the context is disposed.
                return queue.AlertTemplates.Select(t => new AlertTemplateData(t)).ToList();
            }
        }

        public AlertTemplateData GetAlertTemplate(int templateId)
        {
            using (var db = this.GetContext())
            {
                var template = db.Repository<AlertTemplate>()
                    .FirstOrDefault(t => t.AlertTemplateID == templateId);

                if (template == null)
                {
                    throw new ArgumentException("No alert template with id " + templateId.ToString(), "templateId");
                }

                return new AlertTemplateData(template);
            }
        }

        // alerts are returned with most recent first
        public Tuple<int, List<AlertListRecord>> GetAlerts(int queueId, int page, int pageSize)
        {
            using (var db = this.GetContext())
            {
                if (db.GetQueue(queueId) == null)
                {
                    throw new ArgumentException("No queue with id " + queueId.ToString(), "queueId");
                }
                var alertsForQueue = db.Repository<Alert>().Where(a => a.QueueID == queueId);
                // The total counts every alert in the queue whatever the page, so callers can work
                // out how many pages there are.
                var total = alertsForQueue.Count();
                var recipients = AllAlertRecipients(db);
                // ToList runs before OrderByDescending, so every alert in the queue is loaded and
                // sorted in memory.
                var sortedAlertRecords = alertsForQueue
                                        .Select(a => new AlertListRecord(a, recipients))
                                        .ToList()
                                        .OrderByDescending(a => a.CreatedAt)
                                        .AsEnumerable();
                // The page number starts at 0, and -1 for either argument returns all records. For
                // example, page 2 with pageSize 10 skips 20 records and returns the next 10.
                if (page != -1 && pageSize != -1)
                {
                    sortedAlertRecords = sortedAlertRecords.Skip(page * pageSize)
                                                .Take(pageSize);
                }
                return new Tuple<int, List<AlertListRecord>>(total, sortedAlertRecords.ToList());
            }
        }

        public QueueLoginCredentials GetLoginCredentialsForQueue(int queueId)
        {
            using (var db = this.GetContext())
            {
                var queue = db.GetQueue(queueId);

                if (queue == null)
                {
                    throw new ArgumentException("No queue with id " + queueId.ToString(), "queueId");
                }

                return new QueueLoginCredentials(queue);
            }
        }
        // Look up aliases of a queue
        public List<QueueLoginCredentials> GetAliasesFor(int id)
        {
            using (var db = this.GetContext())
            {
                // One credentials object is built per AliasDispatcher row from its channel, and
                // QueueId is set from that row. An unknown id gives an empty list, not an
                // exception.
                return db.Repository<AliasDispatcher>()
                    .Where(ad => ad.QueueID == id)
                    .Select(ad => new QueueLoginCredentials(ad.Channel) { QueueId = ad.QueueID })
                    .ToList();
            }
        }

       

        // Return the username and password (LoginCredentials) to log in and give presence for the alias.
        public QueueLoginCredentials GetAliasCredsFor(
            string uri)
        {
            using (var db = this.GetContext())
            {
                // Looks up the channel by exact URI match and throws when none exists.
                var channel = db
                    .Repository<Channel>()
                    .FirstOrDefault(c => c.URI == uri);

              
                if (channel == null)
                {
                    throw new ArgumentException("No dispatcher exists with URI " + uri, "uri");
                }

                return new QueueLoginCredentials(channel);
            }
        }

        /// <summary>
        /// Expiring the alert now and locking its undelivered deliveries keeps it out of every
        /// pending query that filters on unlocked or unexpired. An unknown ID is a no-op apart from
        /// an empty SubmitChanges.
        /// </summary>
        public void StopAlert(int alertID)
        {
            using (var db = this.GetContext())
            {
                var alert = db
                .Repository<Alert>()
                .FirstOrDefault(a => a.AlertID == alertID);
                if (alert != null)
                {
                    alert.ExpirationDate = DateTime.UtcNow;
                    foreach (var alertDelivery in alert.AlertDeliveries.Where(ad => !ad.DeliveryTime.HasValue))
                    {
                        alertDelivery.Locked = true;
                    }
                }
                db.SubmitChanges();
            }
        }

        /// <summary>
        /// Deliveries and contents are marked for deletion before the alert itself. When the alert
        /// does not exist, nothing is deleted.
        /// </summary>
        public void DeleteAlert(int alertId)
        {
            using (var db = this.GetContext())
            {
                var alert = db
                .Repository<Alert>()
                .FirstOrDefault(a => a.AlertID == alertId);

                var deliveries = db
                .Repository<AlertDelivery>()
                .Where(ad => ad.AlertID == alertId);

                if (alert != null)
                {
                    db.DeleteAll(deliveries);
                    db.DeleteAll(db.Repository<AlertContent>().Where(ac => ac.AlertID == alert.AlertID));
                    db.Delete(alert);
                }

                try
                {
                    // On the first concurrency conflict, every conflict is resolved with
                    // KeepChanges and the submit is tried once more. A failure on that second
                    // submit propagates to the caller.
                    db.SubmitChanges(ConflictMode.FailOnFirstConflict);
                }
                catch (ChangeConflictException)
                {
                    foreach (ObjectChangeConflict objectChangeConflict in db.ChangeConflicts)
                    {
                        objectChangeConflict.Resolve(RefreshMode.KeepChanges);
                    }
                    db.SubmitChanges();
                }
            }
        }

        /// <summary>
        /// Every ID's deletions are queued in one context and committed together. Deliveries for an
        /// ID are deleted even when no alert row with that ID exists.
        /// </summary>
        public void DeleteAlerts(List<int> alerts)
        {
            using (var db = this.GetContext())
            {
                alerts.ForEach(t =>
                {
                    var deliveries = db
                        .Repository<AlertDelivery>()
                        .Where(ad => ad.AlertID == t);

                    var alert = db
                    .Repository<Alert>()
                    .FirstOrDefault(a => a.AlertID == t);
                    db.DeleteAll(deliveries);
                    if (alert != null)
                    {
                        db.DeleteAll(db.Repository<AlertContent>().Where(ac => ac.AlertID == alert.AlertID));
                        db.Delete(alert);
                    }

                });
                try
                {
                    db.SubmitChanges(ConflictMode.FailOnFirstConflict);
                }
                catch (ChangeConflictException)
                {
                    foreach (ObjectChangeConflict objectChangeConflict in db.ChangeConflicts)
                    {
                        objectChangeConflict.Resolve(RefreshMode.KeepChanges);
                    }
                    db.SubmitChanges();
                }
            }
        }

        public void DeleteAlertTemplate(int alertTemplateId)
        {
            using (var db = this.GetContext())
            {
                var alertTemplate = db
                .Repository<AlertTemplate>()
                .FirstOrDefault(a => a.AlertTemplateID == alertTemplateId);
                if (alertTemplate != null)
                {
                    db.DeleteAll(db.Repository<AlertContent>().Where(ac => ac.AlertTemplateID == alertTemplate.AlertTemplateID));
                    db.Delete(alertTemplate);
                }
                db.SubmitChanges();
            }
        }


        /// <summary>
        /// Selects alerts with SendEmailOnExpiration set that expired between
        /// MaxExpiredAlertMinutes ago and now and still have an undelivered delivery. With 60, that
        /// means alerts that expired within the last hour. A missing queue gives 0, which leaves
        /// the window empty. The returned deliveries are locked before returning.
        /// </summary>
        public List<AlertInstance> GetExpiredAlerts(int queueId)
        {
            using (var db = this.GetContext())
            {
                var maxExpirableAlertAge = db
                    .Repository<Queue>()
                    .Where(q => q.QueueID == queueId)
                    .Select(q => q.MaxExpiredAlertMinutes)
                    .FirstOrDefault();
                // The negative minutes turn the queue setting into a lower bound on
                // ExpirationDate.
                var maximumAge = DateTime.UtcNow.AddMinutes(-maxExpirableAlertAge);
                var expiredAlerts = db.Repository<Alert>()
                    .Where(
                        a =>
                            a.QueueID == queueId &&
                            a.ExpirationDate <= DateTime.UtcNow &&
                            a.ExpirationDate > maximumAge &&
                            a.AlertDeliveries.Any(d => d.DeliveryTime == null) &&
                            a.SendEmailOnExpiration);
                var queryResult = new List<AlertInstance>();
                foreach (var alert in expiredAlerts)
                {
                    var r = alert.AlertDeliveries.Where(ad => !ad.DeliveryTime.HasValue && !ad.Locked)
                            .Select(ad => new AlertInstance(alert, ad))
                            .ToList();
                    queryResult.AddRange(r);
                }
                foreach (var alertInstance in queryResult)
                {
                    var toLock = db.Repository<AlertDelivery>()
                        .First(ad => ad.AlertDeliveryID == alertInstance.DeliveryId);
                    toLock.Locked = true;
                }

                db.SubmitChanges();
                return queryResult;
            }
        }

        /// <summary>
        /// Here the expiry test is strict (later than now), while the pending queries use
        /// at-or-after. StartDate must have passed, and locked deliveries still count as
        /// undelivered.
        /// </summary>
        public List<int> GetActiveAlertIds(int queueId)
        {
            using (var db = this.GetContext())
            {
                return
                    db.Repository<Alert>()
                        .Where(
                            a =>
                                a.QueueID == queueId &&
                                (a.ExpirationDate == null || a.ExpirationDate.Value > DateTime.UtcNow) &&
                                a.StartDate <= DateTime.UtcNow &&
                                a.AlertDeliveries.Any(d => d.DeliveryTime == null))
                        .ToList()
                        .Select(a => a.AlertID)
                        .ToList();
            }
        }

        /// <summary>
        /// Overwrites the presence value and timestamp on one delivery. An unknown deliveryId is
        /// silently ignored.
        /// </summary>
        public void LogRecipientPresence(
            int deliveryId,
            int presenceValue)
        {
            using (var db = this.GetContext())
            {
                var deliveryRecord = db.Repository<AlertDelivery>()
                    .FirstOrDefault(d => d.AlertDeliveryID == deliveryId);

                if (deliveryRecord != null)
                {
                    deliveryRecord.PresenceTimestamp = DateTime.UtcNow;
                    deliveryRecord.LastIMPresence = presenceValue;
                    db.SubmitChanges();
                }
            }
        }

        /// <summary>
        /// Returns false when no recipient has that URI, so the caller can tell an update from a
        /// miss.
        /// </summary>
        public bool SetDisplayName(string sipUri, string dn)
        {
            using (var db = this.GetContext())
            {
                var recipient = db
                    .Repository<AlertRecipient>()
                    .FirstOrDefault(r => r.URI == sipUri);
                if(recipient != null)
                {
                    recipient.DisplayName = dn;
                    db.SubmitChanges();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// ToList runs inside the using block, so the lazy IEnumerable type does not outlive the
        /// context.
        /// </summary>
        public IEnumerable<string> GetNullRecipientDisplayNameUris()
        {
            using (var db = this.GetContext())
            {
                return db.Repository<AlertRecipient>()
                         .Where(r => r.DisplayName == null)
                         .Select(r => r.URI)
                         .ToList();
            }
        }

        /// <summary>
        /// The delivery is searched only among this alert's own deliveries, so a delivery ID that
        /// belongs to another alert throws.
        /// </summary>
        public AlertInstance GetAlertInstance(int alertId, int deliveryId)
        {
            using (var db = this.GetContext())
            {
                var alert = db.Repository<Alert>()
                    .FirstOrDefault(a => a.AlertID == alertId);
                if (alert == null)
                {
                    throw new ArgumentException("No Alert with AlertID " + alertId.ToString());
                }
                var delivery = alert.AlertDeliveries.FirstOrDefault(ad => ad.AlertDeliveryID == deliveryId);
                if (delivery == null)
                {
                    throw new ArgumentException("No AlertDeliveryID " + deliveryId.ToString());
                }
                return new AlertInstance(alert, delivery);
            }
        }

        public AlertListRecord GetAlert(int alertId)
        {
            using (var db = this.GetContext())
            {
                var alert = db
                    .Repository<Alert>()
                    .FirstOrDefault(a => a.AlertID == alertId);

                if (alert == null)
                {
                    throw new ArgumentException("No alert with AlertId=" + alertId.ToString(), "alertId");
                }
                var recipients = AllAlertRecipients(db);
                var alertRecord = new AlertListRecord(alert, recipients);
                return alertRecord;
            }
        }

        // the queue the alert was sent in, null when there is no such alert
        public int? GetAlertQueueId(int alertId)
        {
            using (var db = this.GetContext())
            {
                // The null-conditional operator turns a missing alert into null instead of an
                // exception.
                return db.Repository<Alert>().FirstOrDefault(a => a.AlertID == alertId)?.QueueID;
            }
        }

        /// <summary>
        /// Loads every recipient row keyed by AlertRecipientID, so the record constructors can
        /// resolve RecipientIDs without extra queries. Its cost grows with the total number of
        /// recipients, not with the alert.
        /// </summary>
        private static Dictionary<int, AlertRecipient> AllAlertRecipients(IDataContext db)
        {
            return db.Repository<AlertRecipient>().ToDictionary(ar => ar.AlertRecipientID, ar => ar);
        }

        public AlertDeliveryStatRecord GetAlertDeliveryStats(int alertId)
        {
            using (var db = this.GetContext())
            {
                var alert = db
                .Repository<Alert>()
                .FirstOrDefault(a => a.AlertID == alertId);
                if (alert == null)
                {
                    throw new ArgumentException("No alert with AlertId=" + alertId.ToString(), "alertId");
                }
                var recipients = AllAlertRecipients(db);
                var deliveryRecords = db.Repository<AlertDelivery>()
                    .Where(ad => ad.AlertID == alertId)
                    .Select(ad => new AlertDeliveryRecord(ad, recipients)).ToList();
                var statRecord = new AlertDeliveryStatRecord();
                // StartDate.Value expects a non-null start date. PostAlert always sets one.
                statRecord.StartDate = alert.StartDate.Value;
                statRecord.DeliveryRecords = deliveryRecords;
                return statRecord;
            }
        }

        /// <summary>
        /// An unknown recipient URI gives an empty list rather than an exception. A queueId of zero
        /// or less means alerts from every queue that has a delivery to this recipient.
        /// </summary>
        public List<AlertListRecord> GetAlertsForGuest(string recipientUri, int queueId)
        {
            using (var db = this.GetContext())
            {
                var recipient = db.Repository<AlertRecipient>()
                    .FirstOrDefault(r => r.URI == recipientUri);
                if (recipient == null)
                {
                    return new List<AlertListRecord>();
                }
                var alerts = db
                .Repository<Alert>()
                .Where(a => a.AlertDeliveries.Any(d => d.RecipientID == recipient.AlertRecipientID));
                if (queueId > 0)
                {
                    alerts = alerts.Where(a => a.QueueID == queueId);
                }
                var recipients = AllAlertRecipients(db);
                return alerts.Select(a => new AlertListRecord(a, recipients)).ToList();
            }
        }
    }
}
