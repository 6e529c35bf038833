/*
 * Signs in through Chime's real Startup over HTTPS against the directory service at the
 * AuthorityHost from settings. The clients keep cookies and follow each redirect by hand. One test
 * uses the browser code flow and checks that only an administrator reaches the SMTP settings. The
 * other takes an id_token straight from the authorize endpoint, as the Teams tab does, and posts
 * it to SignInWithToken. StartChime, NewBrowser and SignInForm are internal static so other test
 * classes in the assembly can call them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Chime.Settings;
using Chime.Tests.Bots;
using DataLayer;
using DataLayer.DTOs;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Chime.Tests.Web
{
    /// <summary>
    /// Sign-in through Chime's own Startup over HTTPS (port 18443) against the Microsoft cloud stand-in that test.sh
    /// starts (settings.xml's AuthorityHost), with the directory users of stubs/MicrosoftCloud/directory.json.
    /// </summary>
    [Collection("Settings")]
    public class SignInTests
    {
        private const string Url = "https://127.0.0.1:18443/Chime/";
        internal const string Admin = "ada.admin@chimelocal.onmicrosoft.com";

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before each one. The admin
        /// expert is created only when the login is not already an administrator, so repeated runs
        /// add no duplicate.
        /// </summary>
        public SignInTests()
        {
            if (!ExpertData.Instance.GetExpertMembershipsLoginName(Admin).IsAdmin)
            {
                AdminData.Instance.CreateExpert(new CreateExpertModel { sip = "sip:" + Admin, firstName = "Ada", lastName = "Admin", email = Admin, loginName = Admin, maxConcur = 2, maxDay = 20, isAdmin = true, organizationName = "Default" }, null);
            }
        }

        [Fact]
        public async Task ADirectoryAdministratorSignsInAndReadsTheSmtpSettingsAnotherUserIsRefused()
        {
            using (StartChime())
            using (var admin = NewBrowser())
            using (var guest = NewBrowser())
            {
                // Login answers with a redirect whose Location is the authorize URL that the form
                // fields are copied from.
                var login = await admin.GetAsync("Login");
                // The form post redirects back to Chime with an authorization code in the query.
                var back = (await SignInForm(admin, login.Headers.Location, Admin, "Ada-pass-1")).Headers.Location;
                Assert.StartsWith(Url + "?code=", back.ToString());
                // Visiting that return URL answers with another redirect; the client's cookie
                // container keeps any cookie it sets for the next request.
                Assert.Equal(HttpStatusCode.Redirect, (await admin.GetAsync(back)).StatusCode);
                Assert.Contains("\"SmtpPort\":", await admin.GetStringAsync("Admin/GetSmtpSettings"));

                login = await guest.GetAsync("Login");
                await guest.GetAsync((await SignInForm(guest, login.Headers.Location, "gus.guest@chimelocal.onmicrosoft.com", "Gus-pass-1")).Headers.Location);
                // A signed-in user who is not an administrator gets 403, not a redirect to sign
                // in.
                Assert.Equal(HttpStatusCode.Forbidden, (await guest.GetAsync("Admin/GetSmtpSettings")).StatusCode);
                var user = JObject.Parse(await guest.GetStringAsync("User"));
                Assert.Equal(new[] { "Gus Guest", "gus.guest@chimelocal.onmicrosoft.com" }, new[] { (string)user["DisplayName"], (string)user["Email"] });
            }
        }

        [Fact]
        public async Task TheTeamsTabSignsInWithAnIdTokenFromTheDirectory()
        {
            using (StartChime())
            using (var tab = NewBrowser())
            {
                // Asks for an id_token directly (implicit flow) with the tab's end page as
                // redirect_uri, which is escaped because it is a full URL.
                var authorize = new Uri(ChimeSettings.Directory.AzureAD.AuthorityHost + "/" + ChimeSettings.Directory.AzureAD.AzureADTenantID + "/oauth2/v2.0/authorize"
                    + "?response_type=id_token&scope=openid%20profile&nonce=tab-nonce&redirect_uri=" + Uri.EscapeDataString(Url + "tab-auth-end")
                    + "&client_id=" + ChimeSettings.Directory.AzureAD.AzureADClientID);
                var answer = (await SignInForm(tab, authorize, Admin, "Ada-pass-1")).Headers.Location.Fragment;
                // 9 is the length of "id_token="; the token runs from there to the next '&' or the
                // end of the fragment.
                var idToken = answer.Substring(answer.IndexOf("id_token=") + 9).Split('&')[0];

                var signedIn = await tab.PostAsync("SignInWithToken", TeamsBotTests.Json(new { idToken }));
                Assert.Equal(HttpStatusCode.OK, signedIn.StatusCode);
                Assert.Contains("\"SmtpPort\":", await tab.GetStringAsync("Admin/GetSmtpSettings"));
            }
        }

        internal static IDisposable StartChime()
        {
            // Chime's base HTTPS URL is set to this server's address before the app starts.
            ChimeSettings.WebServer.BaseHttpsUrl = Url;
            var options = new StartOptions();
            options.Urls.Add(Url);
            return WebApp.Start<ChimeSH.Startup.Startup>(options);
        }

        /// <summary>A client that keeps cookies and does not follow redirects, as the tests follow them step by step.</summary>
        internal static HttpClient NewBrowser() =>
            new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(Url) };

        /// <summary>Posts the stand-in's sign-in form: the authorization request's fields, the user name and password.</summary>
        internal static Task<HttpResponseMessage> SignInForm(HttpClient browser, Uri authorize, string user, string password)
        {
            // Every query pair must contain '='. A bare name would make parts[1] throw.
            var fields = new List<KeyValuePair<string, string>>();
            foreach (var pair in authorize.Query.TrimStart('?').Split('&'))
            {
                var parts = pair.Split('=');
                fields.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1])));
            }
            fields.Add(new KeyValuePair<string, string>("username", user));
            fields.Add(new KeyValuePair<string, string>("password", password));
            // Posts to the authorize URL's path without its query, since the query's fields are
            // now in the form body.
            return browser.PostAsync(authorize.GetLeftPart(UriPartial.Path), new FormUrlEncodedContent(fields));
        }
    }
}
