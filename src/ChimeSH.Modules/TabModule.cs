/*
 * Serves the pages behind the /Tabs routes, each through TryCatchView. The two queue routes render
 * the same tab view and differ only in the client-side redirect URL built from the queue id. The
 * login start, login end and auth popup routes each render a fixed view.
 */
using System.Collections.Generic;
using System.Web;
using log4net;
using Microsoft.Owin.Security;
using Nancy;
using Nancy.Security;

namespace ChimeSH.Modules
{
    public class TabModule : NancyModule
    {
        public TabModule() : base("/Tabs")
        {
            Get["/Queue/{queueId}"] = GetQueueLandingPage;
            Get["/GuestDashboard/{queueId}"] = GetGuestDashboard;

            Get["/Login"] = LoginStart;
            Get["/LoginEnd"] = LoginEnd;

            Get["/AuthPopup"] = AuthPopup;
        }

        public object GetQueueLandingPage(object parameters)
        {
            // The queue id is read before the wrapper runs, and the lambda captures it; for queue
            // id 12 the redirect becomes /Chime/#!/queue/12.
            dynamic queueId = ((dynamic)parameters).queueId;
            return this.TryCatchView(parameters, o =>
            {
                ViewBag.RedirectUrl = "/Chime/#!/queue/" + queueId;
                return View["Views/Tabs/tab"];
            });
        }

        public object GetGuestDashboard(object parameters)
        {
            dynamic queueId = ((dynamic)parameters).queueId;
            return this.TryCatchView(parameters, o =>
            {
                // For queue id 12 this gives /Chime/#!/guest/dashboard/12/, which ends with a
                // slash, unlike the queue landing URL.
                ViewBag.RedirectUrl = string.Format("/Chime/#!/guest/dashboard/{0}/", queueId);
                return View["Views/Tabs/tab"];
            });
        }

        public object LoginStart(object parameters)
        {
            return this.TryCatchView(parameters, o => View["Views/Tabs/simple-start"]);
        }

        public object LoginEnd(object parameters)
        {
            return this.TryCatchView(parameters, o => View["Views/Tabs/simple-end"]);
        }

        public object AuthPopup(object parameters)
        {
            return this.TryCatchView(parameters, o => View["Views/Tabs/authPopup"]);
        }

    }
}
