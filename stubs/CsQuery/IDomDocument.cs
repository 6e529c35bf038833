// Stand-in for the CsQuery package (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace CsQuery
{
    public interface IDomDocument
    {
        IEnumerable<DomElement> GetElementsByTagName(string tagName);
    }
}
