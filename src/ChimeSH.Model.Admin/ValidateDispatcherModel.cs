/*
 * Holds bot dispatcher settings and validates them through a validator chosen by platformType.
 * Teams is the only type with a validator, and every other value throws NotSupportedException.
 * Field names are shared across platforms, so for Teams sip carries the bot id and domain carries
 * the Direct Line secret.
 */
using System;
using System.Threading.Tasks;
using Chime.DirectoryServices;
using Chime.Settings;
using ChimeSH.Modules;
using DataLayer.DTOs;
using log4net;
using Microsoft.Bot.Connector;
using Microsoft.Bot.Connector.Authentication;
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

namespace ChimeSH.Model.Admin
{
    public class ValidateDispatcherModel
    {
        // Slack, Teams, Skype
        public string server { get; set; } // Optional
        public string username { get; set; } // Bot User name
        public string password { get; set; } // Bot Password
        public string domain { get; set; } // Direct Line Secret
        /// <summary>
        /// Read-only alias for domain: binding fills domain, and validators read it under this
        /// name.
        /// </summary>
        public string DirectLineSecret => domain;
        public string sip { get; set; } // Bot Id
        public PlatformTypes platformType { get; set; }

        public async Task<string> Validate()
        {
            var validator = this.CreateValidator();
            // Awaits the chosen validator, which reports failures as returned text. An unsupported
            // platform throws from CreateValidator before any validation starts.
            return await validator.Validate();
        }

        private IDispatcherValidator CreateValidator()
        {
            switch (this.platformType)
            {
                case PlatformTypes.None:
                case PlatformTypes.Lync:
                case PlatformTypes.Microsoft:
                case PlatformTypes.Slack:
                case PlatformTypes.Viber:
                default:
                    throw new NotSupportedException("This platform type is not currently supported");
                case PlatformTypes.Teams:
                    return new TeamsValidator(this);
            }
        }

        public override string ToString()
        {
            // Serializes every public property, DirectLineSecret included, as indented JSON.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
