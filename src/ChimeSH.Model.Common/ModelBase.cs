using ChimeSH.Model;
using log4net;
using Newtonsoft.Json;
using Nancy;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;
using System.Security.Claims;
using Chime.Settings;
using Owin;
using DataLayer;

namespace ChimeSH.Model.Common
{
    public class ModelBase
    {
        private readonly static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        [JsonIgnore]
        public IPrincipal User { get; }

        /// <summary>
        /// Read from settings on every access rather than captured at construction.
        /// </summary>
        public string ApplicationInsightsKey
        {
            get { return ChimeSettings.Logging.ApplicationInsightsKey; }
        }

        /// <summary>
        /// Leaves User null, for subclasses built without a request context.
        /// </summary>
        protected ModelBase() { }

        /// <summary>
        /// Reads the principal from the OWIN environment in the Nancy context. A missing key or
        /// wrong cast is logged and leaves User null.
        /// </summary>
        public ModelBase(NancyContext context)
        {
            if (context != null)
            {
                try
                {
                    IDictionary<string, object> owinContext = (IDictionary<string, object>)context.Items["OWIN_REQUEST_ENVIRONMENT"];
                    User = (IPrincipal)owinContext["server.User"];
                }
                catch (Exception e)
                {
                    Log.Error("Exception in " + e.TargetSite.Name, e);
                }
            }
            else
            {
                Log.Warn("NancyContext context is null");
            }
        }
    }

    public class ErrorModel : ModelBase
    {
        public string Message { get; }
        public string StackTrace { get; }

        public ErrorModel(string message, NancyContext context) : base(context)
        {
            Message = message;
            // Empty rather than null, so both constructors always expose a string.
            StackTrace = String.Empty;
        }

        public ErrorModel(Exception ex, NancyContext context) : base(context)
        {
            Message = ex.Message;
            StackTrace = ex.StackTrace;
        }
    }
}
