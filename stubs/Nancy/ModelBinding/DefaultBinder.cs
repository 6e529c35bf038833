// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nancy.Bootstrapper;
using Nancy.Extensions;
using Newtonsoft.Json;

namespace Nancy.ModelBinding
{
    /// <summary>
    /// Binds a model from a JSON body (Newtonsoft.Json, names matched case-insensitively, each property set through its
    /// setter as Nancy does), then fills the members still at their default from the form fields, the query and the route
    /// parameters, in that order. A found IModelBinder that can bind the type is used instead.
    /// </summary>
    internal static class DefaultBinder
    {
        private static readonly Lazy<IModelBinder[]> Binders = new Lazy<IModelBinder[]>(() => AppDomainAssemblyTypeScanner.TypesOf<IModelBinder>().Select(t => (IModelBinder)Activator.CreateInstance(t)).ToArray());

        public static object Bind(NancyContext context, Type modelType)
        {
            var binder = Binders.Value.FirstOrDefault(b => b.CanBind(modelType));
            if (binder != null)
            {
                return binder.Bind(context, modelType, null, BindingConfig.Default);
            }
            var request = context.Request;
            object model = null;
            if (request.Headers.ContentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                model = JsonConvert.DeserializeObject(request.Body.AsString(), modelType, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            }
            model = model ?? Activator.CreateInstance(modelType);
            if (model is IEnumerable)
            {
                return model;
            }
            var sources = new DynamicDictionary[] { request.Form, request.Query, context.Parameters };
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            var members = modelType.GetProperties(flags).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0).Select(p => (MemberInfo)p)
                .Concat(modelType.GetFields(flags).Where(f => !f.IsInitOnly));
            foreach (var member in members)
            {
                var property = member as PropertyInfo;
                var field = member as FieldInfo;
                var type = property?.PropertyType ?? field.FieldType;
                var current = property != null ? property.GetValue(model) : field.GetValue(model);
                var value = sources.Select(s => (DynamicDictionaryValue)s[member.Name]).FirstOrDefault(v => v.HasValue);
                if (value is null || !Equals(current, type.IsValueType ? Activator.CreateInstance(type) : null))
                {
                    continue;
                }
                var converted = value.ConvertTo(type);
                if (property != null)
                {
                    property.SetValue(model, converted);
                }
                else
                {
                    field.SetValue(model, converted);
                }
            }
            return model;
        }
    }
}
