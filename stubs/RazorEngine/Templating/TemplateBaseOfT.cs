// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
namespace RazorEngine.Templating
{
    public abstract class TemplateBase<T> : TemplateBase
    {
        public T Model { get; set; }

        internal override void SetModel(object model) => Model = (T)(typeof(T) == typeof(object) ? RazorDynamicObject.Create(model) : model);
    }
}
