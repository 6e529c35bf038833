// Stand-in for the AdaptiveCards.Rendering.Html package (not served here): only the members Chime calls.
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace AdaptiveCards.Rendering.Html;

/// <summary>An HTML element; InnerHtml is written as it is, attribute values are encoded.</summary>
public class HtmlTag
{
    public HtmlTag(string element, string innerHtml = null)
    {
        Element = element;
        InnerHtml = innerHtml;
    }

    public string Element { get; }

    public string InnerHtml { get; set; }

    public List<string> Classes { get; } = new List<string>();

    public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

    public List<HtmlTag> Children { get; } = new List<HtmlTag>();

    public override string ToString()
    {
        var html = new StringBuilder("<").Append(Element);
        if (Classes.Count > 0)
        {
            html.Append(" class='").Append(WebUtility.HtmlEncode(string.Join(" ", Classes))).Append('\'');
        }

        foreach (var attribute in Attributes)
        {
            if (attribute.Value != null)
            {
                html.Append(' ').Append(attribute.Key).Append("='").Append(WebUtility.HtmlEncode(attribute.Value)).Append('\'');
            }
        }

        if (Element == "img" || Element == "input")
        {
            return html.Append(" />").ToString();
        }

        html.Append('>').Append(InnerHtml);
        Children.ForEach(child => html.Append(child));
        return html.Append("</").Append(Element).Append('>').ToString();
    }
}
