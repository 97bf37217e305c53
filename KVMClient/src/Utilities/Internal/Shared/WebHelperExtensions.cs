/*
 * Rebuilds a URI with a different scheme, keeping only the scheme and the host.
 */
using System;

namespace Utilities.Internal.Shared
{
    internal static class WebHelperExtensions
    {
        public static Uri WithScheme(this Uri uri, string scheme)
        {
            var builder = new UriBuilder(uri) { Scheme = scheme };
            return new Uri(builder.Uri.GetComponents(UriComponents.Scheme | UriComponents.Host, UriFormat.Unescaped));
        }
    }
}
