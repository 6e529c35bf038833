/*
 * Builds JSON and view responses for Nancy modules, and wraps route handlers so that any exception
 * is logged and turned into an error view or a JSON error with status 500. It also gates handlers
 * behind a minimum role: each gate looks up the user's role when it is called and returns either
 * the given handler or one that renders a not-authorized view or JSON. GetAccessToken
 * authenticates the "cookie" scheme from the request's OWIN environment and wraps either the
 * resulting properties or the caught exception in an AccessTokenResult.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;

using log4net;

using ChimeSH.Model.Common;

using Chime.Enums;

using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin;

using Nancy;
using Nancy.ModelBinding;
using Nancy.Owin;

using Newtonsoft.Json;

namespace ChimeSH.Modules
{
	public static class NancyModuleExtensions
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Shared anonymous payloads reused by every SuccessResponse and parameterless
		/// FailureResponse call.
		/// </summary>
		private static readonly object Success = new { success = true };
		private static readonly object Failure = new { success = false };

		public static object NotAuthorizedView(this INancyModule module) => module.View["Views/Home/NotAuthorized", new ModelBase(module.Context)];

		public static Response SuccessResponse(this INancyModule module) => NancyUtils.JsonResponse(Success);

		public static Response FailureResponse(this INancyModule module) => NancyUtils.JsonResponse(Failure);

		public static Response FailureResponse(this INancyModule module, string error, string? description = null)
		{
			// With no description the error text is repeated, so FailureResponse("timeout") yields
			// success=false, error="timeout", description="timeout".
			description ??= error;
			return NancyUtils.JsonResponse(new { success = false, error, description });
		}

		public static Response SuccessFailResponse(this INancyModule module, bool success, string? error = null, string? description = null)
		{
			// Same fallback, so a success call with no error leaves both error and description
			// null.
			description ??= error;
			return NancyUtils.JsonResponse(new { success, error, description });
		}

		public static Response NotAuthorizedJson(this NancyModule module) => NancyUtils.JsonResponse(new { error = "You are not authorized to perform this action" }).WithStatusCode(HttpStatusCode.Forbidden);

		/// <summary>
		/// Unauthenticated callers get status 420 (EnhanceYourCalm), which keeps them apart from
		/// the 403 that authenticated users without the role receive.
		/// </summary>
		public static Response NotAuthenticatedJson(this NancyModule module) => NancyUtils.JsonResponse(new { error = "You are not authenticated" }).WithStatusCode(HttpStatusCode.EnhanceYourCalm);

		public static object TryCatchView(this NancyModule module, dynamic? parameters, Func<dynamic?, dynamic?> method)
		{
			try
			{
				return method(parameters);
			}
			catch (Exception e)
			{
				// The log line holds the throwing method's name, which is empty when TargetSite is
				// null, followed by the HTTP method and URL from UrlData.
				Log.Error($"Exception in {e.TargetSite?.Name}{UrlData(module)}", e);

				var errorModel = new ErrorModel(e, module.Context);

				return module.View["Views/Shared/Error", errorModel];
			}
		}

		public static object TryCatchJson(this NancyModule module, dynamic? parameters, Func<dynamic?, dynamic?> method)
		{
			try
			{
				return method(parameters);
			}
			catch (Exception e)
			{
				Log.Error($"Exception in {e.TargetSite?.Name}{UrlData(module)}", e);

				return NancyUtils.JsonResponse(new { error = e.Message }).WithStatusCode(HttpStatusCode.InternalServerError);
			}
		}

		private static string UrlData(NancyModule module) => $" - {module.Context.Request.Method} {module.Context.Request.Url}";

		public static object TryCatchJson2(this NancyModule module, dynamic? parameters, Func<dynamic?, dynamic?> method)
		{
			try
			{
				return method(parameters);
			}
			catch (Exception e)
			{
				Log.Error($"Exception in {e.TargetSite?.Name}{UrlData(module)}", e);

				// Unwraps one level of AggregateException, so the JSON error shows the inner
				// message of a failed task rather than the aggregate's generic text.
				if (e is AggregateException ae)
				{
					e = ae.InnerException;
				}

				return module.FailureResponse(e.Message).WithStatusCode(HttpStatusCode.InternalServerError);
			}
		}

		public static Func<dynamic?, dynamic?> MinRoleView(this NancyModule module, MaxRolePermissions minRole, Func<dynamic?, dynamic?> method)
		{
			// The role is read when MinRoleView is called, not when the returned function runs,
			// and a null username is passed straight to the provider.
			return ChimeRoleProvider.GetMaximumRoleForUser(NancyUtils.GetUsername(module.Context)) >= minRole ? method : p => module.NotAuthorizedView();
		}

		public static Func<dynamic?, dynamic?> MinRoleJson(this NancyModule module, MaxRolePermissions minRole, Func<dynamic?, dynamic?> method)
		{
			var username = NancyUtils.GetUsername(module.Context);

			// A missing username returns the 420 JSON before any role lookup is done.
			if (username == null)
			{
				return p => module.NotAuthenticatedJson();
			}

			if (ChimeRoleProvider.GetMaximumRoleForUser(username) < minRole)
			{
				return p => module.NotAuthorizedJson();
			}

			return method;
		}

		public static Func<dynamic?, dynamic?> MinRoleInQueueView(this NancyModule module, int queueId, MaxRolePermissions minRole, Func<dynamic?, dynamic?> method)
		{
			return ChimeRoleProvider.GetMaximumRoleForUserInQueue(NancyUtils.GetUsername(module.Context), queueId) >= minRole ? method : p => module.NotAuthorizedView();
		}

		public static Func<dynamic?, dynamic?> MinRoleInQueueJson(this NancyModule module, int queueId, MaxRolePermissions minRole, Func<dynamic?, dynamic?> method)
		{
			var username = NancyUtils.GetUsername(module.Context);

			if (username == null)
			{
				return p => module.NotAuthenticatedJson();
			}

			return ChimeRoleProvider.GetMaximumRoleForUserInQueue(username, queueId) < minRole ? p => module.NotAuthorizedJson() : method;
		}

		public static Func<dynamic?, dynamic?> BindModel<T>(this NancyModule module, Func<T?, dynamic?, dynamic?> method)
		{
			// Binding happens right away from the current request, so the returned function reuses
			// this one model for any parameters it is later given.
			var model = module.Bind<T>();

			return p => method(model, p);
		}

		public static async Task<AccessTokenResult> GetAccessToken(this NancyModule module)
		{
			try
			{
				var environment = module.Context.GetOwinEnvironment();

				var owinContext = new OwinContext(environment);

				// Any exception from the OWIN lookup or authentication is caught below and
				// returned inside the result rather than thrown.
				var authenticatedResult = await owinContext.Authentication.AuthenticateAsync("cookie");
				var authenticationProperties = authenticatedResult.Properties;

				return new AccessTokenResult(authenticationProperties);
			}

			catch (Exception e)
			{
				Log.Error($"Exception in {e.TargetSite.Name}: {e.Message}", e);

				return new AccessTokenResult(e);
			}
		}

		public static async Task<AccessTokenResult> GetAccessToken(this NancyContext context)
		{
			try
			{
				var environment = context.GetOwinEnvironment();
				var owinContext = new OwinContext(environment);

				var authenticatedResult = await owinContext.Authentication.AuthenticateAsync("cookie");

				// Unlike the module overload, a null authentication result becomes an
				// AccessTokenResult carrying an "Unable to authenticate" exception instead of
				// failing on Properties.
				if (authenticatedResult == null)
					return new AccessTokenResult(new Exception("Unable to authenticate"));

				var authenticationProperties = authenticatedResult.Properties;

				return new AccessTokenResult(authenticationProperties);
			}

			catch (Exception e)
			{
				Log.Error($"Exception in {e.TargetSite.Name}: {e.Message}", e);

				return new AccessTokenResult(e);
			}
		}
	}
}
