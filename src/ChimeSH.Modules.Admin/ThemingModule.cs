/*
 * Provides admin endpoints under /Admin/Theming/ that read and save the UI theme and bot manifest
 * link settings, and that list the available backgrounds. GET Settings and the POST both return
 * the same object, built from ChimeSettings.UI and ChimeSettings.BotManifest. The POST first calls
 * ThemeSettings.Save and then reads the settings back, so its reply reflects the stored state
 * after saving. The background list comes from the static ThemeSettings.backgrounds.
 */
using Nancy;
using Nancy.Security;
using ChimeSH.Model;
using Chime.Enums;
using Chime.Settings;

namespace ChimeSH.Modules.Admin
{
    public class ThemingModule : NancyModule
    {
        /// <summary>
        /// The base path is joined to each route below; for example, "Settings" resolves to
        /// /Admin/Theming/Settings, with GET and POST on the same path.
        /// </summary>
        public ThemingModule() : base("/Admin/Theming/")
        {
            Get["Settings"] = GetThemeSettings;
            Post["Settings"] = SetThemeSettings;
            Get["Backgrounds"] = GetAvailableBackgrounds;
        }

        private object GetThemeSettings(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, p =>
            {
                // These property names are the JSON keys the client reads; SetThemeSettings
                // returns the same set, so the two objects need to stay in step.
                return NancyUtils.JsonResponse(new
                {
                    logo = ChimeSettings.UI.BackgroundLogo,
                    theme = ChimeSettings.UI.HomeTheme,
                    layout = ChimeSettings.UI.HomeLayout,
                    guest = ChimeSettings.UI.AllowGuestDashboard,
                    hideSeeker = ChimeSettings.UI.HideSeekerPhoto,
                    websiteUrl = ChimeSettings.BotManifest.WebsiteUrl,
                    privacyUrl = ChimeSettings.BotManifest.PrivacyUrl,
                    termsOfUseUrl = ChimeSettings.BotManifest.TermsOfUseUrl
                });
            }));
        }

        private object SetThemeSettings(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin,
                this.BindModel<ThemeSettings>((model, o) =>
                {
                    model.Save();
                    // The reply is read back from ChimeSettings after Save, rather than echoing
                    // the posted model.
                    return NancyUtils.JsonResponse(new
                    {
                        logo = ChimeSettings.UI.BackgroundLogo,
                        theme = ChimeSettings.UI.HomeTheme,
                        layout = ChimeSettings.UI.HomeLayout,
                        guest = ChimeSettings.UI.AllowGuestDashboard,
                        hideSeeker = ChimeSettings.UI.HideSeekerPhoto,
                        websiteUrl = ChimeSettings.BotManifest.WebsiteUrl,
                        privacyUrl = ChimeSettings.BotManifest.PrivacyUrl,
                        termsOfUseUrl = ChimeSettings.BotManifest.TermsOfUseUrl
                    });
                })));
        }

        private object GetAvailableBackgrounds(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, p =>
            {
                // The list is wrapped in an object with a single backgrounds property.
                return NancyUtils.JsonResponse(new
                {
                    backgrounds = ThemeSettings.backgrounds,
                });
            }));
        }
    }
}
