/*
 * Finds http, https and ssh URLs in one line of text. The regex matches case-insensitively up to
 * whitespace, an angle bracket or a quote, trailing punctuation is trimmed, and only strings that
 * parse as absolute URIs with one of those schemes are returned, in the order found; null or empty
 * input gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZalveBex.Terminal
{
    public static class HyperlinkDetector
    {
        // Standard regular expression for detecting web and SSH URLs
        private static readonly Regex UrlRegex = new Regex(
            @"(https?://[^\s<>""']+)|(ssh://[^\s<>""']+)", 
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static List<string> DetectLinks(string lineText)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(lineText))
            {
                return result;
            }

            var matches = UrlRegex.Matches(lineText);
            foreach (Match match in matches)
            {
                string url = match.Value;
                // Clean up trailing punctuation
                url = url.TrimEnd('.', ',', ';', ':', ')', ']');
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && 
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == "ssh"))
                {
                    result.Add(url);
                }
            }
            return result;
        }
    }
}
