// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
using System.Dynamic;
using System.Reflection;

namespace RazorEngine.Templating
{
    /// <summary>Lets a template read the members of an object whose type it cannot see (e.g. an anonymous type).</summary>
    public class RazorDynamicObject : DynamicObject
    {
        private readonly object _wrapped;
        private readonly bool _allowMissingMembers;

        private RazorDynamicObject(object wrapped, bool allowMissingMembers)
        {
            _wrapped = wrapped;
            _allowMissingMembers = allowMissingMembers;
        }

        public static object Create(object wrapped, bool allowMissingMembers = false)
            => wrapped == null || wrapped is IDynamicMetaObjectProvider || wrapped.GetType().IsVisible ? wrapped : new RazorDynamicObject(wrapped, allowMissingMembers);

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            var type = _wrapped.GetType();
            var property = type.GetProperty(binder.Name, flags);
            var field = property == null ? type.GetField(binder.Name, flags) : null;
            result = Create(property != null ? property.GetValue(_wrapped) : field?.GetValue(_wrapped), _allowMissingMembers);
            return property != null || field != null || _allowMissingMembers;
        }

        public override string ToString() => _wrapped.ToString();
    }
}
