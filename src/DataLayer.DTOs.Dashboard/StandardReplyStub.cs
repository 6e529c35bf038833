/*
 * Copies a standard reply's id, name and body, plus the text of its reply type, into a flat
 * object.
 */
using DataLayer.Data;

namespace DataLayer.DTOs.Dashboard
{
    public class StandardReplyStub
    {
        public StandardReplyStub(StandardReply reply)
        {
            ReplyID = reply.ReplyID;
            Name = reply.Name;
            // Reads through the StandardReplyType relation, so that related row has to be loadable
            // here.
            Type = reply.StandardReplyType.Type;
            Body = reply.Body;
        }

        public int ReplyID { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Body { get; set; }
    }
}
