/*
 * Builds a seeker's profile from a SIP URI and a key/value data bag, and keeps the bag and the
 * typed properties in step. The constructor copies the bag into a SeekerDataDictionary and calls
 * SetSeekerData, which fills the properties. The "webVisitor" entry decides where identity comes
 * from. Web seekers take names, email and SIP from the bag. Other seekers ask the directory
 * service returned by ADHelperFactory, using the bag only where a lookup returns null.
 * UpdateSeekerData merges new entries and reruns SetSeekerData, so every property is derived again
 * from the merged bag.
 */
using Chime.DirectoryServices;
using Chime.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Chime.Utils;

namespace Chime.Seeker
{
    public static class SeekerFactory
    {
        public static ISeeker CreateSeeker(string sipUri, IReadOnlyDictionary<string, string> seekerData)
        {
            return new Seeker(sipUri, seekerData);
        }

        public static ISeeker CreateMockSeeker(IReadOnlyDictionary<string, string> seekerData)
        {
            return new Seeker("sip:user@example.com", seekerData);
        }
    }

    internal class Seeker : ISeeker
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static and shared by every instance, so replacing it changes the directory source for
        /// all seekers that are not web seekers and are built or updated afterwards.
        /// </summary>
        internal static Func<IDirectoryService> ADHelperFactory = () => ADHelper.Get();

        private readonly SeekerDataDictionary _seekerData;

        public bool IsWebSeeker { get; private set; }
        public void AppendToQuestion(string text)
        {
            Question += text;
            // Written back because UpdateSeekerData reruns PopulateQuestion from the bag; without
            // this, the next update would drop the appended text.
            _seekerData["question"] = this.Question;
        }
        public int SeekerId { get; private set; }
        public void AppendToSkillTags(List<string> tags)
        {
            // An empty list returns here, so no update and no re-derivation happen.
            if (!tags.Any())
                return;
            SkillTags.AddRange(tags);
            SkillTags.RemoveAll(string.IsNullOrEmpty);
            // Entries are trimmed and joined with ';', e.g. existing ["a"] plus [" b", ""] gives
            // ["a", " b"] after RemoveAll and the string "a;b".
            var tagString = string.Join(";", SkillTags.Select(s => s.Trim())).TrimEnd(';');
            Log.Debug("Udpating skill tags for " + this.SeekerDN + ": " + tagString);
            var updatedData =
                new Dictionary<string, string>
                    {
                        {"skillTags", tagString}
                    };
            // Goes through the merge rules, so a non-empty tag string replaces the stored
            // "skillTags" and the properties are re-derived.
            UpdateSeekerData(updatedData);
        }

        public string SeekerDataJson
        {
            get
            {
                return _seekerData.ToJson();
            }
        }
        public System.Collections.Generic.Dictionary<string, string> GetSeekerData()
        {
            return _seekerData.ToDictionary();
        }

        public void SetSeekerId(int seekerId)
        {
            SeekerId = seekerId;
        }
        public void SetSeekerGUID(Guid seekerGUID)
        {
            SeekerGUID = seekerGUID;
        }
        /// <summary>
        /// Each instance starts with a fresh random GUID until SetSeekerGUID replaces it.
        /// </summary>
        public Guid SeekerGUID { get; private set; } = Guid.NewGuid();
        public string SeekerDN { get; private set; } = string.Empty;
        public string SeekerFirstName { get; private set; } = string.Empty;
        public string SeekerLastName { get; private set; } = string.Empty;
        public string SipUri { get; private set; } = string.Empty;
        public string InternalSipUri { get; private set; } = string.Empty;
        public string Email { get; private set; } = string.Empty;
        public string SamAccountName { get; private set; } = string.Empty;
        public string IPAddress { get; set; } = string.Empty;
        public string Question { get; private set; } = string.Empty;
        /// <summary>
        /// The default is overwritten during construction by whatever the "locale" entry yields.
        /// </summary>
        public string Locale { get; private set; } = "en-us";
        public List<string> SkillTags { get; } = new List<string>();
        public string RolledOverFromQueue { get; private set; } = string.Empty;
        public string RolledOverFromSession { get; private set; } = string.Empty;
        public string ReferrerUrl { get; private set; } = string.Empty;

        #region Ctors

        public Seeker(string sipUri, IReadOnlyDictionary<string, string> seekerData)
        {
            // Whitespace-only URIs are rejected too, with the same ArgumentNullException.
            if (string.IsNullOrWhiteSpace(sipUri))
            {
                throw new ArgumentNullException("sipUri");
            }
            if (seekerData == null)
            {
                throw new ArgumentNullException("seekerData");
            }
            _seekerData = new SeekerDataDictionary(seekerData);
            SetSeekerData(sipUri);
        }
        #endregion


        private void SetSeekerData(string sipUri)
        {
            // Any exception is logged and swallowed, so construction still succeeds with the
            // properties set before the failing step. ReferrerUrl comes last, so a failed identity
            // lookup leaves it unset.
            try
            {
                IPAddress = _seekerData.Get("ip");
                Locale = _seekerData.Get("locale");
                PopulateQuestion();
                PopulateSkillTags();
                PopulateRolloverData();
                if (IsAWebSeeker())
                {
                    PopulateSeekerInfoWeb(sipUri);
                }
                else
                {
                    PopulateSeekerInfoLync(sipUri);
                }

                ReferrerUrl = _seekerData.Get("referrerURL");
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
            }
        }

        private void PopulateRolloverData()
        {
            RolledOverFromQueue = _seekerData.Get("rolloverFromQueue");
            RolledOverFromSession = _seekerData.Get("rolloverFromSession");
        }

        private void PopulateSkillTags()
        {
            // A null tag string becomes empty, and empty segments are dropped, e.g. "a;;b" gives
            // ["a", "b"].
            var tagList = (SeekerDataProps.GetSeekerSkillTags(_seekerData) ?? string.Empty).Split(';').Where(
                str => !str.Equals(string.Empty)).ToList();

            foreach (var tag in tagList)
            {
                // Existing tags are never removed here, so repeated runs only add tags that are
                // not already present.
                if (!SkillTags.Contains(tag))
                    SkillTags.Add(tag);
            }
        }

        private void PopulateSeekerInfoWeb(string sipUri)
        {
            // The argument is kept only as InternalSipUri, while the public SipUri comes from the
            // bag's "sip" entry.
            InternalSipUri = sipUri;
            IsWebSeeker = true;
            Email = _seekerData.Get("email");
            SamAccountName = _seekerData.Get("samaccountName");
            SipUri = _seekerData.Get("sip");
            bool nameIsUpdated = false;

            string firstName = _seekerData.Get("firstName");
            if (SeekerFirstName != firstName)
            {
                // On construction the name properties start empty, so the flag can become true
                // only when a rerun from UpdateSeekerData finds a different name. The last-name
                // check below reassigns the flag.
                nameIsUpdated = (!string.IsNullOrEmpty(SeekerFirstName));
                SeekerFirstName = firstName;
            }

            string lastName = _seekerData.Get("lastName");
            if (SeekerLastName != lastName)
            {
                nameIsUpdated = (!string.IsNullOrEmpty(SeekerLastName));
                SeekerLastName = lastName;
            }

            string seekerDN = _seekerData.Get("SeekerDN");

            // Example: firstName "Ana", lastName "Li" and no SeekerDN give "Ana Li", which is also
            // stored back in the bag.
            if (string.IsNullOrEmpty(seekerDN) || nameIsUpdated)
            {
                SeekerDN = SeekerFirstName + " " + SeekerLastName;
                _seekerData["SeekerDN"] = SeekerDN;
            }
            else
            {
                SeekerDN = seekerDN;
                if (string.IsNullOrEmpty(SeekerFirstName))
                {
                    // When only a display name is supplied, it doubles as the first name, so the
                    // first name is never left empty while a SeekerDN exists.
                    SeekerFirstName = seekerDN;
                }
            }

            if (string.IsNullOrEmpty(_seekerData.Get("sip")))
            {
                _seekerData["sip"] = SipUri;
            }
        }

        private void PopulateSeekerInfoLync(string sipUri)
        {
            SipUri = sipUri;
            InternalSipUri = sipUri;
            // Each lookup below is keyed by the SIP URI, and a null result falls back to the
            // matching bag entry.
            var ad = ADHelperFactory();

            SeekerDN = ad.GetUserProperty(sipUri, NameProperty.SipUri, NameProperty.DisplayName) ??
                       _seekerData.Get("SeekerDN");

            SeekerFirstName = ad.GetUserProperty(sipUri, NameProperty.SipUri, NameProperty.FirstName) ??
                              _seekerData.Get("firstName");

            SeekerLastName = ad.GetUserProperty(sipUri, NameProperty.SipUri, NameProperty.LastName) ??
                             _seekerData.Get("lastName");

            // An empty result from the lookup or the bag falls back to the first and last names
            // joined by a space.
            if (string.IsNullOrEmpty(SeekerDN))
            {
                SeekerDN = SeekerFirstName + " " + SeekerLastName;
            }

            Email = ad.GetUserProperty(SipUri, NameProperty.SipUri, NameProperty.Mail) ?? _seekerData.Get("email");

            string samAccountName = null;
            // A NotImplementedException from this one lookup is logged and treated as null, so the
            // bag value is used. Other exceptions reach SetSeekerData's catch.
            try
            {
                samAccountName = ad.GetUserProperty(SipUri, NameProperty.SipUri, NameProperty.SamAccountName);
            }
            catch (NotImplementedException ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
            }
            SamAccountName = samAccountName ?? _seekerData.Get("samaccountName");
        }

        private void PopulateQuestion()
        {
            Question = _seekerData.Get("question");
        }

        private bool IsAWebSeeker()
        {
            return _seekerData.Get<bool>("webVisitor");
        }

        /// <summary>
        /// Merge rule: an entry that already has a value is replaced only by a non-empty new value,
        /// while an empty or absent entry takes any new value. Example: stored email "a@x" plus a
        /// new "" keeps "a@x".
        /// </summary>
        public void UpdateSeekerData(Dictionary<string, string> seekerData)
        {
            if (seekerData == null)
            {
                throw new ArgumentNullException("seekerData");
            }

            foreach (string key in seekerData.Keys)
            {
                if (!string.IsNullOrEmpty(_seekerData.Get(key)))
                {
                    if (!string.IsNullOrEmpty(seekerData[key]))
                    {
                        _seekerData[key] = seekerData[key];
                    }
                }
                else
                {
                    _seekerData[key] = seekerData[key];
                }
            }
            // Rerun with InternalSipUri, the URI passed to the constructor. For seekers that are
            // not web seekers this queries the directory again.
            SetSeekerData(InternalSipUri);
        }
    }
}
