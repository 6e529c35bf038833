/*
 * Serves HTTP endpoints for a queue's alert settings: the whitelist of alert groups and its on/off
 * flag, emailing on expiration, retry and expiry limits, and the license-derived recipient cap.
 * Each handler reads the queue id from the route and passes its work through TryCatchJson and
 * MinRoleInQueueJson, which asks for View to read and Manage to write. BindModel hands the
 * deserialized request body to the inner lambda. Writes either load the queue through a fresh data
 * context, change it and call SubmitChanges, or go through QueueData.Instance. A missing queue
 * gives a 404 JSON message.
 */
using System.Reflection;
using System.Threading;
using System.Web;
using ChimeSH.Modules.API;
using Chime.Enums;
using Chime.Utils;
using DataLayer;
using DataLayer.Data;
using DataLayer.DTOs.Queue;
using DataLayer.DTOs.Health;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;

namespace ChimeSH.Modules.Alerts
{
  public class AlertSettingsModule : NancyModule
  {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public AlertSettingsModule()
    {
      this.RequiresMSOwinAuthentication();
      Get["/Queues/{id}/WhitelistedAlertGroups"]                = GetWhitelistedGroupsForQueue;
      Post["/Queues/{id}/WhitelistedAlertGroups"]               = AddWhitelistedGroupsForQueue;
      Delete["/Queues/{id}/WhitelistedAlertGroups/{sam}"]       = DeleteWhitelistGroup;
      Post["/Queues/{id}/WhitelistedAlertGroups/Delete"]        = DeleteWhitelistGroups;
      Get["/Queues/{id}/WhitelistEnabled"]                      = IsWhitelistEnabled;
      Post["/Queues/{id}/WhitelistEnabled/{value}"]             = SetWhitelistEnabled;
      Get["/Queues/{id}/AlertSettings"]                         = GetQueueAlertSettings;
      Post["/Queues/{id}/AlertSettings"]                        = SaveQueueAlertSettings;
      Post["/Queues/{id}/EmailOnExpiration/{value}"]            = SetEmailOnExpiration;
      // The `{queue:int}` constraint makes Nancy match this route only when the segment is an
      // integer.
      Get["/Alerts/maxRecipients/{queue:int}"]                  = GetAlertRecipients;
    }


    private dynamic SaveQueueAlertSettings(dynamic parameters)
    {
      // The dynamic route value is converted to int here, outside TryCatchJson, so a non-numeric
      // id fails before the wrapped handler runs.
      int queueId = parameters.id;
      // Manage is required. BindModel supplies the body as QueueAlertSettings, and its three
      // values replace the queue's stored ones in one SubmitChanges.
      return this.TryCatchJson((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.Manage, this.BindModel<QueueAlertSettings>((settings, o) =>
      {
        using (var context = DataExtensions.GetContext())
        {
          var queue = context.GetQueue(queueId);
          if (queue != null)
          {
            queue.SendEmailOnExpiration = settings.SendEmailsOnExpirations;
            queue.FailedAlertRetrySeconds = settings.AlertFailureRetrySeconds;
            queue.MaxExpiredAlertMinutes = settings.MaxExpiredAlertMinutes;
            context.SubmitChanges();
            return "Success".JsonResponse();
          }
          // For example, queue 42 missing gives the body "No queue with QueueID 42 found!" with
          // status 404.
          var response = ("No queue with QueueID " + queueId + " found!").JsonResponse();
          response.StatusCode = HttpStatusCode.NotFound;
          return response;
        }
      })));
    }

    private dynamic GetQueueAlertSettings(dynamic parameters)
    {
      int queueId = parameters.id;
      return this.TryCatchJson((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.View, o =>
      {
        // A heartbeat is sent to the queue's pipe before polling for its health, which the loop
        // below waits on.
        IpcPipes.Instance.HeartBeat(queueId);
        var alertSettings = QueueData.Instance.GetAlertSettings(queueId);
        QueueHealthMonitor healthResponse;
        // Polls every 100 ms with no timeout or retry limit, so the request blocks until a health
        // response for this queue exists.
        while (!HealthAPIModule.TryGetQueueHealthResponse(queueId, out healthResponse))
        {
          Thread.Sleep(100);
        }
        // The stored settings are returned with their engine status replaced by the live Alerting
        // value from the health response.
        alertSettings.AlertEngineStatus = healthResponse.Alerting;
        return alertSettings.JsonResponse();
      }));
    }

    private dynamic IsWhitelistEnabled(dynamic parameters)
    {
      int queueId = parameters.id;
      return this.TryCatchJson((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.View, o => {
        return new { Value = QueueData.Instance.IsWhitelistEnabledForQueue(queueId) }.JsonResponse();
      }));
    }

    private dynamic SetWhitelistEnabled(dynamic parameters)
    {
      int queueId = parameters.id;
      // The `{value}` segment is converted to bool, so it has to be a bool literal such as "true"
      // or "false".
      bool enabled = parameters.value;
      return this.TryCatchJson((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.Manage, o => {
        using (var context = DataExtensions.GetContext())
        {
          var queue = context.GetQueue(queueId);
          if (queue != null)
          {
            queue.WhiteListEnabled = enabled;
            context.SubmitChanges();
            return "Success".JsonResponse();
          }
          var response = ("No queue with QueueID " + queueId + " found!").JsonResponse();
          response.StatusCode = HttpStatusCode.NotFound;
          return response;
        }
      }));
    }

    private dynamic SetEmailOnExpiration(dynamic parameters)
    {
      int queueId = parameters.id;
      bool enabled = parameters.value;
      return this.TryCatchJson((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.Manage, o => {
        
        using (var context = DataExtensions.GetContext())
        {
          var queue = context.GetQueue(queueId);
          if (queue != null)
          {
            // This sets the same column that SaveQueueAlertSettings writes from
            // SendEmailsOnExpirations, so either endpoint overwrites the other.
            queue.SendEmailOnExpiration = enabled;
            context.SubmitChanges();
            return "Success".JsonResponse();
          }
          var response = ("No queue with QueueID " + queueId + " found!").JsonResponse();
          response.StatusCode = HttpStatusCode.NotFound;
          return response;
        }
      }));
    }

    private dynamic AddWhitelistedGroupsForQueue(dynamic parameters)
    {
      int queueId = parameters.id;
      return this.TryCatchJson((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.Manage, this.BindModel<WhiteListModel>((model, o) => {
        // Each group is added by its own data-layer call. An empty list adds nothing but still
        // returns "Success".
        foreach (var group in model.groups)
        {
        DataLayer.QueueData.Instance.AddWhitelistedAlertGroupForQueue(queueId, group.CN, group.Sam, group.Description);
      }
      return "Success".JsonResponse();
      })));
    }

    private dynamic DeleteWhitelistGroups(dynamic parameters)
    {
      int queueId = parameters.id;
      return this.TryCatchJson((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.Manage, this.BindModel<DeleteWhiteListGroupsModel>((model, o) => {
        // Model entries are sam strings, deleted one call each in list order.
        foreach (string sam in model.Groups)
        {
        DataLayer.QueueData.Instance.DeleteWhitelistedAlertGroupForQueue(queueId, sam);
      }
      return "Success".JsonResponse();
      })));
    }

   
    /// <summary>
    /// Single-group form of DeleteWhitelistGroups, taking the sam from the URL instead of a posted
    /// list.
    /// </summary>
    private dynamic DeleteWhitelistGroup(dynamic parameters)
    {
      int queueId = parameters.id;
      string sam = parameters.sam;

      return this.TryCatchJson((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.Manage, o => {
        DataLayer.QueueData.Instance.DeleteWhitelistedAlertGroupForQueue(queueId, sam);
        return "Success".JsonResponse();
      }));
    }
    private dynamic GetWhitelistedGroupsForQueue(dynamic parameters)
    {
      int queueId = parameters.id;
      // The data-layer result is returned as is, without JsonResponse, leaving Nancy to negotiate
      // its format.
      return this.TryCatchJson((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.View, o => DataLayer.QueueData.Instance.GetWhitelistedGroupsForQueue(queueId)));
    }

    private dynamic GetAlertRecipients(dynamic parameters)
    {
      // The queue value stays dynamic and reaches LicenceKey unconverted.
      var queue = parameters.queue;
      // TryCatchJson2 is used with no MinRoleInQueueJson, so this route makes no per-queue role
      // check.
      return this.TryCatchJson2((object)parameters, o => {
        // Stays 0 when the queue has no licence key or LicenseKey.Parse returns null. A key with
        // MaxAlertRecipients 25 gives {"Maximum":25}.
        var maxRecipients = 0;
        var licenceKey = DataLayer.QueueData.Instance.LicenceKey(queue);
        if (licenceKey != null)
        {
          var key = LicenseKey.Parse(licenceKey);
          if (key != null)
          {
            maxRecipients = key.MaxAlertRecipients;
          }
        }
        return new { Maximum = maxRecipients }.JsonResponse();
      });
    }
  }
}
