/*
 * Publishes a queue's Teams app package or packages to the organization's Teams app catalog
 * through Microsoft Graph, then puts them into the team named in the queue's routing settings.
 * Each entry point checks the caller's token and builds the package(s). It then queries the
 * catalog, replacing any entry whose ExternalId matches a package ID and uploading the rest. Next
 * it reads the queue's team, lists that team's installed apps, and upgrades matching installations
 * or installs the rest. Progress goes to AppInstallStatusTracker under the operationId; every
 * handled failure logs, posts an Error and returns, so Success is posted only after every step
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using Chime.DirectoryServices;
using Chime.DirectoryServices.GraphApi;
using Chime.Settings;
using ChimeSH.Modules;
using DataLayer;
using log4net;
using Microsoft.Graph;
using Newtonsoft.Json;

namespace ChimeSH.Model.Queues
{
    /// <summary>
    /// Stateless static helper; the logger is its only shared member, and all work is driven by the
    /// two public entry points, which call the private Graph helpers below in a fixed order.
    /// </summary>
    public static class TeamsAppInstaller
    {
        /// <summary>
        /// Logger named after the declaring type, resolved by reflection at type initialization.
        /// </summary>
        private static readonly ILog Log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Handles the one package selected by packageId. The catalog step always runs before the
        /// team step, because the team installation binds to the catalog entry's Id. Failures are
        /// reported through the tracker rather than thrown, so callers awaiting this task do not
        /// see exceptions from the handled steps.
        /// </summary>
        public static async Task InstallApp(Guid operationId, int queueId, ClaimsPrincipal currentUser, string packageId,
            AccessTokenResult accessToken)
        {
            try
            {
                // The token is already obtained by the caller; this step only inspects the result
                // and reports it.
                AppInstallStatusTracker.Debug(operationId,
                    $"Obtaining Graph API access token for {currentUser.Identity.Name}...");
                if (accessToken.IsError)
                {
                    // A failed token result carries its exception in Error; it is logged with the
                    // name of the method that threw it, and its message is shown to the user.
                    Log.Error($"Exception in {accessToken.Error.TargetSite.Name}", accessToken.Error);
                    AppInstallStatusTracker.Error(operationId,
                        $"Error obtaining Graph API access token for {currentUser.Identity.Name}:\r\n{accessToken.Error.Message}");
                    return;
                }

                AppInstallStatusTracker.Debug(operationId,
                    $"Successfully obtained Graph API access token for {currentUser.Identity.Name}...");

                AppInstallStatusTracker.Debug(operationId, "Creating Teams app package...");

                // Declared outside the try so the package built there stays usable for the rest of
                // the method.
                BotPackage botPackage;

                try
                {
                    // Any exception while building the package stops the operation before Graph is
                    // contacted.
                    botPackage = BotManifestGenerator.MakeBotPackage(queueId, packageId);
                    AppInstallStatusTracker.Debug(operationId,
                        $"Created Teams App Package {botPackage.Name} (ID={botPackage.ID}, Version={botPackage.Version})");
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                    AppInstallStatusTracker.Error(operationId, $"Error creating Teams App packages:\r\n{e.Message}");
                    return;
                }

                List<TeamsApp> installedPackages;
                try
                {
                    AppInstallStatusTracker.Debug(operationId,
                        "Querying App Catalog for installed Teams App packages...");
                    // The packageId is forwarded as the manifest filter, so the catalog query is
                    // narrowed to this package.
                    installedPackages = await QueryInstalledAppPackages(accessToken, packageId);
                    AppInstallStatusTracker.Debug(operationId, "Retrieved installed Teams App packages from App Catalog");
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                    AppInstallStatusTracker.Error(operationId,
                        $"Error querying App Catalog for installed Teams App packages:\r\n{e.Message}");
                    return;
                }

                // A null list, as opposed to an empty one, is taken to mean the catalog could not
                // be read; the message points at the catalog permission.
                if (installedPackages == null)
                {
                    Log.Error(
                        "Unable to get list of installed Teams app packages - Ensure that the Chime Azure AD App Registration has the \"AppCatalog.ReadWrite.All\" permission in order to use this feature.");
                    AppInstallStatusTracker.Error(operationId,
                        "Unable to get list of installed Teams app packages - Ensure that the Chime Azure AD App Registration has the \"AppCatalog.ReadWrite.All\" permission in order to use this feature.");
                    return;
                }

                // Catalog entries are matched on ExternalId, the ID inside the package, against
                // the generated package's ID; the first match wins.
                var installedApp =
                    installedPackages.FirstOrDefault(p => p.ExternalId == botPackage.ID);
                if (installedApp != null)
                {
                    try
                    {
                        // Dumps the app definitions of the entry's current page to the debug log
                        // before the update.
                        foreach (var def in installedApp.AppDefinitions.CurrentPage)
                        {
                            Log.Debug(JsonConvert.SerializeObject(def, Formatting.Indented));
                        }

                        AppInstallStatusTracker.Debug(operationId,
                            $"Updating Teams App {botPackage.Name} (ID={botPackage.ID})...");
                        Log.Info($"Package {botPackage.Name} (ID={botPackage.ID}) is already installed");
                        // The update is addressed by the catalog's own Id for the entry, not by
                        // the package ID.
                        await UpdateAppPackageForOrganization(accessToken, botPackage, installedApp.Id);
                        AppInstallStatusTracker.Debug(operationId,
                            $"Updated Teams App {botPackage.Name} (ID={botPackage.ID})");
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        AppInstallStatusTracker.Error(operationId,
                            $"Error updating Teams App {botPackage.Name} (ID={botPackage.ID}):\r\nYou must be an Office 365 Global Administrator for your tenant for this step to work correctly\r\n{e.Message}");
                        return;
                    }
                }
                else
                {
                    try
                    {
                        Log.Info($"Package {botPackage.Name} (ID={botPackage.ID}) is not installed");
                        AppInstallStatusTracker.Debug(operationId,
                            $"Installing Teams App {botPackage.Name} (ID={botPackage.ID})...");
                        await InstallAppPackageToOrganization(accessToken, botPackage);
                        AppInstallStatusTracker.Debug(operationId,
                            $"Installed Teams App {botPackage.Name} (ID={botPackage.ID})");
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        AppInstallStatusTracker.Error(operationId,
                            $"Error installing Teams App {botPackage.Name} (ID={botPackage.ID}):\r\nYou must be an Office 365 Global Administrator for your tenant for this step to work correctly\r\n{e.Message}");
                        return;
                    }
                }

                // Routing settings are read only after the catalog step, so the catalog is updated
                // even when no team is configured and the method then stops with an error.
                var routingSettings = QueueData.Instance.GetRoutingSettingsForQueue(queueId);
                var teamId = routingSettings.TeamsChannel.TeamId;
                if (string.IsNullOrEmpty(teamId))
                {
                    Log.Error("No Team configured for this queue on Routing settings tab");
                    AppInstallStatusTracker.Error(operationId,
                        "No Team configured for this queue on Routing settings tab, \"Teams Channel to Notify\" setting.");
                    return;
                }

                // The channel name is used only in log and status messages; all Graph calls use
                // teamId.
                var teamName = routingSettings.TeamsChannel.ChannelName;

                List<TeamsAppInstallation> teamApps;
                try
                {
                    AppInstallStatusTracker.Debug(operationId,
                        $"Querying installed apps for Team {teamName} ({teamId})...");
                    teamApps = await ADHelperGraph.GetAppsForTeam(teamId);
                    AppInstallStatusTracker.Debug(operationId,
                        $"Retrieved installed apps for Team {teamName} ({teamId})");
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                    AppInstallStatusTracker.Error(operationId,
                        $"Error querying installed apps for Team {teamName} ({teamId}):\r\n{e.Message}");
                    return;
                }

                // Team installations are matched through their TeamsApp's ExternalId, so the
                // installation list must carry the TeamsApp expanded.
                var installedForTeam =
                    teamApps.FirstOrDefault(a => a.TeamsApp.ExternalId == botPackage.ID);
                if (installedForTeam != null)
                {
                    try
                    {
                        Log.Debug(
                            $"Found version {installedForTeam.TeamsAppDefinition.Version} for app {installedForTeam.TeamsAppDefinition.DisplayName} for team {teamName}");
                        AppInstallStatusTracker.Debug(operationId,
                            $"Found version {installedForTeam.TeamsAppDefinition.Version} for app {installedForTeam.TeamsAppDefinition.DisplayName} for team {teamName}");
                        Log.Info(
                            $"Upgrading app {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId})");
                        AppInstallStatusTracker.Debug(operationId,
                            $"Upgrading app {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId})...");
                        // An existing team installation is upgraded in place instead of being
                        // removed and reinstalled.
                        await UpgradeApp(teamId, installedForTeam);
                        AppInstallStatusTracker.Debug(operationId,
                            $"Upgraded app {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId}) to version {botPackage.Version}");
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        AppInstallStatusTracker.Error(operationId,
                            $"Error upgrading {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId}):\r\nEnsure that the Chime Azure AD App Registration has the \"TeamsAppInstallation.ReadWriteForTeam\" or \"Group.ReadWrite.All\" permission in order to use this feature.\r\n{e.Message}");
                        return;
                    }
                }
                else
                {
                    try
                    {
                        try
                        {
                            AppInstallStatusTracker.Debug(operationId,
                                "Querying App Catalog for installed Teams App packages...");
                            // The catalog is queried again because the list fetched earlier was
                            // taken before any upload; a package just posted would not appear in
                            // it, and its catalog Id is needed for the team binding.
                            installedPackages = await QueryInstalledAppPackages(accessToken, packageId);
                            AppInstallStatusTracker.Debug(operationId,
                                "Retrieved installed Teams App packages from App Catalog");
                        }
                        catch (Exception e)
                        {
                            Log.Error($"Exception in {e.TargetSite.Name}", e);
                            AppInstallStatusTracker.Error(operationId,
                                $"Error querying App Catalog for installed Teams App packages:\r\n{e.Message}");
                            return;
                        }

                        // If no catalog entry matches, the definition loop below throws and the
                        // surrounding catch reports it as an install error for the team.
                        var packageApp =
                            installedPackages.FirstOrDefault(p => p.ExternalId == botPackage.ID);
                        
                        foreach (var def in packageApp.AppDefinitions.CurrentPage)
                        {
                            Log.Debug(JsonConvert.SerializeObject(def, Formatting.Indented));
                        }

                        Log.Info(
                            $"Installing app {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId})");
                        AppInstallStatusTracker.Debug(operationId,
                            $"Installing app {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId})...");
                        // Binds the team installation to the catalog entry just found.
                        await InstallAppForTeam(teamId, botPackage, packageApp);
                        AppInstallStatusTracker.Debug(operationId,
                            $"Installed app {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId})");
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Exception in {e.TargetSite.Name}", e);
                        AppInstallStatusTracker.Error(operationId,
                            $"Error installing app {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId}):\r\n{e.Message}");
                        return;
                    }
                }

                // Reached only when every step above ran without returning early.
                AppInstallStatusTracker.Success(operationId, "Completed installing Teams App Packages!");
            }
            catch (Exception e)
            {
                // Catches anything the inner handlers do not, such as a failure while reading
                // routing settings or reading the current user's name.
                Log.Error($"Exception in {e.TargetSite.Name}", e);
                AppInstallStatusTracker.Error(operationId,
                    $"Unexpected error installing Teams App Packages:\r\n{e.Message}");
            }
        }

        /// <summary>
        /// Same flow as InstallApp, but for every package generated for the queue, with the catalog
        /// queried unfiltered. Packages are processed one after another; the first failure stops
        /// the whole operation and later packages are left untouched.
        /// </summary>
        public static async Task InstallApps(Guid operationId, int queueId, ClaimsPrincipal currentUser,
            AccessTokenResult accessToken)
        {
            try
            {
                AppInstallStatusTracker.Debug(operationId,
                    $"Obtaining Graph API access token for {currentUser.Identity.Name}...");
                if (accessToken.IsError)
                {
                    Log.Error($"Exception in {accessToken.Error.TargetSite.Name}", accessToken.Error);
                    AppInstallStatusTracker.Error(operationId,
                        $"Error obtaining Graph API access token for {currentUser.Identity.Name}:\r\n{accessToken.Error.Message}");
                    return;
                }

                AppInstallStatusTracker.Debug(operationId,
                    $"Successfully obtained Graph API access token for {currentUser.Identity.Name}...");

                AppInstallStatusTracker.Debug(operationId, "Creating Teams app packages...");

                List<BotPackage> packages;

                try
                {
                    // The current local time in ticks is passed along with the queue, so each run
                    // hands the generator a different value.
                    packages = BotManifestGenerator.MakeBotPackages(queueId, DateTime.Now.Ticks);
                    foreach (var p in packages)
                    {
                        AppInstallStatusTracker.Debug(operationId,
                            $"Created Teams App Package {p.Name} (ID={p.ID}, Version={p.Version})");
                    }
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                    AppInstallStatusTracker.Error(operationId, $"Error creating Teams App packages:\r\n{e.Message}");
                    return;
                }

                List<TeamsApp> installedPackages;
                try
                {
                    AppInstallStatusTracker.Debug(operationId,
                        "Querying App Catalog for installed Teams App packages...");
                    // No manifest filter here: the full list of organization apps is fetched and
                    // each package is matched against it below.
                    installedPackages = await QueryInstalledAppPackages(accessToken);
                    AppInstallStatusTracker.Debug(operationId, "Retrieved installed Teams App packages from App Catalog");
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                    AppInstallStatusTracker.Error(operationId,
                        $"Error querying App Catalog for installed Teams App packages:\r\n{e.Message}");
                    return;
                }

                // Every package goes through the catalog update-or-upload step before any team
                // work starts.
                foreach (var botPackage in packages)
                {
                    var installedApp =
                        installedPackages.FirstOrDefault(p => p.ExternalId == botPackage.ID);
                    if (installedApp != null)
                    {
                        try
                        {
                            AppInstallStatusTracker.Debug(operationId,
                                $"Updating Teams App {botPackage.Name} (ID={botPackage.ID})...");
                            Log.Info($"Package {botPackage.Name} (ID={botPackage.ID}) is already installed");
                            // Replaces the existing catalog entry with the newly built zip, using
                            // the entry's catalog Id.
                            await UpdateAppPackageForOrganization(accessToken, botPackage, installedApp.Id);
                            AppInstallStatusTracker.Debug(operationId,
                                $"Updated Teams App {botPackage.Name} (ID={botPackage.ID})");
                        }
                        catch (Exception e)
                        {
                            Log.Error($"Exception in {e.TargetSite.Name}", e);
                            AppInstallStatusTracker.Error(operationId,
                                $"Error updating Teams App {botPackage.Name} (ID={botPackage.ID}):\r\nYou must be an Office 365 Global Administrator for your tenant for this step to work correctly\r\n{e.Message}");
                            return;
                        }
                    }
                    else
                    {
                        try
                        {
                            Log.Info($"Package {botPackage.Name} (ID={botPackage.ID}) is not installed");
                            AppInstallStatusTracker.Debug(operationId,
                                $"Installing Teams App {botPackage.Name} (ID={botPackage.ID})...");
                            // Uploads as a new catalog entry; its catalog Id is not known until
                            // the catalog is queried again below.
                            await InstallAppPackageToOrganization(accessToken, botPackage);
                            AppInstallStatusTracker.Debug(operationId,
                                $"Installed Teams App {botPackage.Name} (ID={botPackage.ID})");
                        }
                        catch (Exception e)
                        {
                            Log.Error($"Exception in {e.TargetSite.Name}", e);
                            AppInstallStatusTracker.Error(operationId,
                                $"Error installing Teams App {botPackage.Name} (ID={botPackage.ID}): \r\nYou must be an Office 365 Global Administrator for your tenant for this step to work correctly\r\n{e.Message}");
                            return;
                        }
                    }
                }

                // As in InstallApp, a missing team stops the operation only after every catalog
                // change has been made.
                var routingSettings = QueueData.Instance.GetRoutingSettingsForQueue(queueId);
                var teamId = routingSettings.TeamsChannel.TeamId;
                if (string.IsNullOrEmpty(teamId))
                {
                    Log.Error("No Team configured for this queue on Routing settings tab");
                    AppInstallStatusTracker.Error(operationId,
                        "No Team configured for this queue on Routing settings tab, \"Teams Channel to Notify\" setting.");
                    return;
                }

                var teamName = routingSettings.TeamsChannel.ChannelName;

                List<TeamsAppInstallation> teamApps;
                try
                {
                    AppInstallStatusTracker.Debug(operationId,
                        $"Querying installed apps for Team {teamName} ({teamId})...");
                    // One query lists the team's installations; each package is looked up in this
                    // list in the loop below.
                    teamApps = await ADHelperGraph.GetAppsForTeam(teamId);
                    AppInstallStatusTracker.Debug(operationId,
                        $"Retrieved installed apps for Team {teamName} ({teamId})");
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                    AppInstallStatusTracker.Error(operationId,
                        $"Error querying installed apps for Team {teamName} ({teamId}):\r\n{e.Message}");
                    return;
                }

                try
                {
                    AppInstallStatusTracker.Debug(operationId,
                        "Querying App Catalog for installed Teams App packages...");
                    // Refreshed after the uploads so that newly created catalog entries can be
                    // found with their Ids for team binding.
                    installedPackages = await QueryInstalledAppPackages(accessToken);
                    AppInstallStatusTracker.Debug(operationId, "Retrieved installed Teams App packages from App Catalog");
                }
                catch (Exception e)
                {
                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                    AppInstallStatusTracker.Error(operationId,
                        $"Error querying App Catalog for installed Teams App packages:\r\n{e.Message}");
                    return;
                }

                // Second pass over the same packages, this time against the team's installations.
                foreach (var botPackage in packages)
                {
                    var installedApp =
                        teamApps.FirstOrDefault(a => a.TeamsApp.ExternalId == botPackage.ID);
                    if (installedApp != null)
                    {
                        try
                        {
                            Log.Info($"Upgrading app {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId})");
                            AppInstallStatusTracker.Debug(operationId,
                                $"Upgrading app {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId})...");
                            // Upgrade of an installation already present in the team.
                            await UpgradeApp(teamId, installedApp);
                            AppInstallStatusTracker.Debug(operationId, $"Upgraded app {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId}) to version {botPackage.Version}");
                        }
                        catch (Exception e)
                        {
                            Log.Error($"Exception in {e.TargetSite.Name}", e);
                            AppInstallStatusTracker.Error(operationId,
                                $"Error upgrading {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId}):\r\n{e.Message}");
                            return;
                        }
                    }
                    else
                    {
                        try
                        {
                            // The refreshed catalog list supplies the entry to bind the new team
                            // installation to; a missing entry makes InstallAppForTeam throw,
                            // which is reported below.
                            var packageApp = installedPackages.FirstOrDefault(p => p.ExternalId == botPackage.ID);
                            Log.Info($"Installing app {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId})");
                            AppInstallStatusTracker.Debug(operationId,
                                $"Installing app {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId})...");
                            await InstallAppForTeam(teamId, botPackage, packageApp);
                            AppInstallStatusTracker.Debug(operationId,
                                $"Installed app {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId})");
                        }
                        catch (Exception e)
                        {
                            Log.Error($"Exception in {e.TargetSite.Name}", e);
                            AppInstallStatusTracker.Error(operationId,
                                $"Error installing app {botPackage.Name} (ID={botPackage.ID}) for team {teamName} ({teamId}):\r\n{e.Message}");
                            return;
                        }
                    }
                }

                // Posted only after every package has passed both the catalog and the team step.
                AppInstallStatusTracker.Success(operationId, "Completed installing Teams App Packages!");
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
                AppInstallStatusTracker.Error(operationId,
                    $"Unexpected error installing Teams App Packages:\r\n{e.Message}");
            }
        }

        /// <summary>
        /// Thin wrapper that refuses to call Graph with a failed token, throwing with the token
        /// error as inner exception, then asks the directory helper for organization apps,
        /// optionally filtered by manifestId. Callers treat a null result as a permissions problem.
        /// </summary>
        private static async Task<List<TeamsApp>> QueryInstalledAppPackages(AccessTokenResult accessTokenResult, string manifestId = null)
        {
            if (accessTokenResult.IsError)
            {
                throw new InvalidOperationException("Error obtaining access_token", accessTokenResult.Error);
            }

            return await ADHelper.Get().GetOrganizationApps(accessTokenResult.AccessToken, manifestId);
        }

        /// <summary>
        /// Replaces the zip of an existing catalog entry. A GraphServiceClient is built only to
        /// compose the request URL from the configured Graph endpoint; the upload itself is a raw
        /// PUT through HttpClient with the caller's bearer token and the package zip as the body.
        /// </summary>
        private static async Task UpdateAppPackageForOrganization(AccessTokenResult accessTokenResult,
            BotPackage botPackage, string installedId)
        {
            if (accessTokenResult.IsError)
            {
                throw new InvalidOperationException("Error obtaining access_token", accessTokenResult.Error);
            }
            var client = new GraphServiceClient(new DelegateAuthenticationProvider(async (request) =>
            {
                // Gives the async lambda an awaited expression; the only real work is setting the
                // bearer header.
                await Task.FromResult(0);
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessTokenResult.AccessToken);
            }), null) { BaseUrl = ChimeSettings.Directory.AzureAD.GraphApiEndpoint };

            // URL of the single catalog entry, formed from the configured base URL, the teamsApps
            // collection and installedId.
            var uri = client.AppCatalogs.TeamsApps[installedId].Request().RequestUrl;
            Log.Info(uri);

            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessTokenResult.AccessToken);
                // The package zip is sent as the request body with content type application/zip,
                // which the catalog endpoint takes for app uploads.
                var response = await httpClient.PutAsync(uri,
                    new ByteRangeStreamContent(botPackage.Zip, new RangeHeaderValue(0, botPackage.Zip.Length),
                        "application/zip"));
                // Throws HttpRequestException for any non-success status, so the check below only
                // decides whether to log the success line.
                response.EnsureSuccessStatusCode();
                if (response.IsSuccessStatusCode)
                {
                    Log.Info(
                        $"Successfully updated package {botPackage.Name} (ID={botPackage.ID}, Version={botPackage.Version}) to organization Teams app catalog");
                }
            }
        }

        /// <summary>
        /// Creates a new catalog entry by POSTing the zip to the teamsApps collection URL; token
        /// handling and URL building mirror UpdateAppPackageForOrganization. A non-success response
        /// throws, which the caller reports as an install error.
        /// </summary>
        private static async Task InstallAppPackageToOrganization(AccessTokenResult accessTokenResult,
            BotPackage botPackage)
        {
            if (accessTokenResult.IsError)
            {
                throw new InvalidOperationException("Error obtaining access_token", accessTokenResult.Error);
            }
            var client = new GraphServiceClient(new DelegateAuthenticationProvider(async (request) =>
            {
                await Task.FromResult(0);
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessTokenResult.AccessToken);
            }), null) { BaseUrl = ChimeSettings.Directory.AzureAD.GraphApiEndpoint };

            // Collection URL, with no entry Id, because the entry does not exist yet.
            var uri = client.AppCatalogs.TeamsApps.Request().RequestUrl;
            Log.Info(uri);

            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessTokenResult.AccessToken);

                // Same body as the update: the package zip with content type application/zip.
                var response = await httpClient.PostAsync(uri, new ByteRangeStreamContent(botPackage.Zip,
                    new RangeHeaderValue(0, botPackage.Zip.Length), "application/zip"));
                response.EnsureSuccessStatusCode();
                if (response.IsSuccessStatusCode)
                {
                    Log.Info(
                        $"Successfully uploaded package {botPackage.Name} (ID={botPackage.ID} Version={botPackage.Version}) to organization Teams app catalog");
                }
            }
        }

        /// <summary>
        /// Lists a team's installed apps with TeamsApp expanded so ExternalId is available for
        /// matching. ToList takes the items of the page returned by GetAsync, so only that first
        /// page is included.
        /// </summary>
        private static async Task<List<TeamsAppInstallation>> GetTeamApps(string teamId)
        {
            return (await ADHelperGraph.GetClient()
                .Teams[teamId]
                .InstalledApps
                .Request()
                .Expand(installation => installation.TeamsApp)
                .GetAsync()).ToList();
        }

        /// <summary>
        /// Asks Graph to upgrade one team installation to the app's current catalog version, using
        /// the shared Graph client from ADHelperGraph rather than the caller's token. The final log
        /// line reads installedForTeam.TeamsApp, so the installation must have TeamsApp populated,
        /// as the expanded team query provides.
        /// </summary>
        private static async Task UpgradeApp(string teamId, TeamsAppInstallation installedForTeam)
        {
            var request = ADHelperGraph.GetClient()
                .Teams[teamId]
                .InstalledApps[installedForTeam.Id]
                .Upgrade()
                .Request();
            // Logs the composed upgrade URL before sending.
            Log.Info(request.RequestUrl);
            await request.PostAsync();
            Log.Info(
                $"Upgrade Teams App {installedForTeam.TeamsApp.DisplayName} (ID={installedForTeam.TeamsApp.ExternalId}) in team {teamId}");
        }

        /// <summary>
        /// Adds an installation of a catalog app to a team. The new installation refers to the app
        /// through an OData bind on teamsApp, built from the catalog entry's Id; installedBot must
        /// not be null because its Id is read here. The bind URL is fixed to the public Graph v1.0
        /// address, independent of the configured endpoint used for catalog uploads.
        /// </summary>
        private static async Task InstallAppForTeam(string teamId, BotPackage botPackage, TeamsApp installedBot)
        {
            var graphClient = ADHelperGraph.GetClient();

            TeamsAppInstallation teamsAppInstallation = new TeamsAppInstallation
            {
                AdditionalData = new Dictionary<string, object>() {
                    {
                        "teamsApp@odata.bind",
                        "https://graph.microsoft.com/v1.0/appCatalogs/teamsApps/" + installedBot.Id
                    }
               },
                TeamsApp = installedBot
            };
            
            // POSTs the installation to the team's installedApps collection; any Graph error
            // propagates to the caller's catch.
            await graphClient
                .Teams[teamId]
                .InstalledApps
                .Request()
                .AddAsync(teamsAppInstallation);
            // Logged only after AddAsync completes without throwing.
            Log.Info($"Installed Teams App {botPackage.Name} (ID={botPackage.ID}) in team {teamId}");
        }
    }
}
