/*
 * Holds one signed-in user and their access token in static state shared by every caller in the
 * process. Initialize must run first: it loads the token from the Nancy request, starts an OpenID
 * Connect login when none exists, and refreshes an expired one. GetToken then hands out the token
 * and refreshes it when it is expired or near expiry, and Clear drops both values. Every refresh
 * blocks on its task with .Result.
 */
using Microsoft.Owin.Security;
using System;
using System.Security.Claims;
using Microsoft.AspNet.SignalR.Hubs;
using ChimeSH.Modules;
using ChimeSH.Startup;
using Nancy;
using Nancy.Security;


namespace ChimeSH.PresencePolling
{
    public static class PresenceTokenCache
    {

        public static ClaimsPrincipal User { get; private set; }
        private static AccessTokenResult _accessToken;


        public static void Initialize( NancyContext context)
        {
            User = context.GetMSOwinUser();
            // Blocks until the token lookup finishes, and a null result means the user has no
            // stored token yet.
            _accessToken = context.GetAccessToken().Result;

            if (_accessToken == null)
            {
                // Do an explicit challenge to have it redirect us to the AAD provider for authentication
                IAuthenticationManager authenticationManager = context.GetAuthenticationManager(false);
                var redirect = new AuthenticationProperties
                {
                    RedirectUri = "/Chime",
                    IsPersistent = true,
                    AllowRefresh = true
                };
                authenticationManager.Challenge(redirect, "OpenIdConnect");
                    
                // The challenge sends the browser to log in and then back to /Chime, while
                // throwing stops any further work in this request.
                throw new NotAuthorizedException("No AD Graph access token available for " + User?.Identity?.Name);
            }

            if (_accessToken.IsError)
            {
                throw new Exception("Error getting access token", _accessToken.Error);
            }

            if (_accessToken.IsExpired)
            {
                Log.Warn($"Access token for {User?.Identity?.Name} expired at {(_accessToken.Expires ?? DateTime.MinValue).ToString("u")}");
                try
                {
                    // The new result throws if the refresh response lacks either token, and the
                    // catch wraps that exception.
                    _accessToken = new AccessTokenResult(PkceAuth.RefreshToken(_accessToken.RefreshToken).Result);
                }
                catch (Exception e)
                {
                    throw new Exception("Error refreshing access token", e);
                }
            }
        }

        public static string GetToken()
        {
            // Two passes allow one refresh followed by one check of the refreshed token.
            const int MAX_ATTEMPTS = 2; // retry
            
            for (int attempt = 0; attempt < MAX_ATTEMPTS; attempt++)
            {
                if (_accessToken == null)
                {
                    throw new InvalidOperationException("No access token available");            
                }
                if (_accessToken.IsError)
                {
                    throw new InvalidOperationException("No access token is available", _accessToken.Error);
                }
                // Example: a token expiring in three minutes is refreshed here, and the next pass
                // returns it only if its new expiry is more than five minutes away; otherwise the
                // loop ends and the method throws.
                if (_accessToken.IsExpired || _accessToken.WillExpire)
                {
                    try
                    {
                        Log.Info($"Access token for {User?.Identity?.Name} will expire at {(_accessToken.Expires??DateTime.MinValue).ToString("u")}. Refreshing token");
                        _accessToken = new AccessTokenResult(PkceAuth.RefreshToken(_accessToken.RefreshToken).Result);
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Error refreshing access token", e);
                    }
                }
                else
                {
                    return _accessToken.AccessToken;
                }
            }
            throw new InvalidOperationException("Unable to obtain access token");
        }


        /// <summary>
        /// After this, GetToken throws until Initialize runs again.
        /// </summary>
        public static void Clear()
        {
            User = null;
            _accessToken = null;
        }


        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    }
}
