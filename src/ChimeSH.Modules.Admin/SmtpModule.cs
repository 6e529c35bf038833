/*
 * Exposes admin-only HTTP endpoints for reading, saving and testing outgoing mail settings. Every
 * handler is wrapped the same way: TryCatchJson2 around a MinRoleJson admin check, and the POST
 * routes use BindModel to turn the request body into a model. Reads come from ChimeSettings.Smtp
 * with the password masked. Saves change the settings in memory, persist them with
 * ChimeSettings.Save, then signal other processes through IpcPipes. The test route sends a real
 * message using the posted values, so settings can be tried before they are saved.
 */
using Chime.Enums;
using Chime.Settings;
using Chime.Utils;
using ChimeSH.Model.Admin;
using log4net;
using Nancy;
using Nancy.Security;
using System;
using System.Net.Mail;
using System.Reflection;

namespace ChimeSH.Modules.Admin
{
    public class SmtpModule : NancyModule
    {
        /// <summary>
        /// One logger for the class, shared by all instances, used for the test-email error and
        /// debug messages.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public SmtpModule()
        {
            // Called in the constructor, so the authentication requirement covers every route
            // registered below, ahead of each handler's own Admin role check.
            this.RequiresMSOwinAuthentication();
            
            Get["/Admin/GetSmtpSettings"] = GetSmtpSettings;
            Post["/Admin/SaveSmtpSettings"] = SaveSmtpSettings;
            Post["/Admin/SaveSmtpRecipients"] = SaveSmtpRecipients;
            Post["/Admin/TestEmail"] = TestEmail;
        }

        private object TestEmail(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin,
                this.BindModel<TestSmtpModel>((model, o) =>
                {
                    // Validate email present
                    if (String.IsNullOrEmpty(model.recp))
                    {
                        // A null or empty recipient is logged and answered with a 500 failure
                        // response before any mail connection is attempted.
                        string m = "Invalid recipient email: " + model.recp;
                        Log.Error(m); return this.FailureResponse(m).WithStatusCode(HttpStatusCode.InternalServerError);
                    }
                    // use the hopefully already saved password.
                    if (model.pw == null)
                    {
                        // Only a null password falls back to the stored cleartext password; an
                        // empty string is passed to the helper as it is.
                        model.pw = Chime.Settings.ChimeSettings.Smtp.SmtpPasswordClear;
                    }
                    try
                    {
                        // The using block disposes the helper even when sending throws.
                        using (SmtpHelper helper = new SmtpHelper(model.host, model.port, model.username,
                            model.Sender, model.pw, model.useSSL))
                        {
                            Log.Debug("Sending test email");
                            // The subject carries the server's FQDN, so the recipient can tell
                            // which installation sent the test.
                            helper.SendEmailAndThrowErrors(model.recp, "Chime Test Email - " +
                                Chime.Settings.ChimeSettings.WebServer.GetFQDN(), "Chime Test Email");
                        }
                    }
                    catch (SmtpException ex)
                    {
                        // An SmtpException whose message contains this status text is rewrapped as
                        // an InvalidOperationException with a credentials message, keeping the
                        // original as InnerException; any other SmtpException is rethrown
                        // unchanged for TryCatchJson2 to report.
                        if(ex.Message.Contains("5.7.57 SMTP"))
                        {
                            throw new InvalidOperationException("Invalid username/password for SMTP account", ex);
                        }
                        throw;
                    }
                    return this.SuccessResponse();
                })));
        }

        private object GetSmtpSettings(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, p =>
            {
                // The stored password is never returned; a fixed mask is sent in its place.
                return NancyUtils.JsonResponse(new {
                    SmtpSendErrorsToAdmins = ChimeSettings.Smtp.SmtpSendErrorsToAdmins,
                    SmtpSendErrorsToSupport = ChimeSettings.Smtp.SmtpSendErrorsToSupport,
                    SmtpServer = ChimeSettings.Smtp.SmtpServer,
                    SmtpPort = ChimeSettings.Smtp.SmtpPort,
                    SmtpUsername = ChimeSettings.Smtp.SmtpUsername,
                    SmtpSenderAddress = ChimeSettings.Smtp.SmtpSenderAddress,
                    SmtpPassword = "********",
                    SmtpUseSSL = ChimeSettings.Smtp.SmtpUseSSL,
                    SmtpAdditionalRecipients = ChimeSettings.Smtp.SmtpAdditionalRecipients
                });
            }));
        }

        private object SaveSmtpSettings(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, 
                this.BindModel<SaveSmtpSettingsModel>((model, o) =>
                {
                    // The order is: update in memory, persist, then broadcast through IpcPipes.
                    // SaveSmtpRecipients follows the same sequence.
                    model.UpdateChimeSettings();
                    ChimeSettings.Save();
                    IpcPipes.Instance.UpdateSmtpSettings(-1);
                    return this.SuccessResponse();
                })));
        }

        private object SaveSmtpRecipients(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin,
                this.BindModel<SaveSmtpSettingsModel>((model, o) =>
                {
                    // Binds the same model type as SaveSmtpSettings but applies
                    // UpdateRecipientSettings instead of UpdateChimeSettings; the save and
                    // broadcast steps are the same.
                    model.UpdateRecipientSettings();
                    ChimeSettings.Save();
                    IpcPipes.Instance.UpdateSmtpSettings(-1);
                    return this.SuccessResponse();
                })));
        }
    }
}
