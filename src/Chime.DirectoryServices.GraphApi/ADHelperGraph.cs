/*
 * Implements the directory service against Azure AD through the Graph API. Most instance methods
 * call the static GetClient overloads to build a new GraphServiceClient, send one filtered query
 * for users, groups, teams or presence, and map the results into ADUser, ChannelInfo, strings or
 * dictionaries. Authentication is app-only through an MSAL confidential client, using either a
 * certificate from the local machine store or a client secret as settings choose; overloads that
 * take an access token attach it as given. Most lookups count as a match only when exactly one
 * object comes back. Filters are built by the private StripSip, MapProp, GetEqualsFilter,
 * GetSearchFilter and EscapeFilterValue helpers, and extension methods such as PagedUserResults
 * collect results across pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.Settings;
using Microsoft.Graph;
using Microsoft.Identity.Client;

namespace Chime.DirectoryServices.GraphApi
{
	public class ADHelperGraph : IDirectoryService
	{
		#region privates

		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Reads the AzureAD settings on every call and picks certificate or secret authentication.
		/// Nothing is cached, so each call builds a new client and a new confidential client
		/// application.
		/// </summary>
		public static GraphServiceClient GetClient()
		{
			if (ChimeSettings.Directory.AzureAD.UseCertificate)
			{
				X509Certificate2 cert = GetCertificate(ChimeSettings.Directory.AzureAD.CertificateThumbprint);
				return GetClient(ChimeSettings.Directory.AzureAD.AzureADTenantID, ChimeSettings.Directory.AzureAD.AzureADClientID, cert);
			}

			return GetClient(ChimeSettings.Directory.AzureAD.AzureADTenantID, ChimeSettings.Directory.AzureAD.AzureADClientID, ChimeSettings.Directory.AzureAD.AzureADSecret);
		}

		/// <summary>
		/// Searches LocalMachine\My by thumbprint with validOnly set to false, so expired or
		/// untrusted certificates are still returned. When several match, the one with the latest
		/// NotBefore wins; when none match the result is null. The store is closed in the finally
		/// block even if Find throws.
		/// </summary>
		public static X509Certificate2 GetCertificate(string certificateThumbprint)
		{
			X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			try
			{
				store.Open(OpenFlags.ReadOnly);
				return store.Certificates.Find(X509FindType.FindByThumbprint, certificateThumbprint, false).OfType<X509Certificate2>().OrderByDescending(c => c.NotBefore).FirstOrDefault();
			}
			finally
			{
				store.Close();
			}
		}

		private static void LogRequest(HttpRequestMessage request)
		{
			Log.Debug($"Graph API Request {request.Method} {request.RequestUri}");
		}
		
		/// <summary>
		/// The authority is AuthorityHost followed by the tenant ID, and the false argument turns
		/// off authority validation, so a custom or sovereign host can be used.
		/// </summary>
		private static GraphServiceClient GetClient(string azureADTenantID, string azureADClientID, X509Certificate2 cert)
		{
			var confidentialClientApp = ConfidentialClientApplicationBuilder
				.Create(azureADClientID)
				.WithCertificate(cert)
				.WithAuthority($"{ChimeSettings.Directory.AzureAD.AuthorityHost}/{azureADTenantID}", false)
				.Build();
			
			  // The delegate runs before each Graph request and asks MSAL for an app-only token
			  // with the .default scope, which covers the application permissions granted to the
			  // client. BaseUrl points requests at the configured endpoint instead of the SDK
			  // default.
			  return new GraphServiceClient(new DelegateAuthenticationProvider(async (request) => {
  					var result = await confidentialClientApp.AcquireTokenForClient(new[] { "https://graph.microsoft.com/.default" }).ExecuteAsync();
  					request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
				})) { BaseUrl = ChimeSettings.Directory.AzureAD.GraphApiEndpoint };
		}

		/// <summary>
		/// Mirrors the certificate overload; only the credential passed to the builder differs.
		/// </summary>
		private static GraphServiceClient GetClient(string azureADTenantID, string azureADClientID, string azureADSecret)
		{
			var confidentialClientApp = ConfidentialClientApplicationBuilder
				.Create(azureADClientID)
				.WithAuthority($"{ChimeSettings.Directory.AzureAD.AuthorityHost}/{azureADTenantID}", false)
				.WithClientSecret(azureADSecret)
				.Build();

			return new GraphServiceClient(new DelegateAuthenticationProvider(async (request) => {
				var result = await confidentialClientApp.AcquireTokenForClient(new[] { "https://graph.microsoft.com/.default" }).ExecuteAsync();
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
			})) { BaseUrl = ChimeSettings.Directory.AzureAD.GraphApiEndpoint };
		}

		/// <summary>
		/// Attaches the caller's bearer token unchanged to every request and never refreshes it, so
		/// the client works only while that token is valid. Task.FromResult(0) only gives the async
		/// lambda something to await.
		/// </summary>
		public static GraphServiceClient GetClient(string accessToken)
		{
			return new GraphServiceClient(new DelegateAuthenticationProvider(async (request) =>
			{
				await Task.FromResult(0);
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
			})) { BaseUrl = ChimeSettings.Directory.AzureAD.GraphApiEndpoint };
		}

		/// <summary>
		/// Matches the UPN exactly, with quotes doubled by EscapeFilterValue, and takes the first
		/// user on the first page. It throws ArgumentException when no user matches, so callers
		/// such as CreateMeetingGetJoinUrl stop instead of going on with a null id.
		/// </summary>
		public static async Task<string> GetUserId(string userUpn)
		{
			var user = (await GetClient()
				.Users
				.Request()
				.Filter($"userPrincipalName eq '{EscapeFilterValue(userUpn)}'")
				.GetAsync()).FirstOrDefault();

			if (user == null)
			{
				throw new ArgumentException($"No user found with upn {userUpn}", nameof(userUpn));
			}

			return user.Id;
		}

		/// <summary>
		/// Posts the whole id list in a single getPresencesByUserId call, flattens the paged
		/// results into id and availability pairs, and maps each pair through MapResult; a repeated
		/// id overwrites its earlier entry. Every failure is logged and gives an empty dictionary,
		/// so an empty result can mean either no users or an error. A 403 is logged only as a
		/// warning.
		/// </summary>
		public static async Task<Dictionary<string, PresenceAvailability>> GetPresences(List<string> userGraphIds)
		{
			var client = GetClient();
			if (client == null)
			{
				Log.Error("Could not initialize Azure AD client");
				return new Dictionary<string, PresenceAvailability>();
			}

			try
			{
				var presence = await client
					.Communications
					.GetPresencesByUserId(userGraphIds)
					.Request()
					.PostAsync();

				var graphReponse = await presence.PagedPresenceResults(p => new KeyValuePair<string, string>(p.Id, p.Availability));
				var ret = new Dictionary<string, PresenceAvailability>();
				foreach (var key in graphReponse)
				{
					ret[key.Key] = MapResult(key.Value);
				}

				return ret;
			}
			catch (ServiceException sx)
			{
				if (sx.StatusCode == HttpStatusCode.Forbidden)
				{
					Log.Warn("Presence Polling request Forbidden - Graph Permission Presence.Read.All is revoked.");
				}
				else
				{
					Log.Error($"Exception in {sx.TargetSite.Name}: {sx.Message}", sx);
				}

				return new Dictionary<string, PresenceAvailability>();
			}
			catch (Exception x)
			{
				Log.Error($"Exception in {x.TargetSite.Name}: {x.Message}", x);
				return new Dictionary<string, PresenceAvailability>();
			}
		}

		/// <summary>
		/// Same flow as the settings-based overload, but the request runs under whatever identity
		/// and permissions the supplied access token carries.
		/// </summary>
		public static async Task<Dictionary<string, PresenceAvailability>> GetPresences(List<string> userGraphIds, string accessToken)
		{
			var client = GetClient(accessToken);
			if (client == null)
			{
				Log.Error("Could not initialize Azure AD client");
				return new Dictionary<string, PresenceAvailability>();
			}

			try
			{
				var presence = await client
					.Communications
					.GetPresencesByUserId(userGraphIds)
					.Request()
					.PostAsync();

				var graphReponse = await presence.PagedPresenceResults(p => new KeyValuePair<string, string>(p.Id, p.Availability));
				var ret = new Dictionary<string, PresenceAvailability>();
				foreach (var key in graphReponse)
				{
					ret[key.Key] = MapResult(key.Value);
				}

				return ret;
			}
			catch (ServiceException sx)
			{
				if (sx.StatusCode == HttpStatusCode.Forbidden)
				{
					Log.Warn("Presence Polling request Forbidden - Graph Permission Presence.Read.All is revoked.");
				}
				else
				{
					Log.Error($"Exception in {sx.TargetSite.Name}: {sx.Message}", sx);
				}

				return new Dictionary<string, PresenceAvailability>();
			}
			catch (Exception x)
			{
				Log.Error($"Exception in {x.TargetSite.Name}: {x.Message}", x);
				return new Dictionary<string, PresenceAvailability>();
			}
		}

		/// <summary>
		/// Folds the idle variants into their base state, so AvailableIdle becomes Available and
		/// BusyIdle becomes Busy. Matching is case-sensitive, and any other string, null included,
		/// gives default(PresenceAvailability), the enum's value 0.
		/// </summary>
		private static PresenceAvailability MapResult(string availability)
		{
			switch (availability)
			{
				case "Available":
				case "AvailableIdle":
					return PresenceAvailability.Available;
				case "Busy":
				case "BusyIdle":
					return PresenceAvailability.Busy;
				case "DoNotDisturb":
					return PresenceAvailability.DoNotDisturb;
				case "BeRightBack":
					return PresenceAvailability.BeRightBack;
				case "Away":
					return PresenceAvailability.Away;
				case "Offline":
					return PresenceAvailability.Offline;
				case "PresenceUnknown":
					return PresenceAvailability.PresenceUnknown;
				default:
					return default(PresenceAvailability);
			}
		}

		#endregion

		/// <summary>
		/// A null argument falls back to the configured creator, while an empty string is not
		/// replaced and throws. The UPN is resolved to an object id first, then a one-hour meeting
		/// starting now is created under that user and its join URL is returned.
		/// </summary>
		public async Task<string> CreateMeetingGetJoinUrl(string creatorUsername = null)
		{
			creatorUsername = creatorUsername ?? ChimeSettings.Directory.AzureAD.OnlineMeetingCreatorUsername;
			if (string.IsNullOrEmpty(creatorUsername))
			{
				throw new InvalidOperationException("Cannot create onlineMeeting without specifying a user as creator");
			}

			var userGraphId = await GetUserId(creatorUsername);

			var client = GetClient();
			// Online meetings go through the beta endpoint. Only this client is switched, because
			// GetClient returns a new instance on every call.
			client.BaseUrl = ChimeSettings.Directory.AzureAD.GraphBetaApiEndpoint;

			var meeting = new OnlineMeeting()
			{
				StartDateTime = DateTimeOffset.UtcNow,
				EndDateTime = DateTimeOffset.UtcNow.AddHours(1),
				Subject = "Chime Session"
			};

			var createdMeeting = await client.Users[userGraphId].OnlineMeetings.Request().AddAsync(meeting);

			return createdMeeting.JoinWebUrl;

		}

		/// <summary>
		/// Uses property.Property directly as the attribute name instead of MapProp. It returns
		/// true only when the first page holds exactly one user; zero users, several users or any
		/// exception give false. Because the call blocks on .Result, errors arrive wrapped in
		/// AggregateException and land in the general handler.
		/// </summary>
		public bool CheckUserExists(string name, NameProperty property)
		{
			try
			{
				var userPage = GetClient()
					.Users
					.Request()
					.Filter($"{property.Property} eq '{EscapeFilterValue(name)}'")
					.GetAsync().Result;

				if (userPage.Count == 1)
				{
					return true;
				}

				return false;
			}
			catch (Exception x)
			{
				Log.Error($"Exception in {x.TargetSite.Name}", x);
				return false;
			}
		}

		/// <summary>
		/// Strips a "sip:" prefix for SipUri lookups, builds an equality filter and returns the
		/// requested property of the single match. No match, several matches or a Graph error give
		/// null. GetClient is called outside the try, so errors while building the client propagate
		/// to the caller.
		/// </summary>
		public string GetUserProperty(string name, NameProperty lookupProperty, NameProperty desiredProperty)
		{
			var client = GetClient();

			name = StripSip(name, lookupProperty);
			string filter = GetEqualsFilter(lookupProperty, name);


			try
			{
				var userPage = client
					.Users
					.Request()
					.Filter(filter)
					.GetAsync().Result;

				if (userPage.Count == 1)
				{
					var user = userPage.First();
					return user.GetProperty(desiredProperty);
				}
			}
			catch (Exception x)
			{
				Log.Error($"Filter: {filter} name: {name} lookupProperty: {lookupProperty}");
				Log.Error($"Exception in {x.TargetSite.Name}", x);
			}

			return null;
		}

		/// <summary>
		/// When exactly one user matches, adds one entry per requested property, keyed by
		/// prop.Display; properties with the same Display value overwrite each other. Otherwise the
		/// dictionary stays empty. There is no handler, so Graph errors reach the caller wrapped in
		/// AggregateException by .Result.
		/// </summary>
		public Dictionary<string, string> GetUserProperty(string name, NameProperty lookupProperty, params NameProperty[] desiredProperties)
		{
			var client = GetClient();

			name = StripSip(name, lookupProperty);

			var dictionary = new Dictionary<string, string>();
			string filter = GetEqualsFilter(lookupProperty, name);

			var userPage = client
				.Users
				.Request()
				.Filter(filter)
				.GetAsync().Result;

			if (userPage.Count == 1)
			{
				var user = userPage.First();
				foreach (var prop in desiredProperties)
				{
					dictionary[prop.Display] = user.GetProperty(prop);
				}
			}

			return dictionary;
		}

		/// <summary>
		/// Strips a "sip:" prefix and matches the UPN exactly. The UPN fills DistinguishedName,
		/// SAMAccountName and the rebuilt SipURI, and the display name fills both name fields. No
		/// match or several matches give an empty ADUser rather than null.
		/// </summary>
		public ADUser GetUser(string sipUri)
		{
			var client = GetClient();
			if (client == null)
			{
				Log.Error("Could not initialize Azure AD client");
				return new ADUser();
			}

			if (sipUri.StartsWith("sip:"))
			{
				sipUri = sipUri.Substring(4);
			}

			var userPage = client
				.Users
				.Request()
				.Filter($"userPrincipalName eq '{EscapeFilterValue(sipUri)}'")
				.GetAsync().Result;

			if (userPage.Count == 1)
			{
				var user = userPage.First();
				return new ADUser()
				{
					DisplayName = user.DisplayName,
					CommonName = user.DisplayName,
					DistinguishedName = user.UserPrincipalName,
					Email = user.Mail,
					GivenName = user.GivenName,
					SAMAccountName = user.UserPrincipalName,
					SipURI = $"sip:{user.UserPrincipalName}",
					Surname = user.Surname
				};
			}

			return new ADUser();
		}

		/// <summary>
		/// Finds the user through the raw lookupProp.Property attribute, then makes a second
		/// request for the photo bytes and copies them into an array. The user search runs outside
		/// the try, so its errors propagate.
		/// </summary>
		public byte[] GetImgThumbnail(string name, NameProperty lookupProp)
		{
			var client = GetClient();

			var userPage = client
				.Users
				.Request()
				.Filter($"{lookupProp.Property} eq '{EscapeFilterValue(name)}'")
				.GetAsync().Result;

			if (userPage.Count == 1)
			{
				try
				{
					var user = userPage.First();

					var photoStream = client
						.Users[user.Id]
						.Photo
						.Content
						.Request()
						.GetAsync().Result;

					using (var ms = new System.IO.MemoryStream())
					{
						photoStream.CopyTo(ms);

						return ms.ToArray();
					}
				}
				catch (AggregateException x)
				{
					// The error codes ErrorItemNotFound and ImageNotFound mean the user has no
					// photo, so null is returned without logging; any other failure is logged and
					// also gives null.
					if (x.InnerException is ServiceException sx)
					{
						if (sx.Error.Code == "ErrorItemNotFound" || sx.Error.Code == "ImageNotFound")
						{
							return null;
						}
					}

					// Logs the inner exception when there is one, so the message names the Graph
					// failure instead of the AggregateException wrapper.
					var ex = x.InnerException ?? x;
					Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
				}
				catch (Exception x)
				{
					Log.Error($"Exception in {x.TargetSite.Name}", x);
				}
			}

			return null;
		}

		/// <summary>
		/// Applies the same escaped term as a prefix to display name, mail and UPN, and collects
		/// every page through PagedUserResults. Unlike GetUser, DistinguishedName holds the object
		/// id here. Any error gives an empty list.
		/// </summary>
		public async Task<List<ADUser>> SearchUsers(string searchTerm)
		{
			try
			{
				var escapedTerm = EscapeFilterValue(searchTerm);
				var response = await GetClient()
					.Users
					.Request()
					.Filter($"startswith(displayName,'{escapedTerm}') or startswith(mail,'{escapedTerm}') or startswith(userPrincipalName,'{escapedTerm}')")
					.GetAsync();

				return await response.PagedUserResults(user => new ADUser()
				{
					DisplayName = user.DisplayName,
					CommonName = user.DisplayName,
					DistinguishedName = user.Id,
					Email = user.Mail,
					GivenName = user.GivenName,
					SAMAccountName = user.UserPrincipalName,
					SipURI = $"sip:{user.UserPrincipalName}",
					Surname = user.Surname
				});
			}
			catch (Exception x)
			{
				Log.Error($"Exception in {x.TargetSite.Name}", x);
				return new List<ADUser>();
			}
		}

		/// <summary>
		/// Removes asterisks so wildcard-style input becomes a plain prefix, then filters on one
		/// property. For example, "sip:jo*" with SipUri becomes "sip:jo", then
		/// startswith(userPrincipalName, 'jo') after GetSearchFilter strips the prefix. A null term
		/// throws at Replace and is caught, giving an empty list.
		/// </summary>
		public async Task<List<string>> SearchUsers(string searchTerm, NameProperty lookupProperty, NameProperty desiredProperty)
		{
			var client = GetClient();
			if (client == null)
			{
				Log.Error("Could not initialize Azure AD client");
				return new List<string>();
			}

			try
			{
				searchTerm = searchTerm.Replace("*", "");
				var filter = GetSearchFilter(lookupProperty, searchTerm);
				Log.Debug(filter);

				var response = await client
					.Users
					.Request()
					.Filter(filter)
					.GetAsync();

				return await response.PagedUserResults(user => user.GetProperty(desiredProperty));
			}
			catch (Exception x)
			{
				Log.Error($"Exception in {x.TargetSite.Name}", x);
				return new List<string>();
			}
		}

		public string GetDomain(string name, NameProperty lookupProperty)
		{
			var client = GetClient();
			if (client == null)
			{
				Log.Error("Could not initialize Azure AD client");
				return null;
			}

			name = StripSip(name, lookupProperty);
			string filter = GetEqualsFilter(lookupProperty, name);

			var userPage = client
				.Users
				.Request()
				.Filter(filter)
				.GetAsync().Result;

			if (userPage.Count == 1)
			{
				return userPage.First().UserPrincipalName.Split('@').LastOrDefault();
			}

			return null;
		}

		/// <summary>
		/// Null, empty or asterisk-only input sends an unfiltered request, so every group in the
		/// tenant is paged through. There is no handler, so errors reach the caller.
		/// </summary>
		public async Task<IEnumerable<string>> SearchGroups(string searchTerm, NameProperty lookupProperty, NameProperty desiredProperty)
		{
			var client = GetClient();
			if (client == null)
			{
				Log.Error("Could not initialize Azure AD client");
				return new List<string>();
			}

			searchTerm = (searchTerm ?? String.Empty).Replace("*", "");
			IGraphServiceGroupsCollectionPage response;
			if (searchTerm != String.Empty)
			{
				var filter = GetSearchFilter(lookupProperty, searchTerm);
				response = await client.Groups.Request().Filter(filter).GetAsync();
			}
			else
			{
				response = await client.Groups.Request().GetAsync();
			}

			return await response.PagedGroupResults(group => group.GetProperty(desiredProperty));
		}

		/// <summary>
		/// Unlike the single-property overload, this one always applies a filter, so an empty term
		/// becomes startswith(prop, ''). Each group becomes a dictionary keyed by NameProperty with
		/// one entry per requested property.
		/// </summary>
		public async Task<IEnumerable<Dictionary<NameProperty, string>>> SearchGroups(string searchTerm, NameProperty lookupProperty, params NameProperty[] desiredProperties)
		{
			var client = GetClient();
			if (client == null)
			{
				Log.Error("Could not initialize Azure AD client");
				return new List<Dictionary<NameProperty, string>>();
			}

			searchTerm = (searchTerm ?? String.Empty).Replace("*", "");
			var filter = GetSearchFilter(lookupProperty, searchTerm);

			var response = await client.Groups.Request().Filter(filter).GetAsync();
			return await response.PagedGroupResults(group =>
			{
				var dictionary = new Dictionary<NameProperty, string>();
				foreach (var prop in desiredProperties)
				{
					dictionary[prop] = group.GetProperty(prop);
				}

				return dictionary;

			});
		}

		/// <summary>
		/// For SipUri lookups, GetEqualsFilter strips the prefix. Exactly one matching group is
		/// required, otherwise the result is null, and Graph errors propagate through .Result.
		/// </summary>
		public string GetGroupProperty(string name, NameProperty lookupProperty, NameProperty desiredProperty)
		{
			var client = GetClient();
			if (client == null)
			{
				Log.Error("Could not initialize Azure AD client");
				return null;
			}

			string filter = GetEqualsFilter(lookupProperty, name);

			var groupPage = client
				.Groups
				.Request()
				.Filter(filter)
				.GetAsync().Result;

			if (groupPage.Count == 1)
			{
				var group = groupPage.First();
				return group.GetProperty(desiredProperty);
			}

			return null;
		}

		/// <summary>
		/// Resolves a single group with an equality filter, then pages through its direct members.
		/// Each user adds its requested property, and each nested group recurses by object id,
		/// because UniqueName maps to "id". PageMemberResults flattens the lists. Any other member
		/// type throws NotImplementedException, which the outer handler catches, so the whole call
		/// returns an empty list.
		/// </summary>
		public async Task<List<string>> GetGroupUserMembers(string groupName, NameProperty groupProperty, NameProperty desiredUserProperty)
		{
			var client = GetClient();
			if (client == null)
			{
				Log.Error("Could not initialize Azure AD client");
				return new List<string>();
			}

			try
			{
				var filter = GetEqualsFilter(groupProperty, groupName);

				var groupsPage = await client
					.Groups
					.Request()
					.Filter(filter).GetAsync();

				if (groupsPage.Count == 1)
				{
					var group = groupsPage.First();

					return await(await client
							.Groups[group.Id]
							.Members
							.Request()
							.GetAsync())
						.PageMemberResults(async member => member switch
						{
							User u => new List<string>()
							{
								u.GetProperty(desiredUserProperty)
							},
							Group g => await GetGroupUserMembers(g.Id, NameProperty.UniqueName, desiredUserProperty),
							_ => throw new NotImplementedException($"No implementation for object type: {member.GetType().Name}")
						});
				}
			}
			catch (Exception x)
			{
				Log.Error($"Exception in {x.TargetSite.Name}", x);
			}

			return new List<string>();
		}

		/// <summary>
		/// Requests NameProperty.SipUri for every user member, including users reached through
		/// nested groups.
		/// </summary>
		public async Task<List<string>> GetGroupMemberAddresses(string groupName, NameProperty groupProperty)
		{
			return await GetGroupUserMembers(groupName, groupProperty, NameProperty.SipUri);
		}

		/// <summary>
		/// Compares against the expanded member list with List.Contains, an exact and
		/// case-sensitive string match. Because lookup failures produce an empty list, they show up
		/// here as false.
		/// </summary>
		public async Task<bool> IsUserInGroup(string userName, NameProperty userProperty, string groupName, NameProperty groupProperty)
		{
			var members = await GetGroupUserMembers(groupName, groupProperty, userProperty);
			return members.Contains(userName);
		}

		/// <summary>
		/// Does nothing, since this implementation keeps no cache.
		/// </summary>
		public void ClearCache() { }

		/// <summary>
		/// Returns true when reading one user gives exactly one result, so a tenant with no users
		/// gives false. Exceptions propagate unchanged.
		/// </summary>
		public async Task<bool> TestConnection()
		{
			var client = GetClient();

			var users = await client.Users.Request().Top(1).GetAsync();

			return users.Count == 1;
		}

		/// <summary>
		/// On a ServiceException, logs it and throws a new Exception whose message holds every
		/// message in the InnerException chain, one per line, with the original kept as the inner
		/// exception. Other exception types pass through without being wrapped.
		/// </summary>
		public static async Task<bool> TestConnection(string azureADTenantID, string azureADClientID, X509Certificate2 cert)
		{
			var client = GetClient(azureADTenantID, azureADClientID, cert);
			try
			{
				var users = await client.Users.Request().Top(1).GetAsync();

				return users.Count == 1;
			}
			catch (ServiceException x)
			{
				Log.Error($"Exception in {x.TargetSite.Name}", x);
				Exception ix = x;
				var sb = new StringBuilder();
				while (ix != null)
				{
					sb.AppendLine(ix.Message);
					ix = ix.InnerException;
				}

				throw new Exception(sb.ToString(), x);
			}
		}

		/// <summary>
		/// Same check and error wrapping as the certificate overload, using a client secret.
		/// </summary>
		public static async Task<bool> TestConnection(string azureADTenantID, string azureADClientID, string azureADSecret)
		{
			var client = GetClient(azureADTenantID, azureADClientID, azureADSecret);
			try
			{
				var users = await client.Users.Request().Top(1).GetAsync();

				return users.Count == 1;
			}
			catch (ServiceException x)
			{
				Log.Error($"Exception in {x.TargetSite.Name}", x);
				Exception ix = x;
				var sb = new StringBuilder();
				while (ix != null)
				{
					sb.AppendLine(ix.Message);
					ix = ix.InnerException;
				}

				throw new Exception(sb.ToString(), x);
			}
		}

		/// <summary>
		/// Uses the team id as a group id. Only User members can be mapped; any other member type
		/// throws inside the projection, and the handler then returns an empty list for the whole
		/// team. As in SearchUsers, DistinguishedName holds the object id.
		/// </summary>
		public async Task<List<ADUser>> GetTeamMembers(string teamId)
		{
			try
			{
				var members = await GetClient().Groups[teamId].Members.Request().GetAsync();

				return await members.PageMemberResults(o => o switch
				{
					User u => Task.FromResult(new List<ADUser>()
					{
						new ADUser()
						{
							DisplayName = u.DisplayName,
							CommonName = u.DisplayName,
							DistinguishedName = u.Id,
							Email = u.Mail,
							GivenName = u.GivenName,
							SAMAccountName = u.UserPrincipalName,
							SipURI = $"sip:{u.UserPrincipalName}",
							Surname = u.Surname
						}
					}),
					_ => throw new NotImplementedException($"Not implemented for object type: {o.GetType().Name}")
				});
			}
			catch (Exception x)
			{
				Log.Error($"Exception in {x.TargetSite.Name}", x);
				return new List<ADUser>();
			}
		}

		public async Task AddToTeam(string sipUri, string teamId)
		{
			try
			{
				var client = GetClient();

				if (sipUri.StartsWith("sip:"))
				{
					sipUri = sipUri.Substring(4);
				}

				var userPage = await client
					.Users
					.Request()
					.Filter($"userPrincipalName eq '{EscapeFilterValue(sipUri)}'")
					.GetAsync();

				if (userPage.Count == 1)
				{
					var user = userPage.First();
					Log.Debug($"Attempting to add agent {user.UserPrincipalName} to team {teamId}");
					try
					{
						var conversationMember = new AadUserConversationMember
						{
							Roles = new List<string>(),
							AdditionalData = new Dictionary<string, object>()
							{
								{"user@odata.bind", $"https://graph.microsoft.com/v1.0/users('{user.Id}')"}
							}
						};

						await client.Teams[teamId].Members.Request().AddAsync(conversationMember);
					}
					catch (ServiceException sx)
					{
						Log.Error($"Exception in {sx.TargetSite.Name}", sx);
						Log.Debug($"Attempting to add agent {user.UserPrincipalName} to team {teamId} using legacy Group method");
						// Falls back to adding a member reference on the underlying group. If this
						// also fails, the outer handler logs it and the "Added" debug line is
						// skipped.
						await client.Groups[teamId].Members.References.Request().AddAsync(user);
					}


					Log.Debug($"Added agent {user.UserPrincipalName} to team {teamId}");
				}
				else
				{
					Log.Error($"Multiple matching users found for id: {sipUri}");
				}
			}
			catch (Exception x)
			{
				Log.Error($"Exception in {x.TargetSite.Name}", x);
			}

		}

		/// <summary>
		/// Runs under the caller's token. Without manifestId it lists apps distributed through the
		/// organization catalog; with one, it matches externalId and expands appDefinitions. Only
		/// the first page is returned, and errors give null rather than an empty list.
		/// </summary>
		public async Task<List<TeamsApp>> GetOrganizationApps(string accessToken, string manifestId = null)
		{
			try
			{
				var client = GetClient(accessToken);
				var apps = (manifestId == null)
					? client.AppCatalogs.TeamsApps.Request().Filter("distributionMethod eq 'organization'")
					: client.AppCatalogs.TeamsApps.Request().Filter($"externalId eq '{EscapeFilterValue(manifestId)}'").Expand("appDefinitions");

				Log.Info(apps.RequestUrl);
				var page = await apps.GetAsync();

				return page.CurrentPage.ToList();
			}
			catch (Exception x)
			{
				Log.Error($"Exception in {x.TargetSite.Name}", x);
			}

			return null;
		}

		/// <summary>
		/// Expands teamsApp and teamsAppDefinition on each installation. ToList on the collection
		/// page reads only the current page, and errors propagate.
		/// </summary>
		public static async Task<List<TeamsAppInstallation>> GetAppsForTeam(string teamId)
		{
			var apps = await GetClient()
				.Teams[teamId]
				.InstalledApps
				.Request()
				.Expand("teamsApp,teamsAppDefinition")
				.GetAsync();

			return apps.ToList();
		}

		/// <summary>
		/// Returns the id of the team's primary channel, or null when the request fails.
		/// </summary>
		public async Task<string> GetTeamPrimaryChannel(string teamGraphId)
		{
			try
			{
				var team = GetClient().Teams[teamGraphId];

				var primaryChaneel = await team.PrimaryChannel.Request().GetAsync();

				return primaryChaneel?.Id;
			}
			catch (Exception x)
			{
				Log.Error($"Exception in {x.TargetSite.Name}: {x.Message}", x);
				return null;
			}
		}

		/// <summary>
		/// A null or empty name reads all groups; otherwise the groups are filtered by a
		/// displayName prefix. Groups for which IsTeam is true add their channels across all pages,
		/// and other groups add nothing. A failure for one team is logged and rethrown, so the
		/// whole call fails instead of skipping that team.
		/// </summary>
		public async Task<List<ChannelInfo>> GetChannels(string teamName = null)
		{
			var client = GetClient();

			IGraphServiceGroupsCollectionPage page;
			if (string.IsNullOrEmpty(teamName))
			{
				page = await client.Groups.Request().GetAsync();
			}
			else
			{
				page = await client.Groups.Request().Filter(GetSearchFilter(NameProperty.DisplayName, teamName)).GetAsync();
			}

			return await page.PagedGroupResults(async group =>
			{
				if (group.IsTeam())
				{
					try
					{
						var channelPage = await client.Teams[group.Id].Channels.Request().GetAsync();
						return await channelPage.PagedChannelResults(channel => new ChannelInfo()
						{
							TeamName = group.DisplayName,
							ChannelName = channel.DisplayName,
							ChannelId = channel.Id,
							TeamId = group.Id
						});
					}
					catch (Exception x)
					{
						Log.Error($"Unable to retrieve channels for team {group.Id} - {group.DisplayName}", x);
						throw;
					}
				}

				return new List<ChannelInfo>();
			});
		}

		/// <summary>
		/// Strips the prefix only for SipUri lookups and only in lowercase form: "sip:a@b" becomes
		/// "a@b", while "SIP:a@b" is left unchanged. A null name throws only for SipUri lookups.
		/// </summary>
		private static string StripSip(string name, NameProperty lookupProperty)
		{
			if (lookupProperty == NameProperty.SipUri && name.StartsWith("sip:"))
			{
				name = name.Substring(4);
			}

			return name;
		}

		/// <summary>
		/// Doubles single quotes, as OData string literals require, so O'Neil becomes O''Neil; null
		/// is returned as null.
		/// </summary>
		private static string EscapeFilterValue(string value)
		{
			return value?.Replace("'", "''");
		}

		/// <summary>
		/// Maps the property to its Graph attribute and percent-encodes the value with
		/// Uri.EscapeDataString instead of doubling quotes. For example, SipUri "sip:a b@x" gives
		/// userPrincipalName eq 'a%20b%40x'.
		/// </summary>
		private static string GetEqualsFilter(NameProperty lookupProperty, string name)
		{
			name = StripSip(name, lookupProperty);
			return $"{MapProp(lookupProperty)} eq '{Uri.EscapeDataString(name)}'";
		}

		/// <summary>
		/// Builds a prefix match with the same encoding, so DisplayName "Sales" gives
		/// startswith(displayName, 'Sales').
		/// </summary>
		private static string GetSearchFilter(NameProperty lookupProperty, string searchTerm)
		{
			searchTerm = StripSip(searchTerm, lookupProperty);
			var prop = MapProp(lookupProperty);
			return $"startswith({prop}, '{Uri.EscapeDataString(searchTerm)}')";
		}

		/// <summary>
		/// Some properties share an attribute: SipUri and SamAccountName both map to
		/// userPrincipalName, DisplayName and CN both map to displayName, and UniqueName maps to
		/// the object id. Any other property is logged and gives null, which becomes empty text
		/// inside the filter.
		/// </summary>
		private static string MapProp(NameProperty property)
		{
			if (property == NameProperty.SipUri)
			{
				return "userPrincipalName";
			}

			if (property == NameProperty.DisplayName)
			{
				return "displayName";
			}

			if (property == NameProperty.CN)
			{
				return "displayName";
			}

			if (property == NameProperty.FirstName)
			{
				return "givenName";
			}

			if (property == NameProperty.LastName)
			{
				return "surname";
			}

			if (property == NameProperty.Mail)
			{
				return "mail";
			}

			if (property == NameProperty.SamAccountName)
			{
				return "userPrincipalName";
			}

			if (property == NameProperty.UniqueName)
			{
				return "id";
			}

			Log.Error(property.Display + " is not supported");
			return null;
		}
	}
}
