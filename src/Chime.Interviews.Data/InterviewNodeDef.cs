using System;
using System.Collections.Generic;
using DataLayer.Data;
using Newtonsoft.Json;
using Chime.Settings;
using AdaptiveCards;
using QueueBot.Interfaces;


namespace Chime.Interviews.Data
{
    /// <summary>
    /// An Interview Node defines how Node UI is created
    /// </summary>
    public class InterviewNodeDef
    {

        public int? DbNodeID { get; set; }

        public string ID { get; set; }

        public string CardJson { get; set; }

        public InterviewChoiceStyle ChoiceStyle { get; set; }

        public List<InterviewChoiceDef> Choices { get; set; } = new List<InterviewChoiceDef>();

        public string SubmitLabel { get; set; } = "Submit";

        
        public InterviewNodeDef()
        {
        }


        /// <summary>
        /// Construct an In-Memory Node object from one loaded from the DataLayer
        /// </summary>
        public static InterviewNodeDef FromDB(DataLayer.Data.InterviewNode dbNode)
        {
            var ret = new InterviewNodeDef()
            {
                DbNodeID = dbNode.InterviewNodeID,
                ID = dbNode.Name,
                ChoiceStyle = (InterviewChoiceStyle)dbNode.ChoiceStyle,
            };

            var card = AdaptiveCard.FromJson("{\"type\": \"AdaptiveCard\",\"body\": " + dbNode.CardBody + ",\"version\": \"" + ChimeSettings.Engine.AdaptiveCardVersion + "\"}").Card;
            card.Id = dbNode.Name;

            ret.CardJson = card.ToJson();

            ret.SubmitLabel = dbNode.SubmitLabel ?? "Submit";
            ret.Choices = JsonConvert.DeserializeObject<List<InterviewChoiceDef>>(dbNode.Choices);

            return ret;
        }


        public static InterviewNodeDef CreateNew(string id)
        {
            var ret = new InterviewNodeDef()
            {
                ID = id,

            };

            var card = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);
            ret.CardJson = card.ToJson();

            return ret;
        }
    }

    public enum InterviewChoiceStyle
    {
        RadioButtons,
        Combobox,
        Buttons,
        Radio = RadioButtons, Combo = Combobox, Dropdown = RadioButtons
    }


    public enum InterviewChoiceType
    {

        /// <summary>
        /// Route the call to a specific queue
        /// </summary>
        RouteToQueue,

        /// <summary>
        /// Restart the current interview
        /// </summary>
        StartOver,

        /// <summary>
        /// Go back one step in the current interview 
        /// </summary>
        GoBack,


        /// <summary>
        /// Goto another Dialog
        /// </summary>
        GotoDialog,

        /// <summary>
        /// Goto some other bot
        /// </summary>
        GotoBot,

        /// <summary>
        /// Hangup/Complete/Resolved
        /// </summary>
        Done,

        /// <summary>
        /// Route to a specific tag
        /// </summary>
        RouteToTag,



        /// <summary>
        /// A special meta-type that directly routes to an agent (without queue) or puts to a a queue if no
        /// agent present.
        /// </summary>
        QueueOrTag,

        /// <summary>
        /// A special meta-type that redirects the chat to a URL, used for surveys and such
        /// </summary>
        OpenUrl,

        GotoNode = GotoDialog, QueueRoute = RouteToQueue, TransferToBot = GotoBot, SubmitUrl = OpenUrl
    }
    

}
