/*
 * Turns stored chat messages, or a session's opening question, into display objects. RenderCards
 * then rewrites each item's Message into HTML in place. Adaptive Card JSON goes through the
 * AdaptiveCards HTML renderer, and any other text goes through a sanitizing Markdown parser. The
 * constructors turn line breaks into <br/>. StrippedMessage reverses that and removes markup, so
 * card JSON can be parsed back out. IsAdaptiveCard, StrippedMessage and DisplayName read Message
 * each time, so their results change after RenderCards runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using log4net;
using AdaptiveCards.Rendering.Html;
using System.Text.RegularExpressions;
using Microsoft.MarkedNet;
namespace DataLayer.DTOs.Expert
{
    public class ConversationMessage
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A message counts as a card only when its text contains this exact substring, including
        /// the space after the colon. JSON written without that space is treated as Markdown.
        /// </summary>
        private const string AdaptiveCardType = "\"type\": \"AdaptiveCard\"";
        /// <summary>
        /// One shared parser with Sanitize on, which escapes raw HTML in the text instead of
        /// passing it through.
        /// </summary>
        private static readonly Marked _marked = new Marked(new Microsoft.MarkedNet.Options { Sanitize = true });

        public ConversationMessage(Message m)
        {
            // Newlines become <br/> here. After Markdown escaping they come out as &lt;br/&gt;,
            // and RenderCards turns them back.
            this.Message = m.Message1.Replace("\n", "<br/>");
            this.SentTime = m.SentTime;
            // A message with no SessionExpert gets empty names, so DisplayName falls back to
            // SenderURI.
            if (m.SessionExpert != null)
            {
                this.FirstName = m.SessionExpert.Expert.FirstName;
                this.LastName = m.SessionExpert.Expert.LastName;
            }
            else
            {
                this.FirstName = string.Empty;
                this.LastName = string.Empty;
            }

            this.SenderURI = m.SenderURI;
            this.metadata = new SeekerDataDictionary(m.Session.MetaData);
            this.SentBySeeker = m.SentBySeeker;
            this.MsgID = m.MessageID;
        }

        public ConversationMessage(Session session)
        {
            // MsgID -1 marks the made-up message built from the session's question. Its text gets
            // no newline conversion and SenderURI stays null.
            this.MsgID = -1;
            this.Message = session.Question.Questions;
            this.SentTime = session.SessionStartTime;
            this.FirstName = string.Empty;
            this.LastName = string.Empty;
            this.metadata = new SeekerDataDictionary(session.MetaData);
            this.SentBySeeker = true;
        }

        public string Message { get; set; }

        public string StrippedMessage
        {
            get
            {
                // <br/> is turned back into CRLF before CsQuery takes the text content, so line
                // breaks survive. For example, "a<br/><b>b</b>" becomes "a\r\nb".
                var message = Message.Replace("<br/>", "\r\n");

                return new CsQuery.CQ(message).Text();
            }
        }


        public DateTime SentTime { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public SeekerDataDictionary metadata { get; set; }

        public bool SentBySeeker { get; set; }

        public string SenderURI { get; set; }

        public bool SentByQueue { get; set; }

        public string DisplayName
        {
            get
            {
                // If either name is non-empty they are joined by a space, so "Ann" with an empty
                // last name gives "Ann ". Otherwise the sender URI is used.
                if (!String.IsNullOrEmpty(this.FirstName) || !String.IsNullOrEmpty(this.LastName))
                {
                    return this.FirstName + " " + this.LastName;
                }
                return this.SenderURI;
            }
        }

        public bool IsAdaptiveCard
        {
            get
            {
                return Message.Contains(AdaptiveCardType);
            }
        }

        public int MsgID { get; set; }

        public override string ToString()
        {
            return String.Format("{0} {1} {2}: {3}", FirstName, LastName, SentTime, Message);
        }

        public static void RenderCards(List<ConversationMessage> msgs)
        {
            var renderer = new AdaptiveCardRenderer();
            foreach(ConversationMessage msg in msgs)
            {
                if (msg.IsAdaptiveCard)
                {
                    try
                    {
                        // The card is parsed from StrippedMessage because the constructor inserted
                        // <br/> into the JSON text.
                        var parseResult = AdaptiveCards.AdaptiveCard.FromJson(msg.StrippedMessage);
                        var renderedCard = renderer.RenderCard(parseResult.Card);
                        var cardHtml = renderedCard.Html.ToString();
                        // Removes data-ac-url attributes from the rendered card, in both
                        // double-quoted and single-quoted forms.
                        if (cardHtml.Contains("data-ac-url"))
                        {
                            cardHtml = Regex.Replace(cardHtml, "data-ac-url=\"[^\"]+\"", string.Empty);
                            cardHtml = Regex.Replace(cardHtml, "data-ac-url='[^']+'", string.Empty);
                        }
                        if (cardHtml.Contains("GetSessionFile"))
                        {
                            // Only single-quoted links match. For example,
                            // href='/x/GetSessionFile?FileID=12' becomes
                            // href='javascript:void(0);'.
                            cardHtml = Regex.Replace(cardHtml, @"href='([^']*)GetSessionFile\?FileID=\d+'", "href='javascript:void(0);'");
                        }
                        msg.Message = cardHtml;
                    }
                    catch (Exception e)
                    {
                        // If parsing or rendering fails, Message keeps its previous text and the
                        // loop goes on to the next message.
                        Log.Error("Exception in " + e.TargetSite.Name, e);
                    }
                }
                else
                {
                    try
                    {
                        // The sanitizer escapes the constructor's <br/>, so it is restored on the
                        // next line. Escaped underscores "\_" are then turned back into plain "_".
                        var html = _marked.Parse(msg.Message);
                        msg.Message = html.Replace("&lt;br/&gt;", "<br/>");
                       msg.Message= msg.Message.Replace(@"\_","_");

                    }
                    catch (Exception e)
                    {
                        Log.Error("Exception in " + e.TargetSite.Name, e);
                    }
                }
            }
        }
    }
}
