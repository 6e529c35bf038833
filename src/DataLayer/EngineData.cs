/*
 * Carries one chat message between the data layer and its callers: text, sender ID, sender display
 * name and timestamp.
 */
using System;
using System.Data.Linq;
using System.Data.SqlClient;
using DataLayer.Data;
using Chime.Utils;
using log4net;
using System.Web;

namespace DataLayer
{
    #region ChatRoomMessage

    public class ChatRoomMessage
    {
        public string Message { get; set; }
        public string ExpertDN { get; set; }
        public int ExpertID { get; set; }
        public DateTime Timestamp { get; set; }
    }

    #endregion
}
