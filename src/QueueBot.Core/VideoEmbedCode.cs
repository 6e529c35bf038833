/*
 * Turns a video link into an iframe HTML snippet. YouTube watch and short links are rewritten to
 * YouTube's embed address; any other link must be relative (starting with "/") or absolute http or
 * https, or an ArgumentException is thrown. The chosen source is HTML-encoded before it is put
 * into the single-quoted src attribute.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace QueueBot.Core
{
    public static class VideoEmbedCode
    {
        private const string IFRAME_EMBED_CODE = "<iframe src='#SOURCE#' frameborder='0' allowfullscreen></iframe>";

        public static string GenerateVideoEmbedCode(string sourceUrl)
        {
            // YouTube links are handled before the URL check, so they never go through
            // IsAllowedVideoUrl.
            if (IsYoutubeVideo(sourceUrl))
            {
                return IFRAME_EMBED_CODE.Replace("#SOURCE#", WebUtility.HtmlEncode(GetYoutubeEmbedUrl(sourceUrl)));
            }

            if (!IsAllowedVideoUrl(sourceUrl))
            {
                throw new ArgumentException($"Unsupported video link {sourceUrl}", nameof(sourceUrl));
            }

            return IFRAME_EMBED_CODE.Replace("#SOURCE#", WebUtility.HtmlEncode(sourceUrl));
        }

        private static bool IsAllowedVideoUrl(string url)
        {
            // A null or empty link counts as allowed.
            if (string.IsNullOrEmpty(url))
            {
                return true;
            }

            if (url.StartsWith("/", StringComparison.Ordinal))
            {
                return true;
            }

            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public static bool IsYoutubeVideo(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            if (url.Contains("youtube.com/watch"))
            {
                return true;
            }

            if (url.Contains("youtu.be/"))
            {
                return true;
            }

            return false;
        }

        public static string GetYoutubeEmbedUrl(string sourceUrl)
        {
            if (string.IsNullOrEmpty(sourceUrl))
            {
                return null;
            }

            if (sourceUrl.Contains("youtu.be/"))
            {
                var split = sourceUrl.Split('/');
                var id = split.Last();
                
                return $"//www.youtube.com/embed/{id}?rel=0&autoplay=1";
            }

            var match = YoutubeRegex.Match(sourceUrl);
            if (match.Success)
            {
                var id = match.Groups[1].Value;
                return $"//www.youtube.com/embed/{id}?rel=0&autoplay=1";
            }

            // A link that has neither a youtu.be path nor a "v=" parameter ends here with an
            // ArgumentException.
            throw new ArgumentException($"Unable to parse video id from link {sourceUrl}", nameof(sourceUrl));
        }

        private static readonly Regex YoutubeRegex = new Regex(@"/?v=([^&]+)");
    }
}
