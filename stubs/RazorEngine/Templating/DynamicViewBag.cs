// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
using System.Collections.Generic;
using System.Dynamic;

namespace RazorEngine.Templating
{
    public class DynamicViewBag : DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void AddValue(string propertyName, object value)
        {
            _values[propertyName] = value;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            _values.TryGetValue(binder.Name, out result);
            return true;
        }
    }
}
