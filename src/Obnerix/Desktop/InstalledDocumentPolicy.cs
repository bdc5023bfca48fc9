/*
 * Builds the inline HTML data URI for the installed page, checks whether a navigated URI is an
 * allowed document, and gives a log label that hides the document's content and origin.
 */
using System;

namespace Obnerix.Desktop
{
    public static class InstalledDocumentPolicy
    {
        public static string DataUri(string html)
        {
            return "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(html));
        }

        /// <summary>
        /// about:blank is always allowed; with a null or empty expected URI it is the only match,
        /// otherwise the URI must equal the expected data URI exactly.
        /// </summary>
        public static bool Matches(string uri, string expectedDataUri)
        {
            return string.Equals(uri, "about:blank", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(expectedDataUri) && string.Equals(uri, expectedDataUri, StringComparison.Ordinal));
        }

        public static string Describe(string uri)
        {
            if (string.Equals(uri, "about:blank", StringComparison.OrdinalIgnoreCase)) return "about:blank";
            if (uri != null && uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return "data:" + uri.Length;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed)) return "invalid-document-origin";
            return parsed.Scheme + ":[redacted-origin]";
        }
    }
}
