using System;
using System.Linq;
using Microsoft.AspNet.SignalR.Hubs;

/// <summary>
/// Provides extension methods to the SignalR HubCallerContext object
/// </summary>
public static class HubCallerContextExtensions
{
    /// <summary>
    /// Gets the client transport, using this may cause a breaking change with future versions of SignalR.
    /// </summary>
    /// <param name="context">The caller context to extend.</param>
    /// <returns>The client transport, will return empty string on exception</returns>
    public static string GetTransport(this HubCallerContext context)
    {
        // Impelmented as extension for access to Context.QueryString in versions of signalR 2.0+
        try {
            // A missing key yields a default pair whose Value is null, so this returns an empty
            // string. The key match is case-sensitive.
            return (context.QueryString.FirstOrDefault(x => x.Key == "transport").Value) ?? string.Empty;
        } catch (Exception) {
            return string.Empty;
        }
    }

    public static string GetReferrer(this HubCallerContext context)
    {
        try {
            // "Referer" is the HTTP header's own spelling. Any failure falls through to an empty
            // string.
            return context.Headers.FirstOrDefault(x => x.Key == "Referer").Value ?? string.Empty;
        } catch (Exception) {
        }
        return string.Empty;
    }
}
