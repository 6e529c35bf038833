/*
 * Carries the fields of a new dispatcher account and turns them into a Data.Channel entity.
 * Callers run Fixup first to trim the text fields, then CreateDispatcher to build the channel. The
 * channel stores the password encrypted with SimplerAES, not as it was given.
 */
using Chime.Utils;
using Newtonsoft.Json;
using System;

namespace DataLayer.DTOs
{
    public class CreateDispatcherModel
    {
        public string sip { get; set; }
        public string description { get; set; }
        public int accountType { get; set; }
        public PlatformTypes platformType { get; set; }
        public string server { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string domain { get; set; }
        public bool isVerified { get; set; }
        public string email { get; set; }

        /// <summary>
        /// Trims input in place. sip and username are trimmed with no null check, so both must be
        /// set; a null server, domain or email becomes an empty string.
        /// </summary>
        public void Fixup ()
        {
            this.sip = this.sip.Trim ();
            this.server = ( this.server ?? string.Empty ).Trim ();
            this.username = this.username.Trim ();
            this.domain = ( this.domain ?? string.Empty ).Trim ();
            this.email = ( this.email ?? string.Empty ).Trim ();
        }

        public Data.Channel CreateDispatcher()
        {
            var crypt = new Chime.Utils.SimplerAES();
            // The email is kept in ConnectionInfo, and the platform enum is stored as its integer
            // value in ChannelTypesID.
            Data.Channel channel = new Data.Channel()
            {
                URI = this.sip,
                Description = this.description,
                DispatcherTypeID = this.accountType,
                ChannelTypesID = (int)this.platformType,
                ServerFQDN = this.server,
                Username = this.username,
                Password = crypt.Encrypt(this.password),
                Domain = this.domain,
                IsVerified = this.isVerified,
                ConnectionInfo = this.email
            };
            return channel;
        }
    }
}
