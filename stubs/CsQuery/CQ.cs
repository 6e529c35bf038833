// Stand-in for the CsQuery package (not served here): only the members Chime calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace CsQuery
{
    /// <summary>An HTML document or fragment, parsed by AngleSharp, and a selection of its elements.</summary>
    public class CQ : IDomDocument, IEnumerable<DomElement>
    {
        private readonly IDocument _document;
        private readonly bool _isDocument;
        private readonly List<INode> _selection;

        private CQ(IDocument document, bool isDocument, IEnumerable<INode> selection)
        {
            _document = document;
            _isDocument = isDocument;
            _selection = selection?.ToList();
        }

        public CQ(string html) : this(Create(html))
        {
        }

        private CQ(CQ parsed) : this(parsed._document, parsed._isDocument, null)
        {
        }

        public static CQ Create(string html)
        {
            html = html ?? string.Empty;
            var parser = new HtmlParser();
            if (Regex.IsMatch(html, @"<html[\s>]|<!doctype", RegexOptions.IgnoreCase))
            {
                return new CQ(parser.ParseDocument(html), true, null);
            }
            var document = parser.ParseDocument(string.Empty);
            document.Body.Append(parser.ParseFragment(html, document.Body).ToArray());
            return new CQ(document, false, null);
        }

        public static implicit operator CQ(string html) => Create(html);

        public IDomDocument Document => this;

        private IEnumerable<INode> Nodes => (IEnumerable<INode>)_selection ?? new[] { _isDocument ? _document.DocumentElement : _document.Body };

        public CQ this[string selector] => new CQ(_document, _isDocument, _document.QuerySelectorAll(selector));

        public string Text() => string.Concat(Nodes.Select(n => n.TextContent));

        public CQ Text(string value)
        {
            foreach (var node in Nodes)
            {
                node.TextContent = value;
            }
            return this;
        }

        public CQ Html(string html)
        {
            foreach (var element in Nodes.OfType<IElement>())
            {
                element.InnerHtml = html;
            }
            return this;
        }

        public CQ Attr(string name, string value)
        {
            foreach (var element in Nodes.OfType<IElement>())
            {
                element.SetAttribute(name, value);
            }
            return this;
        }

        public string Render() => _isDocument ? _document.ToHtml() : _document.Body.InnerHtml;

        IEnumerable<DomElement> IDomDocument.GetElementsByTagName(string tagName) => _document.GetElementsByTagName(tagName).Select(e => new DomElement(e)).ToList();

        public IEnumerator<DomElement> GetEnumerator() => Nodes.OfType<IElement>().Select(e => new DomElement(e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
