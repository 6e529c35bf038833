/*
 * Carries an expert's editable fields and applies them either to a new Data.Expert or to an
 * existing one. FixUp should run first: it trims the text and turns a null organization name into
 * an empty string. BuildExpert makes a fresh record with a new GUID. UpdateExpert overwrites an
 * existing record in place and throws if the updater would remove their own admin flag or change
 * their own login name.
 */
using Chime.Utils;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace DataLayer.DTOs
{
    public class CreateExpertModel
    {
        public string sip { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
        public int maxDay { get; set; }
        public int maxConcur { get; set; }
        public bool isAdmin { get; set; }
        public int accountType { get; set; }
        public int platformType { get; set; }
        public string organizationName { get; set; }
        public string loginName { get; set; }
        public Guid Guid { get; set; }

        /// <summary>
        /// sip and loginName are trimmed with no null check, so both must be set; the other strings
        /// fall back to empty.
        /// </summary>
        public void FixUp ()
        {
            if (this.organizationName == null)
            {
                this.organizationName = "";
            }
            this.sip = this.sip.Trim ();
            this.firstName = ( this.firstName ?? string.Empty ).Trim ();
            this.lastName = ( this.lastName ?? string.Empty ).Trim ();
            this.email = ( this.email ?? string.Empty ).Trim ();
            this.loginName = this.loginName.Trim ();
        }

        /// <summary>
        /// Each call generates a new GUID and lowercases the login name. It looks up the
        /// organization by exact name and creates one when none matches.
        /// </summary>
        public Data.Expert BuildExpert (Data.QMLyncDataContext db)
        {
            Data.Expert expert = new Data.Expert()
            {
                FirstName = this.firstName,
                LastName = this.lastName,
                Email = this.email,
                URI = this.sip,
                MaxConversationsDay = this.maxDay,
                MaxConcurrent = this.maxConcur,
                IsAdmin = this.isAdmin,
                Organization = db.Organizations.FirstOrDefault(o => o.Name == this.organizationName) ?? new Data.Organization() { Name = organizationName },
                IsArchived = false,
                LoginName = this.loginName.ToLowerInvariant (),
                GUID = Guid.NewGuid()
            };

            return expert;
        }

        public void UpdateExpert (Data.Expert expert, string updaterUri, Data.QMLyncDataContext db)
        {
            expert.FirstName = this.firstName;
            expert.LastName = this.lastName;
            expert.Email = this.email;
            expert.MaxConversationsDay = this.maxDay;
            expert.MaxConcurrent = this.maxConcur;
            // The updater counts as the expert being edited when updaterUri, lowercased, equals
            // the stored URI. In that case IsAdmin is left unchanged, and trying to clear it
            // throws instead of silently keeping it.
            if (updaterUri.ToLowerInvariant () != expert.URI)
            {
                expert.IsAdmin = this.isAdmin;
            }
            else if (expert.IsAdmin == true && this.isAdmin == false)
            {
                throw new InvalidOperationException ("You cannot change your own Admin status!");
            }
            expert.IsArchived = false;

            // The same self-edit test for the login name, this time case-insensitive. Another
            // updater sets the name lowercased, while experts editing themselves may only submit
            // the same name in any casing.
            if (!string.Equals (updaterUri, expert.URI, StringComparison.InvariantCultureIgnoreCase))
            {
                expert.LoginName = this.loginName.ToLowerInvariant ();
            }
            else if (!string.Equals(expert.LoginName, loginName, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new InvalidOperationException ("You cannot change your own login name!");
            }

            // The URI is replaced only after both self-edit checks, because they compare against
            // the old stored URI.
            expert.URI = this.sip;

            if (this.organizationName != null)
            {
                expert.Organization = db.Organizations.FirstOrDefault(o => o.Name == this.organizationName) ?? new Data.Organization() { Name = organizationName };
            }
        }
        public override string ToString ()
        {
            return JsonConvert.SerializeObject (this, Formatting.Indented);
        }
    }
}
