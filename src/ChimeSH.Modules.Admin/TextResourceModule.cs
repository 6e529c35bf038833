/*
 * Provides admin endpoints to list, view, create, update, delete, export and import text
 * resources, and hands all storage to AdminData.Instance. Each handler runs inside TryCatchJson
 * with a MinRoleJson Admin check, and the create, update and delete routes use BindModel to turn
 * the request body into a model. Export and import share the TextResourceDetails JSON shape.
 * Export returns one record as a downloadable .json file. Import reads an uploaded file,
 * deserializes it with Json.NET and passes it to the same create call the create route uses.
 */
using Nancy;
using ChimeSH.Modules;
using ChimeSH.Model.Common;
using Chime.Enums;
using System.Linq;
using Chime.DirectoryServices;
using DataLayer;
using System.IO;
using Newtonsoft.Json;
using DataLayer.DTOs;
using log4net;
using System.Reflection;

namespace ChimeSH.Modules.Admin
{
    public class TextResourceModule : NancyModule
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public TextResourceModule()
        {
            Get["/Admin/GetTRGs"] = GetTextResourceGrid;
            Get["/Admin/GetTextResource"] = GetTextResource;
            Post["/Admin/CreateTextResource"] = CreateTextResource;
            Post["/Admin/UpdateTextResource"] = UpdateTextResource;
            Post["/Admin/DeleteTextResource"] = DeleteTextResource;
            // Export takes the id from the URL path, while GetTextResource reads it from the query
            // string.
            Get["/Admin/ExportTextResource/{trId}"] = ExportTextResource;
            Post["/Admin/ImportTextResource"] = ImportTextResource;
        }

        private object GetTextResourceGrid(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, p =>
            {
                return NancyUtils.JsonResponse(AdminData.Instance.GetTextResourceGridInfo());
            }));
        }
        private object GetTextResource(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, p =>
            {
                // The default of -1 is used when GetQueryParam finds no usable ID, and it is
                // passed to GetTextResource unchecked.
                int id = this.Request.GetQueryParam("ID", -1);
                var result = AdminData.Instance.GetTextResource(id);
                // RenderDisplayText fills each entry's DisplayText on every request; the value is
                // written onto the returned object before it is serialized.
                foreach (var item in result.Resources)
                {
                    item.Value.DisplayText = MessageUtilities.RenderDisplayText(item.Value);
                }

                return NancyUtils.JsonResponse(result);

            }));
        }
        private object ExportTextResource(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, p =>
            {
                // trId comes from the {trId} route segment and is converted from the dynamic
                // parameter to int.
                int trId = parameters.trId;
                var item = AdminData.Instance.GetTextResource(trId);

                // The download name joins the id and name with a hyphen; for example, id 7 and
                // name Greetings give "7-Greetings.json".
                return NancyUtils.JsonFileResponse(string.Format("{0}-{1}.json",item.id,item.name), item);

            }));
        }
        private object ImportTextResource(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, p =>
            {
                Log.Debug("Uploading a file for logo");
                // Only the first uploaded file is read; any others in the request are ignored.
                var file = Request.Files.FirstOrDefault();

                if (file == null)
                {
                    // A missing file or file name is answered with a plain JSON string rather than
                    // a failure response.
                    return NancyUtils.JsonResponse("No file provided!");
                }
                if (file.Name == null)
                {
                    return NancyUtils.JsonResponse("Bad filename provided!");
                }

                string json = string.Empty;
                // The whole upload is read into one string before it is deserialized.
                using (StreamReader r = new StreamReader(file.Value))
                {
                    json = r.ReadToEnd();
                }

                TextResourceDetails textResource = JsonConvert.DeserializeObject<TextResourceDetails>(json);
                // The imported record goes through CreateTextResource, the same call the create
                // route uses.
                AdminData.Instance.CreateTextResource(textResource);

                return this.SuccessResponse();
            }));
        }

        private object CreateTextResource(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, 
                this.BindModel<TextResourceDetails>((model, o) =>
                {
                    AdminData.Instance.CreateTextResource(model);
                    // The create, update and delete routes reply with the JSON string "Success"
                    // rather than SuccessResponse.
                    return NancyUtils.JsonResponse("Success");
                })));
        }

        private object UpdateTextResource(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, 
                this.BindModel<TextResourceDetails>((model, o) =>
                {
                    AdminData.Instance.UpdateTextResource(model);
                    return NancyUtils.JsonResponse("Success");
                })));
        }

        private object DeleteTextResource(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin,
                this.BindModel<DeleteByIdModel>((model, o) =>
                {
                    // Only the id from the bound model is used for the delete.
                    AdminData.Instance.DeleteTextResource(model.id);
                    return NancyUtils.JsonResponse("Success");
                })));
        }
    }
}
