using ChimeSH.Model.Common;
using Chime.Settings;
using DataLayer;
using DataLayer.DTOs;
using Nancy.Security;
using QueueBot.Core;
using QueueBot.Interfaces;
using System.Collections.Generic;
using Chime.Enums;

namespace ChimeSH.Model
{
    /// <summary>
    /// View model for the web chat page. Only BestMatchTags is initialised; every other list and
    /// object stays null until the caller sets it.
    /// </summary>
    public class WebchatModel : ModelBase
    {
        public int QueueID { get; set; }

        public bool IsEmailAvailable { get; set; }
        
        public List<string> BestMatchTags { get; set; }

        public RouteMethods RouteMethod { get; set; }

        public bool IsQueueOnline { get; set; }

        public string DirectLineSecret { get; set; }

        public WebClientModel ClientModel { get; set; }

        public bool ShowQnA { get; set; }

        public List<DataLayer.DTOs.QueueOutage> Outages { get; set; }

        public string SeekerHostName { get; set; }

        public bool IsPreview { get; set; }

        public ScheduleRecord Schedule { get; set; }

        public bool WebclientServiceStatus { get; set; }

        public bool ShouldBeOnline { get; set; }

        public bool IsOfflineEmailAvailable { get; set; }
        public string OfflineQueueMessage { get; set; }


        public WebchatModel(Nancy.NancyContext context) : base(context)
        {
            // Starts empty so views can enumerate it without a null check.
            BestMatchTags = new List<string>();
        }
    }
}
