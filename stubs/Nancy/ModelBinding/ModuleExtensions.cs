// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        public static TModel Bind<TModel>(this INancyModule module) => (TModel)DefaultBinder.Bind(module.Context, typeof(TModel));
    }
}
