/*
 * Implements the administration data operations behind a lazily created singleton.
 * AdminData.Instance hands out one IAdminData, built on first use by the nested SQL-backed class,
 * which is the only data source the factory accepts. Most methods open their own LINQ to SQL
 * context through DataExtensions.GetContext, then query or change experts, dispatchers, licenses,
 * text resources, web clients, QnA knowledge bases or bot registrations, and dispose the context
 * before returning. Writes are staged with InsertOnSubmit, DeleteOnSubmit or property edits and
 * saved by one SubmitChanges per context, after validation checks that throw before anything is
 * staged. Many records are archived through a flag rather than deleted, and the list and unarchive
 * methods filter or flip that flag.
 */
using AdaptiveCards;
using Chime.Enums;
using SessionState = Chime.Enums.SessionState;
using Chime.Utils;
using DataLayer.Data;
using DataLayer.DTOs;
using DataLayer.DTOs.Admin;
using DataLayer.DTOs.Queue;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DataLayer
{
    /// <summary>
    /// Holds only the static Instance accessor. The class is abstract and its constructor is
    /// protected, so it cannot be created directly; the implementation is the private nested
    /// SqlAdminData.
    /// </summary>
    public abstract class AdminData
    {
        /// <summary>
        /// Selects the implementation that the Lazy factory builds. It is read once, on the first
        /// access to Instance. The shown code never assigns anything but SQL, so the factory always
        /// returns SqlAdminData.
        /// </summary>
        private static DataSourceType _dataSourceType = DataSourceType.SQL;

        /// <summary>
        /// Lazy&lt;T&gt; built with only a factory uses thread-safe execution-and-publication mode,
        /// so concurrent first callers of Instance all get the same object and the factory runs
        /// once. An unsupported data source type makes that first access throw
        /// NotSupportedException.
        /// </summary>
        private static readonly Lazy<IAdminData> Lazy = new Lazy<IAdminData>(() =>
        {
            switch (_dataSourceType)
            {
                case DataSourceType.SQL:
                    return new SqlAdminData();
                default:
                    throw new NotSupportedException("AdminData._dataSourceType = " + _dataSourceType);
            }
        });

        /// <summary>
        /// Every caller shares this one instance. SqlAdminData keeps no per-instance state, only a
        /// static logger, so shared use passes nothing between calls except what is stored in the
        /// database.
        /// </summary>
        public static IAdminData Instance => Lazy.Value;

        protected AdminData() { }

        /// <summary>
        /// The SQL implementation of IAdminData. Each data method is self-contained: it creates a
        /// context, materialises its results with ToList, First or similar before the using block
        /// ends, and disposes the context. Results therefore never depend on a live context after
        /// the method returns.
        /// </summary>
        private class SqlAdminData : IAdminData
        {
            /// <summary>
            /// One logger for the class, named after the declaring type, used by the bulk expert
            /// import, session cleanup and the QnA call.
            /// </summary>
            private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            /// <summary>
            /// Returns id/name pairs straight from the DispatcherTypes table. No ordering is
            /// applied, so the order is whatever the database yields.
            /// </summary>
            public List<KeyValuePair<int, string>> GetDispatcherTypes()
            {
                using (var db = DataExtensions.GetContext())
                {
                    // ToList runs the query inside the using block. The pairs are complete before
                    // the context is disposed.
                    return db.DispatcherTypes.Select(dt => new KeyValuePair<int, string>(dt.DispatcherTypeID, dt.Name)).ToList();
                }
            }

            /// <summary>
            /// Same pattern as GetDispatcherTypes, reading ChannelTypes ids and names unsorted.
            /// </summary>
            public List<KeyValuePair<int, string>> GetChannelTypes()
            {
                using (var db = DataExtensions.GetContext())
                {
                    return db.ChannelTypes.Select(ct => new KeyValuePair<int, string>(ct.ChannelTypesID, ct.Name)).ToList();
                }
            }

            /// <summary>
            /// Id/name pairs for every language, unsorted. GetChimeLanguages below returns a sorted
            /// and richer form of the same rows.
            /// </summary>
            public List<KeyValuePair<int, string>> GetLanguages()
            {
                using (var db = DataExtensions.GetContext())
                {
                    return db.Languages.Select(l => new KeyValuePair<int, string>(l.LanguagesID, l.Name)).ToList();
                }
            }

            /// <summary>
            /// The result always holds exactly one element, and that element is itself the list of
            /// anonymous language objects sorted by name. The RTL flag becomes a string: a row with
            /// RTL true yields TextDirection "rtl", and any other row yields "ltr". Callers read
            /// the languages from the first element.
            /// </summary>
            public List<object> GetChimeLanguages()
            {
                List<object> ret;
                using (var db = DataExtensions.GetContext())
                {
                    ret = new List<object>()
                    {
                        db.Languages.Select(l => new
                        {
                            Language = l.Name,
                            TextDirection = l.RTL ? "rtl" : "ltr",
                            LanguageID = l.LanguagesID,
                        }).OrderBy(l => l.Language).ToList()
                    };
                }
                return ret;
            }

            /// <summary>
            /// An exact name match throws InvalidOperationException before anything is inserted.
            /// Direction is compared to "rtl" after lowercasing, so "RTL" or "Rtl" set RTL true,
            /// while "ltr" or any other text sets it false. A null direction throws
            /// NullReferenceException from ToLowerInvariant before the insert is staged.
            /// </summary>
            public void CreateLanguage(string languageName, string direction)
            {
                using (var db = DataExtensions.GetContext())
                {
                    if (db.Languages.Any(l => l.Name == languageName))
                        throw new InvalidOperationException("Language already exists!");

                    var language = new Language
                    {
                        Name = languageName,
                        RTL = direction.ToLowerInvariant().Equals("rtl")
                    };

                    db.Languages.InsertOnSubmit(language);
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// An unknown id returns an empty string instead of throwing.
            /// </summary>
            public string GetLanguage(int languageID)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var lang = db.Languages.FirstOrDefault(l => l.LanguagesID == languageID);
                    return lang != null ? lang.Name : string.Empty;
                }
            }

            /// <summary>
            /// Notification ids and names in database order, with no filtering.
            /// </summary>
            public List<KeyValuePair<int, string>> GetNotifications()
            {
                using (var db = DataExtensions.GetContext())
                {
                    return db.Notifications.Select(n => new KeyValuePair<int, string>(n.NotificationID, n.Name)).ToList();
                }
            }

            /// <summary>
            /// Lists only experts that are not archived. The first ToList runs the query and builds
            /// the ExpertGridInfo objects. Sorting by lastName then happens in memory on those
            /// objects, not in the database.
            /// </summary>
            public List<ExpertGridInfo> GetExperts()
            {
                using (var db = DataExtensions.GetContext())
                {
                    return db.Experts
                        .Where(e => !e.IsArchived)
                        .Select(e => new ExpertGridInfo(e))
                        .ToList()
                        .OrderBy(s => s.lastName)
                        .ToList();
                }
            }

            /// <summary>
            /// Matches the URI exactly and includes archived experts. When nothing matches it
            /// throws ArgumentException rather than returning a sentinel id.
            /// </summary>
            public int GetExpertID(string uri)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var expertRecord = db.Experts.FirstOrDefault(e => e.URI == uri);
                    if (expertRecord == null)
                    {
                        throw new ArgumentException("Error, no matching expert found for: " + uri);
                    }

                    return expertRecord.ExpertID;
                }
            }

            /// <summary>
            /// Validation runs in a fixed order, and the first failure throws
            /// InvalidOperationException before anything is inserted. The checks are: the SIP URI
            /// is already used by an expert, then the login name is already used, then the SIP URI
            /// is already used by a channel that has a password, that is, a dispatcher.
            /// </summary>
            public void CreateExpert(CreateExpertModel model, string creatorUri)
            {
                if (model == null)
                    throw new ArgumentNullException(nameof(model));

                using (var db = DataExtensions.GetContext())
                {
                    // Lowercases the SIP URI on the caller's own model. The duplicate checks and
                    // BuildExpert all see the lowercased value, and the caller's object is changed
                    // too.
                    model.sip = model.sip.ToLowerInvariant();
                    if (db.Experts.Any(e => e.URI == model.sip))
                    {
                        // Reached only when some expert already has this URI. This second query
                        // picks the message, so an active duplicate and an archived one are
                        // reported differently.
                        if (db.Experts.Any(e => e.URI == model.sip && !e.IsArchived))
                        {
                            throw new InvalidOperationException("Expert already exists!");
                        }
                        throw new InvalidOperationException("Expert already exists and is archived");
                    }

                    // Check for another expert with the same loginname
                    if (db.Experts.Any(e => e.LoginName == model.loginName.ToLowerInvariant()))
                    {
                        // The login name is lowercased for this comparison. Stored login names are
                        // compared exactly as they are in the table.
                        throw new InvalidOperationException("An expert with this Login Name already exists");
                    }

                    // Check for dispatcher with the same SIP
                    if (db.Channels.Any(c => c.URI == model.sip && c.Password != null))
                    {
                        throw new InvalidOperationException("This account is already being used as a dispatcher!");
                    }

                    // BuildExpert is handed the same open context, so anything it stages there is
                    // written by the SubmitChanges below together with the new expert.
                    var expert = model.BuildExpert(db);

                    db.Experts.InsertOnSubmit(expert);
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Finds the expert by GUID, not by numeric id, and throws when it is missing. The
            /// login-name check excludes the expert being edited, so keeping your own login name
            /// passes, while taking another expert's name throws. model.UpdateExpert writes the
            /// changes onto the tracked entity, and SubmitChanges saves them.
            /// </summary>
            public void UpdateExpert(CreateExpertModel model, string updaterUri)
            {
                if (model == null)
                    throw new ArgumentNullException(nameof(model));

                using (var db = DataExtensions.GetContext())
                {
                    var expert = db.Experts.FirstOrDefault(e => e.GUID == model.Guid);
                    if (expert == null)
                    {
                        throw new InvalidOperationException("No matching expert found!");
                    }

                    // Check for another expert with the same loginname
                    if (db.Experts.Any(e => e.LoginName == model.loginName.ToLowerInvariant() && e.GUID != model.Guid))
                    {
                        throw new InvalidOperationException("An expert with this Login Name already exists");
                    }

                    model.UpdateExpert(expert,updaterUri,db);
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Throws ArgumentException naming id when nothing matches. Archived experts are
            /// returned like any other.
            /// </summary>
            public ExpertModalInfo GetExpert(int id)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var expert = db.Experts.FirstOrDefault(e => e.ExpertID == id);
                    if (expert == null)
                    {
                        throw new ArgumentException("Error, no matching expert found!", nameof(id));
                    }

                    var modalInfo = new ExpertModalInfo(expert);
                    return modalInfo;
                }
            }

            /// <summary>
            /// Archiving also archives the expert's queue memberships. Each QueueExpert that is not
            /// yet archived gets the flag and the current UTC time as its removal time. All of this
            /// is saved in the same SubmitChanges as the expert's own flag. Memberships that were
            /// already archived keep their earlier timestamp.
            /// </summary>
            public void ArchiveExpert(int expertId)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var expert = db.Experts.FirstOrDefault(e => e.ExpertID == expertId);

                    if (expert == null)
                    {
                        throw new ArgumentException("No matching expert found!", nameof(expertId));
                    }

                    expert.IsArchived = true;

                    foreach (var queueExpert in expert.QueueExperts.Where(qe => !qe.IsArchived))
                    {
                        queueExpert.IsArchived = true;
                        queueExpert.RemovedTimestamp = DateTime.UtcNow;
                    }

                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Bulk import. expertData maps each account key to a dictionary of that account's
            /// properties, keyed by NameProperty display names; commonProps supplies the settings
            /// shared by the whole group. Entries with no SIP URI, or a blank one, are skipped and
            /// collected for the report. Entries whose SIP URI already belongs to an expert are
            /// skipped without being reported. All new experts are saved by one SubmitChanges at
            /// the end, which LINQ to SQL runs in a transaction, so a failure there saves none of
            /// them.
            /// </summary>
            public string CreateExperts(CreateExpertGroupModel commonProps, Dictionary<string, Dictionary<string, string>> expertData)
            {
                if (commonProps == null)
                    throw new ArgumentNullException(nameof(commonProps));

                if (expertData == null)
                    throw new ArgumentNullException(nameof(expertData));

                using (var db = DataExtensions.GetContext())
                {
                    var sb = new StringBuilder(); //this is a list of users who are not AD enabled, these users will not be imported, notify the admin after all users have been processed
                    var failremoteuri = false; // notify the admin if any users aren't AD enabled
                    var failcount = 0;

                    foreach (var expert in expertData.Keys)
                    {
                        //This is where we check if the account is enabled/ exists, before adding it to the db.
                        if (!expertData[expert].ContainsKey(NameProperty.SipUri.Display) || // no sipuri
                            string.IsNullOrEmpty(expertData[expert][NameProperty.SipUri.Display])) //blank sipuri
                        {
                            //user does not exist, or is not Lync enabled in AD.  Notify the admin that some users will not be imported
                            sb.AppendLine(expert);
                            failremoteuri = true;
                            failcount++;
                            Log.DebugFormat("User {0} is not enabled for Lync, and cannot be an expert.", expert);
                        }
                        else
                        {
                            // if there is no FirstName, set it to blank
                            if (!expertData[expert].ContainsKey(NameProperty.FirstName.Display) ||
                                expertData[expert][NameProperty.FirstName.Display] == null)
                            {
                                // The input dictionaries are changed in place. A missing
                                // first-name key is added with an empty string, and a null value
                                // is replaced by one, so the CreateExpert call below always finds
                                // a non-null first name.
                                if (!expertData[expert].ContainsKey(NameProperty.FirstName.Display))
                                {
                                    expertData[expert].Add(NameProperty.FirstName.Display, "");
                                }
                                else
                                {
                                    expertData[expert][NameProperty.FirstName.Display] = "";
                                }
                            }

                            // if there is no LastName, set it to blank
                            if (!expertData[expert].ContainsKey(NameProperty.LastName.Display) ||
                                expertData[expert][NameProperty.LastName.Display] == null)
                            {
                                // Same normalisation for the last name: a missing key is added and
                                // a null value replaced, both with an empty string.
                                if (!expertData[expert].ContainsKey(NameProperty.LastName.Display))
                                {
                                    expertData[expert].Add(NameProperty.LastName.Display, "");
                                }
                                else
                                {
                                    expertData[expert][NameProperty.LastName.Display] = "";
                                }
                            }

                            // make sure the target account is not in the experts table
                            if (!db.Experts.Any(e => e.URI == expertData[expert][NameProperty.SipUri.Display]))
                            {
                                // commonProps.CreateExpert builds the entity from this entry's
                                // properties plus the group settings, using the same context. The
                                // insert is only staged here and is saved after the loop.
                                var newExpert = commonProps.CreateExpert(expertData[expert], db);
                                db.Experts.InsertOnSubmit(newExpert);
                            }
                        }
                    }

                    // Finally, save everything...
                    db.SubmitChanges();

                    // Notify admin if any failures occurred:
                    if (failremoteuri)
                    {
                        // By this point the valid experts are already saved, so the message
                        // reports a partial import. For example, three entries of which one lacks
                        // a SIP URI give "1 experts are not enabled..." followed by that account
                        // key on its own line.
                        Log.Error(sb);
                        return $"Not all users in group were added!{Environment.NewLine} {failcount} experts are not enabled for Skype for Business:{Environment.NewLine} {sb}";
                    }
                }
                // null means no entry was skipped for a missing SIP URI. Entries skipped because
                // the expert already exists do not affect it.
                return null;
            }

            /// <summary>
            /// A dispatcher is a channel with both ServerFQDN and Password set; other channels and
            /// archived ones are left out. Queue names for alias dispatchers are then filled in
            /// from the alias rows, taking the first row per dispatcher id. Dispatchers with no
            /// alias row keep whatever QueueName the DTO constructor set.
            /// </summary>
            public List<DispatcherGridInfo> GetDispatchers()
            {
                using (var db = DataExtensions.GetContext())
                {
                    var results =
                        db.Channels.Where(c => c.ServerFQDN != null && c.Password != null)
                          .Where(a => !a.IsArchived)
                          .Select(d => new DispatcherGridInfo(d))
                          .ToList();

                    // Loads every alias row once and matches them in memory, so the names cost one
                    // query rather than one per dispatcher.
                    var adQueues = db.AliasDispatchers.Select(ad => new {QueueName = ad.Queue.Name, ad.DispatcherID}).ToList();
                    foreach (var dispatcherGridInfo in results)
                    {
                        var adQueue = adQueues.FirstOrDefault(a => a.DispatcherID == dispatcherGridInfo.id);
                        if (adQueue != null)
                        {
                            dispatcherGridInfo.QueueName = adQueue.QueueName;
                        }
                    }

                    return results;
                }
            }

            /// <summary>
            /// Looks up any channel by id, with no dispatcher or archive filter. When an alias row
            /// names this channel, its queue is attached as Queue.
            /// </summary>
            public DispatcherModalInfo GetDispatcher(int id)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var channel = db.Channels.FirstOrDefault(c => c.ChannelID == id);

                    if (channel == null)
                    {
                        throw new ArgumentException("No dispatcher with ID " + id + " found!", nameof(id));
                    }

                    var ret = new DispatcherModalInfo(channel);

                    var aliasDispatcher = db.AliasDispatchers.FirstOrDefault(ad => ad.DispatcherID == id);
                    if (aliasDispatcher != null)
                    {
                        ret.Queue = new QueueNameId(aliasDispatcher.Queue);
                    }

                    return ret;
                }
            }

            /// <summary>
            /// Here id is a queue id. The method returns the channels registered as aliases for
            /// that queue, each wrapped in a DispatcherModalInfo.
            /// </summary>
            public List<DispatcherModalInfo> GetAliases(int id)
            {
                using (var db = DataExtensions.GetContext())
                {
                    return db.AliasDispatchers.Where(ad => ad.QueueID == id).Select(ad => new DispatcherModalInfo(ad.Channel)).ToList();
                }
            }

            /// <summary>
            /// Finds the channel by exact SIP URI and throws ArgumentException when none matches.
            /// It returns the stored password after passing it through SimplerAES.TryDecrypt, with
            /// null as the second argument.
            /// </summary>
            public string GetDispatcherPassword(string sip)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var crypt = new SimplerAES();

                    var dispatcher = db.Channels.FirstOrDefault(c => c.URI == sip);
                    if (dispatcher == null)
                    {
                        throw new ArgumentException("No dispatcher with SIPURI " + sip + " found!", nameof(sip));
                    }

                    return crypt.TryDecrypt(dispatcher.Password, null);
                }
            }

            /// <summary>
            /// Checks that the channel exists and that the server address contains no '@' before
            /// changing anything; model.Update then writes the fields. When the model's email is
            /// null or empty, the queue whose ChannelsID equals this channel id has
            /// UseQueueEmailAddress switched off. That change is saved in the same SubmitChanges.
            /// </summary>
            public void UpdateDispatcher(UpdateDispatcherModel model)
            {
                if (model == null)
                    throw new ArgumentNullException(nameof(model));

                using (var db = DataExtensions.GetContext())
                {
                    if (!db.Channels.Any(c => c.ChannelID == model.id))
                    {
                        throw new ArgumentException("Dispatcher does not exist!", nameof(model));
                    }

                    // A '@' marks an address in user@host form rather than a host name. For
                    // example, "pool@example" is rejected while "pool.example.local" passes.
                    if (model.server.Contains('@'))
                        throw new ArgumentOutOfRangeException(nameof(model), model.server, "Bad server uri - Be sure to use dots (.) not @ for Lync server/pool url");

                    // The Any check above proved the row exists, so First cannot throw here.
                    var channel = db.Channels.First(c => c.ChannelID == model.id);

                    model.Update(channel);

                    // if no email, don't use it
                    if (String.IsNullOrEmpty(model.email))
                    {
                        var queue = db.Queues.FirstOrDefault(q => q.ChannelsID == model.id);
                        if (queue != null)
                        {
                            queue.UseQueueEmailAddress = false;
                        }
                    }

                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// An existing channel with the same SIP URI blocks creation. The message depends on
            /// its state, checked in this order: archived first; then a channel with neither
            /// password nor server FQDN, which is an agent account; otherwise an active dispatcher.
            /// The '@' check on the server address runs only once the SIP URI is known to be free.
            /// </summary>
            public void CreateDispatcher(CreateDispatcherModel model)
            {
                if (model == null)
                    throw new ArgumentNullException(nameof(model));

                using (var db = DataExtensions.GetContext())
                {
                    var channel = db.Channels.FirstOrDefault(c => c.URI == model.sip);
                    if (channel != null)
                    {
                        if (channel.IsArchived)
                        {
                            throw new ArgumentException("This dispatcher account has been archived - " + channel.ChannelID);
                        }

                        if (channel.Password == null && channel.ServerFQDN == null)
                        {
                            throw new ArgumentException("This account is already in use as an agent!");
                        }

                        throw new ArgumentException("Dispatcher already exists!");
                    }

                    if (model.server.Contains('@'))
                        throw new ArgumentOutOfRangeException(nameof(model), model.server, "Bad server uri - Be sure to use dots (.) not @ for Lync server/pool url");

                    // The model builds the channel entity; this method only inserts and saves it.
                    var newDispatcher = model.CreateDispatcher();
                    db.Channels.InsertOnSubmit(newDispatcher);
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Refuses to archive a channel that any queue still references. The
            /// InvalidOperationException message lists those queue names with HTML strong tags
            /// around them. An unknown id throws ArgumentException.
            /// </summary>
            public void ArchiveDispatcher(int dispatcherId)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var channel = db.Channels.FirstOrDefault(c => c.ChannelID == dispatcherId);
                    if (channel == null)
                    {
                        throw new ArgumentException("No matching dispatcher found for " + dispatcherId, nameof(dispatcherId));
                    }
                    if (channel.Queues.Any())
                    {
                        throw new InvalidOperationException(
                            channel.Queues.ToList().Select(q => q.Name).Aggregate("This dispatcher is currently assigned to the queue: <strong>",
                                (current, queueName) => current + queueName + "</strong>"));
                    }

                    channel.IsArchived = true;
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// One grid row per license, whether or not a queue uses it.
            /// </summary>
            public List<LicenseGridData> GetLicenseGridData()
            {
                using (var db = DataExtensions.GetContext())
                {
                    var res = db.Licenses.Select(l => new LicenseGridData(l)).ToList();
                    return res;
                }
            }

            /// <summary>
            /// A license is free when no queue references it, which the query tests with
            /// Queues.Count == 0.
            /// </summary>
            public List<QueueLicense> GetFreeLicenses()
            {
                using (var db = DataExtensions.GetContext())
                {
                    var res = db.Licenses.Where(l => l.Queues.Count == 0).Select(l => new QueueLicense(l.Key, l.LicenseID)).ToList();
                    return res;
                }
            }

            /// <summary>
            /// Reads every stored key into memory and compares with ==, so the duplicate test is an
            /// exact, case-sensitive match. A new key equal to this license's current key also
            /// counts as a duplicate. Both failures throw before any change is made.
            /// </summary>
            public void UpgradeLicense(int licID, string newKey)
            {
                using (var db = DataExtensions.GetContext())
                {
                    if (db.Licenses.Select(l => l.Key).ToList().Any(l => l == newKey))
                        throw new InvalidOperationException("License key " + newKey + " has already been registered");

                    var license = db.Licenses.FirstOrDefault(l => l.LicenseID == licID);
                    if (license == null)
                        throw new ArgumentException("No matching license exists to upgrade", nameof(licID));

                    license.Key = newKey;

                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Each key is compared by its ToString form against the keys stored before this call.
            /// Matches are reported and skipped, and the rest are inserted. One SubmitChanges saves
            /// all the inserts even when some keys were rejected. The result is null when none were
            /// rejected, otherwise one "Key ... has already been added" line per rejected key.
            /// </summary>
            public string AddLicenses(IEnumerable<LicenseKey> licenseKeys)
            {
                if (licenseKeys == null)
                    throw new ArgumentNullException(nameof(licenseKeys));

                using (var db = DataExtensions.GetContext())
                {
                    var existingLics = db.Licenses.Select(l => l.Key).ToList();
                    var errors = new StringBuilder();
                    foreach (var licenseKey in licenseKeys)
                    {
                        if (existingLics.Contains(licenseKey.ToString()))
                        {
                            errors.AppendLine("Key " + licenseKey + " has already been added");
                            continue;
                        }

                        db.Licenses.InsertOnSubmit(new License {Key = licenseKey.ToString()});
                    }

                    db.SubmitChanges();
                    return errors.Length == 0 ? null : errors.ToString();
                }
            }

            /// <summary>
            /// One grid row per text resource set, with no filtering.
            /// </summary>
            public List<TextResourceGridInfo> GetTextResourceGridInfo()
            {
                using (var db = DataExtensions.GetContext())
                {
                    var ret = db.TextResourceSets.Select(tr => new TextResourceGridInfo(tr)).ToList();
                    return ret;
                }
            }

            /// <summary>
            /// Throws ArgumentException for an unknown id, unlike the by-name overload below, which
            /// returns null.
            /// </summary>
            public TextResourceDetails GetTextResource(int id)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var res = db.TextResourceSets.FirstOrDefault(t => t.Id == id);

                    if (res == null)
                    {
                        throw new ArgumentException("No text resource with id " + id + " found!", nameof(id));
                    }

                    var ret = new TextResourceDetails(res);

                    return ret;
                }
            }

            /// <summary>
            /// Returns null when no set has this exact name, so callers can test for a name without
            /// catching an exception.
            /// </summary>
            public TextResourceDetails GetTextResource(string name)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var res = db.TextResourceSets.FirstOrDefault(t => t.Name == name);
                    if (res == null)
                    {
                        return null;
                    }

                    var ret = new TextResourceDetails(res);

                    return ret;
                }
            }

            /// <summary>
            /// Names must be unique. An exact match throws ArgumentException before the model
            /// builds the entity.
            /// </summary>
            public void CreateTextResource(TextResourceDetails model)
            {
                if (model == null)
                    throw new ArgumentNullException(nameof(model));

                using (var db = DataExtensions.GetContext())
                {
                    if (db.TextResourceSets.Any(tr => tr.Name == model.name))
                        throw new ArgumentException("The text resource name already exists!", nameof(model));

                    var res = model.CreateTextResource();
                    db.TextResourceSets.InsertOnSubmit(res);
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Checks existence by id, then loads the row with First, which cannot fail after that
            /// check. model.Update writes onto the tracked entity before the save.
            /// </summary>
            public void UpdateTextResource(TextResourceDetails model)
            {
                using (var db = DataExtensions.GetContext())
                {
                    if (!db.TextResourceSets.Any(tr => tr.Id == model.id))
                        throw new ArgumentException("The text resource name does not exist!", nameof(model));

                    var resource = db.TextResourceSets.First(tr => tr.Id == model.id);
                    model.Update(resource);

                    db.SubmitChanges();
                }
            }

            public void DeleteTextResource(int id)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var res = db.TextResourceSets.FirstOrDefault(tr => tr.Id == id);
                    if (res == null)
                        throw new ArgumentException("No matching text resource found!", nameof(id));
                    // The set with id 1 can never be deleted. This check runs after the lookup, so
                    // a missing id 1 is reported as not found rather than as protected.
                    if (res.Id == 1)
                    {
                        throw new InvalidOperationException("Cannot delete default text resource");
                    }
                    db.TextResourceSets.DeleteOnSubmit(res);
                    db.SubmitChanges();
                }
            }

            public List<ArchivedQueue> GetArchivedQueues()
            {
                using (var db = DataExtensions.GetContext())
                {
                    // Archived queues only, each wrapped in an ArchivedQueue.
                    return db.Queues.Where(q => q.IsArchived).Select(q => new ArchivedQueue(q)).ToList();
                }
            }

            public List<ArchivedExpert> GetArchivedExperts()
            {
                using (var db = DataExtensions.GetContext())
                {
                    // Archived experts only, the counterpart of the non-archived list in
                    // GetExperts.
                    return db.Experts.Where(e => e.IsArchived).Select(d => new ArchivedExpert(d)).ToList();
                }
            }

            /// <summary>
            /// Uses the same dispatcher test as GetDispatchers but keeps only archived channels.
            /// Alias queue names are not filled in here.
            /// </summary>
            public List<DispatcherGridInfo> GetArchivedDispatchers()
            {
                using (var db = DataExtensions.GetContext())
                {
                    return
                        db.Channels.Where(c => c.ServerFQDN != null && c.Password != null && c.IsArchived).Select(d => new DispatcherGridInfo(d)).ToList();
                }
            }

            /// <summary>
            /// Restores an archived queue but leaves it disabled, so it must be enabled separately.
            /// The lookup goes through the context's GetQueue helper, and an unknown id throws
            /// ArgumentException.
            /// </summary>
            public void UnArchiveQueue(int id)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var queue = db.GetQueue(id);

                    if (queue == null)
                    {
                        throw new ArgumentException("No queue with id " + id + " found", nameof(id));
                    }

                    queue.IsArchived = false;
                    queue.IsEnabled = false;

                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Only clears the expert's own flag. Queue memberships that ArchiveExpert archived
            /// stay archived.
            /// </summary>
            public void UnArchiveExpert(int id)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var expert = db.Experts.FirstOrDefault(e => e.ExpertID == id);
                    if (expert == null)
                    {
                        throw new ArgumentException("No matching expert found!", nameof(id));
                    }

                    expert.IsArchived = false;
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Clears the archive flag on any channel with this id, without checking that it is a
            /// dispatcher.
            /// </summary>
            public void UnArchiveDispatcher(int id)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var channel = db.Channels.FirstOrDefault(c => c.ChannelID == id);
                    if (channel == null)
                    {
                        throw new ArgumentException("No matching dispatcher found!", nameof(id));
                    }
                    channel.IsArchived = false;
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Builds one list entry per web client. The projection calls
            /// GetQueuesAssignedToWebClient for each row; LINQ to SQL runs that call on the client
            /// after fetching the row, and each call opens its own context. PageTitle is not part
            /// of this list model.
            /// </summary>
            public List<WebClientListModel> GetWebClientModels()
            {
                using (var db = DataExtensions.GetContext())
                {
                    return new List<WebClientListModel>(db.WebClients.Select(wc => new WebClientListModel()
                    {
                        WebClientID = wc.WebClientID,
                        Name = wc.Name,
                        CustomCSS = wc.CustomCSS,
                        UsePrechatForm = wc.UsePrechatForm,
                        CustomForm = wc.CustomForm,
                        UseCustomForm = wc.UseCustomForm,
                        ValidateForm = wc.ValidateForm,
                        EnableFileUpload = wc.EnableFileUpload,
                        EnableSeekerRating = wc.EnableSeekerRating,
                        AuthenticateSeeker = wc.AuthenticateSeeker,
                        ShowOutages = wc.ShowOutages,
                        ShowQueueImage = wc.ShowQueueImage,
                        ShowAgentImage = wc.ShowAgentImage,
                        Logo = wc.Logo,
                        QueueList = GetQueuesAssignedToWebClient(wc.WebClientID),
                        SoundEnabledByDefault = wc.SoundEnabledByDefault,
                        StartChatAutomatically = wc.StartChatAutomatically,
                        ShowQnA = wc.ShowQnA
                    }));
                }
            }

            /// <summary>
            /// Returns null when the id is unknown. A null PageTitle in the database is shown as
            /// "Chime Web Client", the same default that CreateWebClientModel stores.
            /// </summary>
            public WebClientModel GetWebClientModel(int id)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var wcm = db.WebClients.Where(w => w.WebClientID == id).Select(wc => new WebClientModel()
                    {
                        WebClientID = wc.WebClientID,
                        Name = wc.Name,
                        CustomCSS = wc.CustomCSS,
                        UsePrechatForm = wc.UsePrechatForm,
                        CustomForm = wc.CustomForm,
                        UseCustomForm = wc.UseCustomForm,
                        ValidateForm = wc.ValidateForm,
                        EnableFileUpload = wc.EnableFileUpload,
                        EnableSeekerRating = wc.EnableSeekerRating,
                        AuthenticateSeeker = wc.AuthenticateSeeker,
                        ShowOutages = wc.ShowOutages,
                        ShowQueueImage = wc.ShowQueueImage,
                        ShowAgentImage = wc.ShowAgentImage,
                        Logo = wc.Logo,
                        PageTitle = wc.PageTitle ?? "Chime Web Client",
                        SoundEnabledByDefault = wc.SoundEnabledByDefault,
                        StartChatAutomatically = wc.StartChatAutomatically,
                        ShowQnA = wc.ShowQnA
                    }).FirstOrDefault();
                    return wcm;
                }
            }

            /// <summary>
            /// Reads the queue ids joined to the web client, then looks up each queue's name with a
            /// separate query. A join whose queue row is missing adds a null entry, so the list has
            /// one entry per join row and can contain nulls.
            /// </summary>
            public List<String> GetQueuesAssignedToWebClient(int webclientID)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var ids = db.WebClientJoins.Where(wc=>wc.WebClientID == webclientID).Select(q=>q.QueueID).ToList();
                    var names = new List<string>();
                    names.AddRange(ids.Select(id =>
                    {
                        var oq = db.Queues.FirstOrDefault(q => q.QueueID == id);
                        if (oq == null) return null;
                        return oq.Name;
                    }));
                    return names;
                }
            }

            /// <summary>
            /// The duplicate-name check runs before the empty-name check. Null CSS and a null
            /// custom form become empty strings, a null logo becomes an empty byte array, and a
            /// null page title becomes "Chime Web Client". Those columns therefore always get a
            /// value even when the model leaves them out.
            /// </summary>
            public void CreateWebClientModel(CreateWebClientModel model)
            {
                if (model == null)
                    throw new ArgumentNullException(nameof(model));

                using (var db = DataExtensions.GetContext())
                {
                    if (db.WebClients.Any(wc => wc.Name == model.Name))
                        throw new InvalidOperationException("A web client with this name already exists!");

                    if (String.IsNullOrEmpty(model.Name))
                        throw new ArgumentException("Please include a name for the custom webclient");

                    var res = new WebClient()
                    {
                        AuthenticateSeeker = model.AuthenticateSeeker,
                        CustomCSS = model.CustomCSS ?? "",
                        CustomForm = model.CustomForm ?? "",
                        EnableFileUpload = model.EnableFileUpload,
                        EnableSeekerRating = model.EnableSeekerRating,
                        Logo = model.Logo ?? new byte[0],
                        Name = model.Name,
                        ShowAgentImage = model.ShowAgentImage,
                        ShowOutages = model.ShowOutages,
                        ShowQueueImage = model.ShowQueueImage,
                        UseCustomForm = model.UseCustomForm,
                        UsePrechatForm = model.UsePrechatForm,
                        ValidateForm = model.ValidateForm,
                        PageTitle = model.PageTitle ?? "Chime Web Client",
                        SoundEnabledByDefault = model.SoundEnabledByDefault,
                        StartChatAutomatically =  model.StartChatAutomatically,
                        ShowQnA = model.ShowQnA
                        
                    };

                    db.WebClients.InsertOnSubmit(res);
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Overwrites every setting from the model, except that a null Logo keeps the stored
            /// image. Other null values, such as PageTitle or CustomCSS, are written as null.
            /// GetWebClientModel later shows the default title for a null PageTitle.
            /// </summary>
            public void UpdateWebClientModel(WebClientModel model)
            {
                if (model == null)
                    throw new ArgumentNullException(nameof(model));

                using (var db = DataExtensions.GetContext())
                {
                    if (!db.WebClients.Any(wc => wc.WebClientID == model.WebClientID))
                        throw new ArgumentException("This web client name does not exist!", nameof(model));

                    var webclient = db.WebClients.First(wc => wc.WebClientID == model.WebClientID);

                    webclient.Name = model.Name;
                    webclient.Logo = model.Logo ?? webclient.Logo;
                    webclient.CustomCSS = model.CustomCSS;
                    webclient.UsePrechatForm = model.UsePrechatForm;
                    webclient.CustomForm = model.CustomForm;
                    webclient.UseCustomForm = model.UseCustomForm;
                    webclient.ValidateForm = model.ValidateForm;
                    webclient.EnableFileUpload = model.EnableFileUpload;
                    webclient.EnableSeekerRating = model.EnableSeekerRating;
                    webclient.AuthenticateSeeker = model.AuthenticateSeeker;
                    webclient.ShowOutages = model.ShowOutages;
                    webclient.ShowQueueImage = model.ShowQueueImage;
                    webclient.ShowAgentImage = model.ShowAgentImage;
                    webclient.PageTitle = model.PageTitle;
                    webclient.SoundEnabledByDefault = model.SoundEnabledByDefault;
                    webclient.StartChatAutomatically = model.StartChatAutomatically;
                    webclient.ShowQnA = model.ShowQnA;

                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Web client 1 is the fallback that GetWebClientForQueue returns, and it can never be
            /// deleted. The id check comes first, so it throws even if that row does not exist. A
            /// client still joined to queues cannot be deleted either.
            /// </summary>
            public void DeleteWebClientModel(int id)
            {
                using (var db = DataExtensions.GetContext())
                {
                    if (id == 1)
                    {
                        throw new InvalidOperationException("Cannot delete the default web client");
                    }

                    if (!db.WebClients.Any(wc => wc.WebClientID == id))
                        throw new ArgumentException("This web client does not exist!", nameof(id));

                    var webclient = db.WebClients.First(wc => wc.WebClientID == id);
                    if (webclient.WebClientJoins.Any())
                    {
                        // The Any check above guarantees at least one join, so the Aggregate
                        // without a seed has an element to start from. The queue names are joined
                        // with no separator between them.
                        throw new InvalidOperationException("This webclient is assigned to the queue(s): " +
                                                            webclient.WebClientJoins.ToList().Select(wqj => wqj.Queue.Name).ToList().Aggregate((s, s1) => s + s1) + "<br/>Please assign a different webclient to these queues before deleting this webclient.");
                    }

                    db.WebClients.DeleteOnSubmit(webclient);
                    db.SubmitChanges();
                }
            }
            /// <summary>
            /// A queue with no join row falls back to web client 1. If a queue has several joins,
            /// the first row returned wins.
            /// </summary>
            public int GetWebClientForQueue(int queueID)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var q = db.WebClientJoins.FirstOrDefault(w => w.QueueID == queueID);
                    return q != null ? q.WebClientID : 1;
                }
            }

            /// <summary>
            /// Returns the stored logo, or null when the web client does not exist.
            /// </summary>
            public Binary GetWebClientImage(int webclientID)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var wc = db.WebClients.FirstOrDefault(w => w.WebClientID == webclientID);
                    return wc != null ? wc.Logo : null;
                }
            }

            /// <summary>
            /// Permanent deletion is refused for any expert that has a queue membership, archived
            /// or not. The expert's BestMatchJoins rows are deleted in the same SubmitChanges as
            /// the expert itself.
            /// </summary>
            public void HardDeleteExpert(int expertId)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var expert = db.Experts.FirstOrDefault(e => e.ExpertID == expertId);
                    if (expert == null)
                    {
                        throw new ArgumentException("No expert with ExpertID " + expertId, nameof(expertId));
                    }
                    if (expert.QueueExperts.Any())
                    {
                        throw new InvalidOperationException("Cannot delete an expert after it has been assigned to a queue");
                    }



                    db.Experts.DeleteOnSubmit(expert);
                    db.BestMatchJoins.DeleteAllOnSubmit(expert.BestMatchJoins);

                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Deletion requires the channel to be archived and referenced by no queue. Either
            /// failure gives the same message.
            /// </summary>
            public void HardDeleteDispatcher(int channelId)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var dispatcher = db.Channels.FirstOrDefault(c => c.ChannelID == channelId);
                    if (dispatcher == null)
                    {
                        throw new ArgumentException("No dispatcher with ChannelID " + channelId, nameof(channelId));
                    }
                    if (!dispatcher.IsArchived || dispatcher.Queues.Any())
                    {
                        throw new InvalidOperationException("A dispatcher must be archived before it can be deleted");
                    }
                    db.Channels.DeleteOnSubmit(dispatcher);
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Finds sessions that started before dateFilter but still have seeker status Waiting
            /// or Connected, and moves each one to InvalidState. A queueId of zero or less covers
            /// all queues; a positive one narrows the list in memory after the database query. The
            /// method logs and returns a summary: "No old sessions found" when nothing matched,
            /// otherwise a count line followed by one tab-indented line per session.
            /// </summary>
            public string ClearOldSessions(int queueId, DateTime dateFilter)
            {
                var mssg = "";
                using (var db = DataExtensions.GetContext())
                {
                    var spuriousSessions =
                    db.Sessions.Where(s => s.SessionStartTime < dateFilter && (s.SeekerStatus == (int)SessionState.Waiting || s.SeekerStatus == (int)SessionState.Connected)).ToList();

                    if (queueId > 0)
                    {
                        spuriousSessions = spuriousSessions.Where(s => s.QueueID == queueId).ToList();
                    }

                    var sb = new StringBuilder();
                    if (!spuriousSessions.Any())
                    {
                        mssg = "No old sessions found";
                    }
                    else
                    {
                        sb.AppendLine(string.Format("Closing {0} spurious old active sessions:", spuriousSessions.Count));
                        foreach (var ss in spuriousSessions)
                        {
                            // Writes the summary line before SetState runs, so it records the
                            // state the session was stuck in, shown by its SessionState name.
                            sb.AppendLine(string.Format("\tSession {0} started: {1} state: {2}", ss.SessionID, ss.SessionStartTime, (SessionState)ss.SeekerStatus));
                            ss.SetState((int)SessionState.InvalidState);
                        }
                        // Reached only when at least one session was changed, so an empty result
                        // performs no save.
                        db.SubmitChanges();
                        mssg = sb.ToString();
                    }

                    Log.Debug(mssg);
                }

                return mssg;
            }

            /// <summary>
            /// Copies the fields into a new entity instead of inserting the caller's object, and
            /// sets CreatedUTC to the current UTC time. Any Id or CreatedUTC on the argument is
            /// ignored.
            /// </summary>
            public void CreateKnowledgeBase(QnAKnowledgeBase kb)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var knowledgeBase = new QnAKnowledgeBase
                    {
                        KnowledgeBaseName = kb.KnowledgeBaseName,
                        KnowledgeBaseId = kb.KnowledgeBaseId,
                        HostUrl = kb.HostUrl,
                        EndpointKey = kb.EndpointKey,
                        DisplayName = kb.DisplayName,
                        Description = kb.Description,
                        IsArchived = kb.IsArchived,
                        CreatedUTC = DateTime.UtcNow
                    };

                    db.QnAKnowledgeBases.InsertOnSubmit(knowledgeBase);
                    db.SubmitChanges();
                }
            }

            public List<QnAKnowledgeBaseInfo> GetQnAKnowledgeBases()
            {
                using (var db = DataExtensions.GetContext())
                {
                    // All knowledge bases, archived ones included, since IsArchived is not
                    // filtered.
                    return db.QnAKnowledgeBases.Select(kb => new QnAKnowledgeBaseInfo(kb)).ToList();
                }
            }
            
            public QnAKnowledgeBaseInfo GetQnAKnowledgeBase(int kbid)
            {
                using (var db = DataExtensions.GetContext())
                {
                    // SingleOrDefault returns null for an unknown id and throws if more than one
                    // row has it.
                    return db.QnAKnowledgeBases.Where(b => b.Id == kbid).Select(b => new QnAKnowledgeBaseInfo(b)).SingleOrDefault();
                }
            }

            /// <summary>
            /// Loads the knowledge base by database id and delegates. An unknown id yields null,
            /// which makes the overload below throw NullReferenceException when it reads HostUrl,
            /// before its logging try block.
            /// </summary>
            public async Task<string> GetQnAResponseAsync(int kbid, string question, CancellationToken cancellationToken, int top = 1)
            {
                //prep
                var kb = GetQnAKnowledgeBase(kbid);
                return await GetQnAResponseAsync(kb, question, cancellationToken, top);
            }

            /// <summary>
            /// Posts the question to the knowledge base's generateAnswer endpoint and returns the
            /// raw response text. The URL is HostUrl followed by
            /// /knowledgebases/{KnowledgeBaseId}/generateAnswer/; for example, KnowledgeBaseId
            /// "kb1" gives the path "/knowledgebases/kb1/generateAnswer/". The body is JSON such as
            /// {"question":"opening hours","top":1}, where top is how many answers are requested.
            /// </summary>
            public async Task<string> GetQnAResponseAsync(QnAKnowledgeBaseInfo kb, string question, CancellationToken cancellationToken, int top = 1)
            {
                var host = kb.HostUrl;
                var kbid = kb.KnowledgeBaseId;
                var endpointKey = kb.EndpointKey;
                var path = "/knowledgebases/" + kbid + "/generateAnswer/";

                var uri = host + path;
                Log.Debug(uri);
                try
                {
                    using (var client = new HttpClient())
                    {
                        using (var request = new HttpRequestMessage())
                        {
                            request.Method = HttpMethod.Post;
                            request.RequestUri = new Uri(uri);
                            var utterance = new {question, top};
                            request.Content = new StringContent(JsonConvert.SerializeObject(utterance), Encoding.UTF8, "application/json");
                            // The endpoint key goes in the Authorization header as "EndpointKey "
                            // followed by the stored key.
                            request.Headers.Add("Authorization", "EndpointKey " + endpointKey);
                            var response = await client.SendAsync(request, cancellationToken);
                            // EnsureSuccessStatusCode throws HttpRequestException for a
                            // non-success status, so only successful responses are read and
                            // returned.
                            return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure, including cancellation through the token, is logged with the
                    // name of the method that threw it and then rethrown unchanged to the caller.
                    Log.Error("Exception in " + e.TargetSite.Name, e);
                    throw;
                }
            }

            /// <summary>
            /// Updates the row with the argument's Id. When no such row exists, it creates one
            /// through CreateKnowledgeBase, which uses its own context and ignores the argument's
            /// Id. On update, CreatedUTC is left as it was.
            /// </summary>
            public void UpdateQnAKnowledgeBase(QnAKnowledgeBase kb)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var knowledgeBase = db.QnAKnowledgeBases.FirstOrDefault(b => b.Id == kb.Id);

                    if (knowledgeBase == null)
                    {
                        CreateKnowledgeBase(kb);
                    }
                    else
                    {
                        knowledgeBase.KnowledgeBaseName = kb.KnowledgeBaseName;
                        knowledgeBase.KnowledgeBaseId = kb.KnowledgeBaseId;
                        knowledgeBase.HostUrl = kb.HostUrl;
                        knowledgeBase.EndpointKey = kb.EndpointKey;
                        knowledgeBase.DisplayName = kb.DisplayName;
                        knowledgeBase.Description = kb.Description;
                        knowledgeBase.IsArchived = kb.IsArchived;
                        db.SubmitChanges();
                    }
                }
            }

            /// <summary>
            /// Does nothing for an unknown id. DeleteAllkbJoins removes the queue joins first and
            /// saves them in its own context; only then is the knowledge base deleted here. If this
            /// second save fails, the joins are already gone.
            /// </summary>
            public void DeleteKnowledgeBase(int kbid)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var knowledgeBase = db.QnAKnowledgeBases.FirstOrDefault(b => b.Id == kbid);
                    if (knowledgeBase != null)
                    {
                        DeleteAllkbJoins(kbid);
                        db.QnAKnowledgeBases.DeleteOnSubmit(knowledgeBase);
                        db.SubmitChanges();
                    }
                }
            }

            /// <summary>
            /// Deletes every queue join for this knowledge base and saves. A knowledge base with no
            /// joins leads to an empty delete.
            /// </summary>
            public void DeleteAllkbJoins(int kbid)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var kbjoins = db.QueueKnowledgeBaseJoins.Where(data => data.KnowledgeBaseId == kbid);
                    db.QueueKnowledgeBaseJoins.DeleteAllOnSubmit(kbjoins);
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// An unknown join id does nothing and does not throw.
            /// </summary>
            public void DeleteQueueKnowledgeBaseJoin(int kbjid)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var knowledgeBaseJoin = db.QueueKnowledgeBaseJoins.FirstOrDefault(b => b.Id == kbjid);
                    if (knowledgeBaseJoin != null)
                    {
                        db.QueueKnowledgeBaseJoins.DeleteOnSubmit(knowledgeBaseJoin);
                        db.SubmitChanges();
                    }
                }
            }

            /// <summary>
            /// A queue may hold a given knowledge base only once. The pair check throws
            /// InvalidOperationException before a new join is built from the two ids.
            /// </summary>
            public void CreateQueueKnowledgeBaseJoin(QueueKnowledgebaseJoinsInfo knowledgeBaseJoin)
            {
                using (var db = DataExtensions.GetContext())
                {
                    if (db.QueueKnowledgeBaseJoins.Any(qnaj => qnaj.KnowledgeBaseId == knowledgeBaseJoin.KnowledgeBaseId && qnaj.QueueId == knowledgeBaseJoin.QueueId))
                    {
                        throw new InvalidOperationException(
                            "This knowledge base has already been added to this queue");
                    }

                    var knowledgeBase = new QueueKnowledgeBaseJoin
                    {
                        QueueId = knowledgeBaseJoin.QueueId,
                        KnowledgeBaseId = knowledgeBaseJoin.KnowledgeBaseId,
                    };

                    db.QueueKnowledgeBaseJoins.InsertOnSubmit(knowledgeBase);
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// All knowledge base joins for one queue; the list is empty when there are none.
            /// </summary>
            public List<QueueKnowledgebaseJoinsInfo> GetQueueKnowledgeBaseJoin(int queueid)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var info = db.QueueKnowledgeBaseJoins.Where(b => b.QueueId == queueid)
                        .Select(b => new QueueKnowledgebaseJoinsInfo(b)).ToList();
                    return info;
                }
            }


            /// <summary>
            /// Lists bots that are not archived. withPw, false by default, is passed to each
            /// BotRegistryInfo.
            /// </summary>
            public List<BotRegistryInfo> GetBots(bool withPw = false)
            {
                using (var db = DataExtensions.GetContext())
                {
                    return db.BotRegistries.Where(b=>!b.Archived).Select(b => new BotRegistryInfo(b, withPw)).ToList();
                }
            }

            /// <summary>
            /// Returns the bot even when archived, always built with withPw false, or null when the
            /// id is unknown.
            /// </summary>
            public BotRegistryInfo GetBot(int botId)
            {
                using (var db = DataExtensions.GetContext())
                {
                    return db.BotRegistries.Where(b => b.ID == botId).Select(b=>new BotRegistryInfo(b,false)).SingleOrDefault();
                }
            }

            /// <summary>
            /// The bot secret is encrypted with SimplerAES before storage, and the creation time is
            /// set to the current UTC time.
            /// </summary>
            public void CreateBot(BotRegistryInfo bot)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var botReg = new BotRegistry()
                    {
                        BotName = bot.BotName,
                        BotId = bot.BotId,
                        BotSecret = new SimplerAES().Encrypt(bot.BotSecret),
                        CreatedUtc = DateTime.UtcNow,
                        Description = bot.Description
                    };
                    db.BotRegistries.InsertOnSubmit(botReg);
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Updates the registration, or creates it through CreateBot and returns an empty list
            /// when RegistryId matches nothing. A null or empty BotSecret leaves the stored
            /// encrypted secret unchanged, so other fields can be edited without re-entering it.
            /// After an update, the result lists the ids of the queues linked to this bot.
            /// </summary>
            public List<int> UpdateBot(BotRegistryInfo bot)
            {
                var queueIds = new List<int>();
                using (var db = DataExtensions.GetContext())
                {
                    var botReg = db.BotRegistries.FirstOrDefault(b => b.ID == bot.RegistryId);
                    if (botReg == null)
                    {
                        CreateBot(bot);
                    }
                    else
                    {
                        botReg.BotName = bot.BotName;
                        botReg.BotId = bot.BotId;
                        if (!string.IsNullOrEmpty(bot.BotSecret))
                        {
                            botReg.BotSecret = new SimplerAES().Encrypt(bot.BotSecret);
                        }
                        botReg.Description = bot.Description;
                        queueIds = botReg.QueueBots.Select(b => b.QueueId).ToList();
                        db.SubmitChanges();
                    }

                    return queueIds;
                }
            }

            /// <summary>
            /// Archives the registration but deletes its queue links outright. The queue ids are
            /// copied into a list before the links are staged for deletion, so the caller still
            /// learns which queues used the bot. An unknown id changes nothing and returns an empty
            /// list.
            /// </summary>
            public IEnumerable<int> DeleteBot(int botId)
            {
                using (var db = DataExtensions.GetContext())
                {
                    var botReg = db.BotRegistries.FirstOrDefault(b => b.ID == botId);
                    var queueIds = new List<int>();
                    if (botReg!=null)
                    {
                        botReg.Archived = true;
                        queueIds = botReg.QueueBots.Select(b => b.QueueId).ToList();
                        //delete all bots in joined queues
                        db.QueueBots.DeleteAllOnSubmit(botReg.QueueBots);
                        db.SubmitChanges();
                    }

                    return queueIds;
                }
            }
        }
    }
}
