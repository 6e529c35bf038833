/*
 * Holds settings shared by experts added from a directory group and builds one Data.Expert per
 * member from that member's directory properties. FixUp replaces a null organization name with an
 * empty string, so the organization lookup in CreateExpert always compares against a string.
 */
using Chime.Enums;
using DataLayer.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.DTOs
{
    public class CreateExpertGroupModel
    {
        public string adGroupName { get; set; }
        public int maxDay { get; set; }
        public int maxConcur { get; set; }
        public int dispatchMode { get; set; }
        public int channelType { get; set; }
        public string organizationName { get; set; }

        public void FixUp ()
        {
            if (this.organizationName == null)
            {
                this.organizationName = "";
            }
        }

        /// <summary>
        /// expertProps must hold first name, last name, mail, account name and SIP URI under their
        /// NameProperty display keys, or the dictionary indexer throws. Login name and URI are
        /// lowercased and IsAdmin is false. An existing organization with the matching name is
        /// reused, otherwise a new one with that name is created.
        /// </summary>
        public Data.Expert CreateExpert (Dictionary<string, string> expertProps, Data.QMLyncDataContext db)
        {
            Data.Expert expert = new Data.Expert ()
            {
                FirstName = expertProps[NameProperty.FirstName.Display],
                LastName = expertProps[NameProperty.LastName.Display],
                Email = expertProps[NameProperty.Mail.Display],
                LoginName = expertProps[NameProperty.SamAccountName.Display].ToLowerInvariant(),
                URI = expertProps[NameProperty.SipUri.Display].ToLowerInvariant(),
                MaxConversationsDay = this.maxDay,
                MaxConcurrent = this.maxConcur,
                IsAdmin = false,
                Organization = db.Organizations.FirstOrDefault (o => o.Name == this.organizationName) ?? new Organization () { Name = organizationName },
                IsArchived = false,
                GUID = Guid.NewGuid (),
            };
            return expert;
        }
    }
}
