/*
 * Copies an expert's identity, contact details, conversation limits, admin flag, login name and
 * GUID into one admin grid row. The object can be serialized to indented JSON through ToString.
 */
using System;
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;

namespace DataLayer.DTOs.Admin
{
    public class ExpertGridInfo
    {
        public ExpertGridInfo(Data.Expert e)
        {
            id = e.ExpertID;
            sip = e.URI;
            firstName = e.FirstName;
            lastName = e.LastName;
            email = e.Email;
            // maxDay comes from MaxConversationsDay and maxConcur from MaxConcurrent. Both limits
            // are copied as stored, with no checks.
            maxDay = e.MaxConversationsDay;
            maxConcur = e.MaxConcurrent;
            isAdmin = e.IsAdmin;
            loginName = e.LoginName;
            Guid = e.GUID;
        }
        public int id { get; set; }

        public string sip { get; set; }

        public string firstName { get; set; }

        public string lastName { get; set; }

        public string email { get; set; }

        public int maxDay { get; set; }

        public int maxConcur { get; set; }

        public bool isAdmin { get; set; }

        public string loginName { get; set; }
        public Guid Guid { get; set; }
        

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
