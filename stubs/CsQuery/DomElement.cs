// Stand-in for the CsQuery package (not served here): only the members Chime calls.
using System.Collections.Generic;
using System.Linq;
using AngleSharp.Dom;

namespace CsQuery
{
    /// <summary>An element of a CQ document: its text, markup, attributes and child elements.</summary>
    public class DomElement
    {
        private readonly IElement _element;

        internal DomElement(IElement element)
        {
            _element = element;
        }

        public string InnerText
        {
            get => _element.TextContent;
            set => _element.TextContent = value;
        }

        public string OuterHTML
        {
            get => _element.OuterHtml;
            set => _element.OuterHtml = value;
        }

        public DomElement Attributes => this;

        public string this[string attributeName] => _element.GetAttribute(attributeName);

        public IEnumerable<DomElement> ChildElements => _element.Children.Select(e => new DomElement(e)).ToList();
    }
}
