using ChimeSH.Model.Admin;
using Chime.Enums;
using log4net;
using Nancy;
using System;

namespace ChimeSH.Modules.Admin
{
    /// <summary>
    /// Get and set webclient seeker status and url
    /// </summary>
    [Obsolete]
    public class WebclientSeekerModule : NancyModule
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Add paths that can be called from the browser
        /// </summary>
        public WebclientSeekerModule()
        {
            // The routes stay registered so that callers get a JSON failure reading "Obsolete"
            // instead of a missing route.
            Get["/Admin/wcseeker"] = GetWebClientDetails;
            Put["/Admin/wcseeker/Edit"] = EditWebClientSeeker;
            Post["/Admin/wcseeker/Validate"] = ValidateWebClientSeeker;
        }

        /// <summary>
        /// Get the webclient url and status
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        [Obsolete]
        private dynamic GetWebClientDetails(dynamic parameters)
        {
            // The cast to object keeps this call statically bound, because C# cannot dispatch an
            // extension method when an argument is dynamic. The View role check wraps the reply,
            // so it still applies before "Obsolete" is returned.
            return this.TryCatchJson2((object) parameters, this.MinRoleJson(MaxRolePermissions.View, o =>
            {
                return this.FailureResponse("Obsolete");
            }));
        }

        /// <summary>
        /// Change the webclient url and status
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        [Obsolete]
        private dynamic EditWebClientSeeker(dynamic parameters)
        {
            // Same wrapping as the get route, with the request bound to a WebclientSeekerModel
            // before the fixed reply.
            return this.TryCatchJson2((object) parameters, this.MinRoleJson(MaxRolePermissions.View,
                this.BindModel<WebclientSeekerModel>((model, o) =>
                {
                    return this.FailureResponse("Obsolete");
                })));
        }

        /// <summary>
        /// Checks a url to see if it's a webclient page, returns a response based on the page
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        [Obsolete]
        private dynamic ValidateWebClientSeeker(dynamic parameters)
        {
            return this.TryCatchJson2((object) parameters, this.MinRoleJson(MaxRolePermissions.View,
                this.BindModel<ValidateDispatcherModel>((model, o) =>
                {
                    return this.FailureResponse("Obsolete");
                })));
        }
    }
}
