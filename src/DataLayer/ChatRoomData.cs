/*
 * Exposes one process-wide IChatRoomData, created lazily from the static data source type; only
 * SQL is supported, and any other value throws on first access. The SQL implementation opens a new
 * context for each call. It reads a queue's messages for one room flag at or after a given time,
 * newest first, with the sender's first and last names joined. It stores posted messages and
 * submits them at once.
 */
using DataLayer.Data;
using log4net;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace DataLayer
{
  #region ChatRoomData

  /// <summary>
  /// ChatRoomData provides access layer for database related operations for the ChatRoom functionality
  /// </summary>
  public abstract class ChatRoomData
  {
    #region private static field

    /// <summary>
    /// Logger
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Stores internally the data source type
    /// </summary>
    private static DataSourceType _dataSourceType = DataSourceType.SQL;

    /// <summary>
    /// Lazy to create object instantly as needed
    /// </summary>
    private static readonly Lazy<IChatRoomData> Lazy = new Lazy<IChatRoomData>(() =>
    {
      // The factory runs once, on the first read of Instance, so the value of _dataSourceType at
      // that moment decides the implementation for the life of the process.
      switch (_dataSourceType)
      {
        case DataSourceType.SQL:
          return new SqlChatRoomData();
        default:
          throw new NotSupportedException($"EngineData._dataSourceType = {_dataSourceType}");
        }
    });

    #endregion

    #region public static property

    /// <summary>
    /// Provides concrete object of IChatRoomData to access engine layer
    /// </summary>
    public static IChatRoomData Instance
    {
      get
      {
        try
        {
          // A NotSupportedException from the factory matches neither handler below, so it reaches
          // the caller.
          return Lazy.Value;
        }
        catch (MemberAccessException e)
        {
          Log.Error($"Exception in {e.TargetSite.Name}", e);
        }
        catch (InvalidOperationException e)
        {
          Log.Error($"Exception in {e.TargetSite.Name}", e);
        }

        // Reached only after a logged exception, so callers must be ready for a null instance.
        return null;
      }
    }

    #endregion

    #region Sql chat room data included class

    private class SqlChatRoomData : IChatRoomData
    {
      public List<ChatRoomMessage> GetChatRoomMessagesSince(int queueID, bool managerRoom, DateTime sinceDate)
      {
        using (var ctx = DataExtensions.GetContext())
        {
          // ToList runs the query while the context is still open; the lower bound is inclusive,
          // so a message stamped exactly at sinceDate is returned.
          return
            ctx.ChatRoomMessages
               .Where(cm => cm.QueueID == queueID
                            && cm.IsManagerRoom == managerRoom
                            && cm.TimeStampUTC >= sinceDate)
               .Select(cm => new ChatRoomMessage
                 {
                   ExpertID = cm.SenderExpertID,
                   ExpertDN = cm.Expert.FirstName + " " + cm.Expert.LastName,
                   Timestamp = cm.TimeStampUTC,
                   Message = cm.MessageText
                 })
               .OrderByDescending(cm => cm.Timestamp)
               .ToList();
        }
      }

      public void PostChat(int queueId, bool managerRoom, ChatRoomMessage message)
      {
        // Checked before a context is opened, so a null message never touches the database.
        if (message == null)
          throw new ArgumentNullException(nameof(message));

        using (var ctx = DataExtensions.GetContext())
        {
          // ExpertDN is not stored; it is rebuilt from the sender's names on read, and Timestamp
          // is saved unchanged.
          var chatRoomMessage = new DataLayer.Data.ChatRoomMessage
            {
              QueueID = queueId,
              IsManagerRoom = managerRoom,
              MessageText = message.Message,
              SenderExpertID = message.ExpertID,
              TimeStampUTC = message.Timestamp
            };

          ctx.ChatRoomMessages.InsertOnSubmit(chatRoomMessage);

          ctx.SubmitChanges();
        }
      }
    }

    #endregion
  }

  #endregion
}
