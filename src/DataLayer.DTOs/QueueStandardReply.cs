using System;
using Chime.Utils;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs
{
    /// <summary>Data model representing a standard reply used with queues.  Includes both standard replies and things like video links.</summary>
    public class QueueStandardReply
    {
        /// <summary>Gets or sets the standard reply id.</summary>
        public int id { get; set; }

        /// <summary>Gets or sets the name of the reply.</summary>
        public string name { get; set; }

        /// <summary>Gets or sets description of the reply's purpose or use.</summary>
        public string description { get; set; }

        /// <summary>Gets or sets the type of reply.</summary>
        public int type { get; set; }

        /// <summary>Gets or sets the language ID of the current localization for this standard reply.</summary>
        public int languageID { get; set; }

        /// <summary>Gets or sets the body of the response.</summary>
        public string body { get; set; } 

        /// <summary>Gets or sets other info for the response, like an embed source.</summary>
        public string source { get; set; }

        /// <summary>Gets or sets embed code for video replies.</summary>
        public string embed { get; set; }

        /// <summary>Gets or sets type description.</summary>
        public string typeDesc { get; set; }

        /// <summary>Initializes a new instance of the <see cref="QueueStandardReply" /> class.</summary>
        public QueueStandardReply()
        {
        }

        /// <summary>Initializes a new instance of the <see cref="QueueStandardReply" /> class.</summary>
        /// <param name="r">The standard reply entity</param>
        public QueueStandardReply(StandardReply r)
        {
            // Copies every field of the entity, including the key, so a DTO built here can be sent
            // back through Update.
            id = r.ReplyID;
            name = r.Name;
            body = r.Body;
            description = r.Description;
            // typeDesc comes from the related StandardReplyType record, not from TypeID. That
            // relation must be loaded and non-null, or this line throws.
            typeDesc = r.StandardReplyType.Type;
            type = r.TypeID;
            source = r.Source;
            embed = r.Embed;
            languageID = r.LanguageID;
        }

        /// <summary>Creates a standard reply entity from the current DTO values and the given queue.</summary>
        /// <param name="queueId">Current queue ID</param>
        /// <returns>New standard reply entity</returns>
        public StandardReply Create(int queueId)
        {
            // QueueID comes from the argument and id is not copied, so ReplyID is left at its
            // default on the new entity.
            return new StandardReply
            {
                QueueID = queueId,
                Name = name,
                Description = description,
                TypeID = type,
                LanguageID = languageID, 
                Body = body, 
                Source = source, 
                Embed = embed
            };
        }

        /// <summary>Applies the current DTO values to the given standard reply</summary>
        /// <param name="sr">Standard reply to update</param>
        public void Update(StandardReply sr)
        {
            // ReplyID and QueueID are never touched, so this DTO cannot move a reply to another
            // queue or change its key.
            sr.Name = name;
            sr.Description = description;
            sr.Body = body;
            sr.TypeID = type;
            sr.Source = source;
            sr.Embed = embed;
            sr.LanguageID = languageID;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>Gets control text for control message sent to customer.</summary>
        /// <param name="Seeker">Seeker whomst replied.</param>
        /// <returns>Control text to send to client.</returns>
        public string GetControlText(ISeeker Seeker)
        {
            // Text and any unknown type both return null, meaning no control text. Seeker is
            // dereferenced only for Video and WebLink.
            switch (type)
            {
                case ReplyType.Text:
                    return null;
                case ReplyType.Video:
                    if (Seeker.IsWebSeeker)
                    {
                        // Web seekers get the embed code when it has content, otherwise the
                        // source. For example, embed "" and source "abc" gives "$insertVideo:abc".
                        var web_source = string.IsNullOrEmpty(embed) ? source : embed;
                        return "$insertVideo:" + web_source;

                    }
                    // Non-web seekers get the bare source with no prefix, for both video and link
                    // replies.
                    return source;
                case ReplyType.WebLink:
                    if (Seeker.IsWebSeeker)
                    {
                        // A null source still yields "$link:", because string concatenation treats
                        // null as empty.
                        return "$link:" + source;
                        
                    }
                    return source;
                default:
                    return null;
            }
        }
    }

    /// <summary>Represents the integer values expected for the <see cref="QueueStandardReply.type"/> property</summary>
    internal class ReplyType
    {
        /// <summary>For an actual text response</summary>
        public const int Text = 2;
        /// <summary>For a video embed to be inserted in the response</summary>
        public const int Video = 3;
        /// <summary>For a web link to be inserted in the response</summary>
        public const int WebLink = 6;
    }
}
