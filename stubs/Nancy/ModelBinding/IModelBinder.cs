// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;

namespace Nancy.ModelBinding
{
    /// <summary>A binder for the model types it says it can bind; found and used in place of the default binder.</summary>
    public interface IModelBinder
    {
        object Bind(NancyContext context, Type modelType, object instance, BindingConfig configuration, params string[] blackList);

        bool CanBind(Type modelType);
    }
}
