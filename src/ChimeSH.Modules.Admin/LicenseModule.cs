/*
 * Serves the admin license screen over HTTP: one GET returns license rows for a table, and two
 * POSTs add keys or replace one license's key. OWIN authentication is required for the whole
 * module, and each handler runs inside TryCatchJson2 and MinRoleJson with
 * MaxRolePermissions.ADMIN. License text is checked with LicenseKey.Parse or LicenseKey.GetKeys
 * before anything reaches AdminData.Instance.
 */
using Chime.Enums;
using Chime.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nancy;
using ChimeSH.Model.Admin;
using DataLayer;
using log4net;
using Nancy.Security;

namespace ChimeSH.Modules.Admin
{
    public class LicenseModule : NancyModule
    {
        public LicenseModule()
        {
            // Called in the constructor, so it covers all three routes registered below.
            this.RequiresMSOwinAuthentication();

            Get["/Admin/GetLicensesTable"] = GetLicensesTable;

            Post["/Admin/AddLicenses"] = AddLicenses;
            Post["/Admin/UpgradeLicense"] = UpgradeLicense;
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private object UpgradeLicense(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters,
                this.MinRoleJson(MaxRolePermissions.ADMIN, this.BindModel<UpgradeLicenseModel>((model, o) =>
                {
                    // Quick validation of the new key
                    if (LicenseKey.Parse(model.Key) == null)
                    {
                        // Answers 406 Not Acceptable before AdminData is touched, so a key that
                        // does not parse never replaces the stored one.
                        return this.FailureResponse($"Invalid license code: {model.Key}").WithStatusCode(HttpStatusCode.NotAcceptable);
                    }

                    // model.ID selects the license row, and the raw key string that just parsed
                    // becomes its new key.
                    AdminData.Instance.UpgradeLicense(model.ID, model.Key);
                    return this.SuccessResponse();
                })));
        }

        private object GetLicensesTable(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.ADMIN, p =>
            {
                // Rows whose Code does not parse are dropped here, so the table shows only
                // licenses with a readable key; Parse then runs a second time for each remaining
                // row to read its fields.
                return NancyUtils.JsonResponse(AdminData.Instance.GetLicenseGridData()
                        .Where(l => LicenseKey.Parse(l.Code) != null)
                        .Select(l =>
                        {
                            var key = LicenseKey.Parse(l.Code);
                            // Experts is formatted with the invariant culture, Expiration uses the
                            // server's short date format, and AlertRecipients falls back to 0.
                            return new
                            {
                                l.Id,
                                l.Code,
                                QueueName = l.QueueName,
                                Experts = key == null ? "Unlimited" : key.NumberExpertsProvisioned.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                AlertRecipients = key?.MaxAlertRecipients ?? 0,
                                Expiration = key == null ? "None" : key.ExpirationDate.ToShortDateString()
                            };
                        })
                        .OrderByDescending(l => l.Expiration)
                        .ToArray()
                );
            }));
        }

        private object AddLicenses(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters,
                this.MinRoleJson(MaxRolePermissions.ADMIN, this.BindModel<AddLicensesModel>((model, o) =>
                {
                    // A missing body or missing superKey is answered with 406 instead of being
                    // passed to GetKeys.
                    if (model == null || model.superKey == null)
                    {
                        var errMsg = $"This is not a valid license key";
                        return this.FailureResponse(errMsg).WithStatusCode(HttpStatusCode.NotAcceptable);
                    }

                    model.superKey = model.superKey.Trim();

                    List<LicenseKey> keys = new List<LicenseKey>();

                    // GetKeys is tried first, for text holding several licenses; an
                    // OverflowException is swallowed and leaves the list empty, which sends
                    // control to the single-key fallback below.
                    try
                    {
                        keys = LicenseKey.GetKeys(model.superKey);
                    }
                    catch (OverflowException)
                    {
                        // do nothing...
                    }
                    if (keys.Count == 0)
                    {
                        // Reads the text as one key; exceptions are only logged, so an empty list
                        // still reaches AddLicenses.
                        try
                        {
                            var key = LicenseKey.Parse(model.superKey);
                            if (key != null)
                            {
                                keys.Add(key);
                            }
                            else
                            {
                                return this.FailureResponse($"This is not a valid license key").WithStatusCode(HttpStatusCode.NotAcceptable);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error("Exception in " + e.TargetSite.Name, e);
                        }
                    }

                    // AddLicenses returns error text; null or empty means success, and the text is
                    // returned with the response either way.
                    var errors = AdminData.Instance.AddLicenses(keys);

                    var success = string.IsNullOrEmpty(errors);

                    return this.SuccessFailResponse(success, errors);
                })));
        }
    }
}
