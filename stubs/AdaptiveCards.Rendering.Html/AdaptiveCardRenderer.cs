// Stand-in for the AdaptiveCards.Rendering.Html package (not served here): only the members Chime calls.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace AdaptiveCards.Rendering.Html;

/// <summary>Renders a card as plain HTML (transcripts, previews): text blocks as divs, columns as flex rows, facts as a table, inputs as form fields, actions as buttons.</summary>
public class AdaptiveCardRenderer
{
    private static readonly Regex Markdown = new Regex(@"\\([\\`*_{}\[\]()#+\-.!<>])|\*\*(.+?)\*\*|\[([^\]]+)\]\(((?:https?://|mailto:)[^)\s]+)\)");

    public AdaptiveHostConfig HostConfig { get; set; } = new AdaptiveHostConfig();

    public RenderedAdaptiveCard RenderCard(AdaptiveCard card)
    {
        var html = Tag("div", "ac-adaptivecard", Font(HostConfig.FontTypes?.Default));
        AddElements(html, card.Body);
        if (card.Actions?.Count > 0)
        {
            var actions = Tag("div", "ac-actionset");
            actions.Children.AddRange(card.Actions.Select(RenderAction));
            html.Children.Add(actions);
        }

        return new RenderedAdaptiveCard(html);
    }

    private void AddElements(HtmlTag parent, IEnumerable<AdaptiveElement> elements)
    {
        parent.Children.AddRange((elements ?? Enumerable.Empty<AdaptiveElement>()).Select(Render).Where(tag => tag != null));
    }

    private HtmlTag Render(AdaptiveElement element)
    {
        HtmlTag html;
        switch (element)
        {
            case AdaptiveTextBlock text:
                return Tag("div", "ac-textblock", Style(text), ToHtml(text.Text));
            case AdaptiveColumnSet columnSet:
                html = Tag("div", "ac-columnset", "display:flex");
                AddElements(html, columnSet.Columns);
                if (columnSet.SelectAction is AdaptiveOpenUrlAction openUrl)
                {
                    html.Classes.Add("ac-action-openUrl");
                    html.Attributes["data-ac-url"] = openUrl.Url?.ToString();
                }

                return html;
            case AdaptiveColumn column:
                html = Tag("div", "ac-column", "flex:" + Flex(column.Width));
                AddElements(html, column.Items);
                return html;
            case AdaptiveContainer container:
                html = Tag("div", "ac-container");
                AddElements(html, container.Items);
                return html;
            case AdaptiveFactSet factSet:
                html = Tag("table", "ac-factset");
                html.Children.AddRange(factSet.Facts.Select(fact => new HtmlTag("tr")
                {
                    Children = { Tag("td", "ac-fact-title", "font-weight:bold", ToHtml(fact.Title)), Tag("td", "ac-fact-value", null, ToHtml(fact.Value)) },
                }));
                return html;
            case AdaptiveImage image:
                html = Tag("img", "ac-image", Style(image));
                html.Attributes["src"] = image.Url;
                html.Attributes["alt"] = image.AltText;
                return html;
            case AdaptiveChoiceSetInput choiceSet when choiceSet.Style == AdaptiveChoiceInputStyle.Compact:
                html = Tag("select", "ac-input");
                html.Attributes["name"] = choiceSet.Id;
                html.Children.AddRange(choiceSet.Choices.Select(choice => Option(new HtmlTag("option", WebUtility.HtmlEncode(choice.Title)), choice, choiceSet, "selected")));
                return html;
            case AdaptiveChoiceSetInput choiceSet:
                html = Tag("div", "ac-input");
                html.Children.AddRange(choiceSet.Choices.Select(choice => new HtmlTag("label")
                {
                    Children = { Option(new HtmlTag("input") { Attributes = { ["type"] = "radio", ["name"] = choiceSet.Id } }, choice, choiceSet, "checked"), new HtmlTag("span", WebUtility.HtmlEncode(choice.Title)) },
                }));
                return html;
            // This stub renders every text input as a one-line input with only its name; the
            // package's renderer also writes the placeholder and value and uses a textarea for
            // multiline inputs.
            case AdaptiveTextInput textInput:
                html = Tag("input", "ac-input");
                html.Attributes["type"] = "text";
                html.Attributes["name"] = textInput.Id;
                return html;
            // Elements of any other type, such as ImageSet, RichTextBlock or Input.Toggle, are
            // dropped in this stub (AddElements filters the null out); the package's renderer has
            // renderers for those types.
            default:
                return null;
        }
    }

    private static HtmlTag RenderAction(AdaptiveAction action)
    {
        var html = Tag("button", "ac-pushButton", null, WebUtility.HtmlEncode(action.Title));
        html.Attributes["type"] = "button";
        if (action is AdaptiveOpenUrlAction openUrl)
        {
            html.Classes.Add("ac-action-openUrl");
            html.Attributes["data-ac-url"] = openUrl.Url?.ToString();
        }

        return html;
    }

    private static HtmlTag Option(HtmlTag html, AdaptiveChoice choice, AdaptiveChoiceSetInput choiceSet, string selected)
    {
        html.Attributes["value"] = choice.Value;
        if (choice.Value != null && choice.Value == choiceSet.Value)
        {
            html.Attributes[selected] = selected;
        }

        return html;
    }

    private static HtmlTag Tag(string element, string cssClass, string style = null, string innerHtml = null)
    {
        var html = new HtmlTag(element, innerHtml) { Classes = { cssClass } };
        if (!string.IsNullOrEmpty(style))
        {
            html.Attributes["style"] = style;
        }

        return html;
    }

    private string Style(AdaptiveTextBlock text)
    {
        var style = new List<string>
        {
            Font(text.FontType == AdaptiveFontType.Monospace ? HostConfig.FontTypes?.Monospace : null),
            text.Size switch { AdaptiveTextSize.Small => "font-size:12px", AdaptiveTextSize.Medium => "font-size:17px", AdaptiveTextSize.Large => "font-size:21px", AdaptiveTextSize.ExtraLarge => "font-size:26px", _ => null },
            text.Weight switch { AdaptiveTextWeight.Lighter => "font-weight:200", AdaptiveTextWeight.Bolder => "font-weight:bold", _ => null },
            text.Color switch
            {
                AdaptiveTextColor.Dark => "color:#000000", AdaptiveTextColor.Light => "color:#888888", AdaptiveTextColor.Accent => "color:#0063B1",
                AdaptiveTextColor.Good => "color:#54A254", AdaptiveTextColor.Warning => "color:#C3AB23", AdaptiveTextColor.Attention => "color:#FF0000", _ => null,
            },
            text.Wrap ? null : "white-space:nowrap;overflow:hidden;text-overflow:ellipsis",
        };
        return string.Join(";", style.Where(s => s != null));
    }

    private static string Style(AdaptiveImage image)
    {
        var width = image.Size switch { AdaptiveImageSize.Stretch => "width:100%", AdaptiveImageSize.Small => "width:40px", AdaptiveImageSize.Medium => "width:80px", AdaptiveImageSize.Large => "width:160px", _ => null };
        return string.Join(";", new[] { width, image.Style == AdaptiveImageStyle.Person ? "border-radius:50%" : null }.Where(s => s != null));
    }

    private static string Font(FontStyleConfig font) => string.IsNullOrEmpty(font?.FontFamily) ? null : "font-family:" + font.FontFamily;

    private static string Flex(string width)
    {
        if (width == null || width == "stretch")
        {
            return "1 1 0";
        }

        if (width == "auto" || width.EndsWith("px"))
        {
            return "0 0 " + width;
        }

        return decimal.TryParse(width, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _) ? width + " 1 0" : "1 1 0";
    }

    /// <summary>HTML-encodes the text, keeping the markdown Teams shows most: escapes, **bold**, [links](url) and line breaks.</summary>
    private static string ToHtml(string text)
    {
        // The package applies fuller markdown to text, such as italics and lists; this stub turns
        // only escapes, bold, links and line breaks into HTML and leaves the rest as encoded text.
        var html = new StringBuilder();
        var position = 0;
        text = text ?? string.Empty;
        foreach (Match match in Markdown.Matches(text))
        {
            html.Append(WebUtility.HtmlEncode(text.Substring(position, match.Index - position)));
            html.Append(match.Groups[1].Success ? WebUtility.HtmlEncode(match.Groups[1].Value)
                : match.Groups[2].Success ? "<strong>" + WebUtility.HtmlEncode(match.Groups[2].Value) + "</strong>"
                : $"<a href='{WebUtility.HtmlEncode(match.Groups[4].Value)}' target='_blank'>{WebUtility.HtmlEncode(match.Groups[3].Value)}</a>");
            position = match.Index + match.Length;
        }

        html.Append(WebUtility.HtmlEncode(text.Substring(position)));
        return html.Replace("\r\n", "<br/>").Replace("\n", "<br/>").ToString();
    }
}
