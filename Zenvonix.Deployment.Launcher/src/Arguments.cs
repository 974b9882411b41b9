using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// Parses the single custom-protocol argument into launch settings and turns them back into
    /// command-line arguments for the launched program.
    /// </summary>
    public class Arguments
    {
        private const string ProtocolName = "zenvonix";
        private const string ProductIdParam = "productId";
        private const string ServerUrlParam = "url";
        private const string SoftwareUrlParam = "softwareUrl";
        private const string PurgeCacheParam = "purgeCache";
        private const string UrlQueryParam = "urlQuery";
        /// <summary>
        /// Keys listed here are consumed by the launcher; any other query key is forwarded to the
        /// launched program through TryGetAlternativeUrlQuery.
        /// </summary>
        private static readonly HashSet<string> KnownParams = new HashSet<string>
        {
            ProductIdParam,
            ServerUrlParam,
            SoftwareUrlParam,
            PurgeCacheParam,
            UrlQueryParam,
        };

        public string ProductId { get; }
        public Uri ServerUrl { get; }
        public Uri SoftwareUrl { get; }
        public bool PurgeCache { get; }
        public string UrlQuery { get; }
        public bool AlternativeUrlQuery { get; }
        public string OriginalArgs { get; }

        public Arguments(string productId, Uri serverUrl, Uri softwareUrl, bool purgeCache, string urlQuery, bool altUrlQuery, string originalArgs)
        {
            this.ProductId = productId;
            this.ServerUrl = serverUrl;
            this.SoftwareUrl = softwareUrl;
            this.PurgeCache = purgeCache;
            this.UrlQuery = urlQuery;
            this.AlternativeUrlQuery = altUrlQuery;
            this.OriginalArgs = originalArgs;
        }

        /// <summary>
        /// Returns false with a readable error instead of throwing; arguments stays null on every
        /// failure path.
        /// </summary>
        public static bool TryParseArgs(string[] args, out Arguments arguments, out string error)
        {
            arguments = null;

            // The whole custom link arrives as one argument, so zero or several arguments are
            // rejected outright.
            if (args.Length != 1) // We expect only one argument. Our custom url
            {
                error = string.Format("Invalid number of arguments: {0}", args.Length);
                return false;
            }

            var urlString = args[0];
            // Only the query part after "zenvonix:?" is parsed; the scheme check ignores case, so
            // "ZENVONIX:?" is accepted too.
            var requiredStart = ProtocolName + ":?";
            if (!urlString.StartsWith(requiredStart, StringComparison.OrdinalIgnoreCase))
            {
                error = "Arguments does not start with '" + requiredStart + "'";
                return false;
            }

            var query = HttpUtility.ParseQueryString(urlString.Substring(requiredStart.Length));

            // Get mandatory parameter. The server url.
            var invalidUrlsList = new List<string>();
            var serverUrlParam = query.Get(ServerUrlParam);
            Uri serverUrl = null;
            // A missing url gives a null string, which makes the Uri constructor throw, so missing
            // and malformed both land in the invalid list.
            try
            {
                serverUrl = new Uri(serverUrlParam);
            }
            catch
            {
                invalidUrlsList.Add(ServerUrlParam);
            }

            // Get optional parameter. The productid
            var productIdParam = query.Get(ProductIdParam);
            if (string.IsNullOrEmpty(productIdParam))
            {
                productIdParam = "IDS7"; // Default to ids7
            }

            // Get optional parameter. Software url
            var softwareUrlParam = query.Get(SoftwareUrlParam);
            // The software url is only inferred when a server url exists to derive it from.
            var haveToInferSoftwareUrl = string.IsNullOrEmpty(softwareUrlParam) && !string.IsNullOrEmpty(serverUrlParam);
            if (haveToInferSoftwareUrl)
            {
                // If the zenvonix:// url does not have a "&softwareUrl=http://host:port/folder" in it it means we should infer it.
                // Everything stays the same, except for the last part of the url. Replace it with "/ids7/".
                var possibleSoftwareUrlEndings = new[] { "ZenvonixHealthcareServer", "ZenvonixHealthcareServer/", "ZenvonixHealthcareServer\\", "ZenvonixSatelliteServer", "ZenvonixSatelliteServer/", "ZenvonixSatelliteServer\\" };
                softwareUrlParam = serverUrlParam;
                foreach (var possibleSoftwareUrlEnding in possibleSoftwareUrlEndings)
                {
                    if (softwareUrlParam.EndsWith(possibleSoftwareUrlEnding))
                    {
                        var pos = softwareUrlParam.LastIndexOf(possibleSoftwareUrlEnding);
                        softwareUrlParam = softwareUrlParam.Substring(0, pos) + "ids7";
                        break;
                    }
                }
            }

            Uri softwareUrl = null;
            // Errors here are collected rather than returned, so one error message can name both
            // url and softwareUrl.
            try // We could fail to convert the string into an uri
            {
                // A trailing slash keeps the last path segment when relative file names are later
                // resolved against this Uri.
                if (!softwareUrlParam.EndsWith("/") && !softwareUrlParam.EndsWith("\\"))
                {
                    softwareUrlParam += "/"; // Because this must end with a "/"
                }

                softwareUrl = new Uri(softwareUrlParam);
            }
            catch
            {
                invalidUrlsList.Add(SoftwareUrlParam);
            }

            // Handle urlquery. But first we must figure out how was it provided
            var urlQuery = query.Get(UrlQueryParam);
            var alternativeUrlQuery = false;
            // An explicit urlQuery takes precedence; unknown keys are only gathered when it is
            // absent or blank.
            if (string.IsNullOrWhiteSpace(urlQuery))
            {
                // The user might add a urlQuery param but with an string with spaces in the value. Things start to break then
                urlQuery = TryGetAlternativeUrlQuery(query);
                alternativeUrlQuery = !string.IsNullOrEmpty(urlQuery);
            }

            // Handle optional parameter. Purgecache
            var purgeCache = bool.TrueString.Equals(query.Get(PurgeCacheParam), StringComparison.OrdinalIgnoreCase);

            if (invalidUrlsList.Any())
            {
                error = "Arguments contained invalid/missing information for: " + string.Join(",", invalidUrlsList);
                return false;
            }

            arguments = new Arguments(productIdParam, serverUrl, softwareUrl, purgeCache, urlQuery, alternativeUrlQuery, args[0]);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Rebuilds a query string from every parameter that is not a known launcher key, escaping
        /// keys and values. Returns null when nothing is left.
        /// </summary>
        private static string TryGetAlternativeUrlQuery(NameValueCollection queryParameters)
        {
            var urlQuery = new StringBuilder();
            foreach (var key in queryParameters.AllKeys)
            {
                if (KnownParams.Contains(key))
                {
                    continue;
                }

                // NOTE: This logic handles url parameters with duplicated keys.
                // Consider the test case: zenvonix://?anotherParam=value1&anotherParam=value2
                foreach (string value in queryParameters.GetValues(key))
                {
                    if (urlQuery.Length > 0)
                    {
                        urlQuery.Append('&');
                    }

                    // A bare value without "=" is stored under a null key, so only the value is
                    // written back.
                    if (key != null)
                    {
                        urlQuery.Append(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value));
                    }
                    else
                    {
                        urlQuery.Append(Uri.EscapeDataString(value));
                    }
                }
            }

            return urlQuery.Length <= 0 ? null : urlQuery.ToString();
        }

        /// <summary>
        /// A non-null format string replaces the default layout and gets {0} = server url and {1} =
        /// url query, both quoted; the launcher version is then not passed.
        /// </summary>
        public string ToProcessStartArguments(string launchFormatStr, Version launcherVersion)
        {
            string EscapeUriArgument(Uri argument)
            {
                return EscapeArgument($"{argument}");
            }

            if (launchFormatStr != null)
            {
                return string.Format(launchFormatStr, EscapeUriArgument(this.ServerUrl), EscapeArgument(this.UrlQuery));
            }
            var args = string.IsNullOrEmpty(this.UrlQuery) ? $"/url {EscapeUriArgument(this.ServerUrl)}" : $"/url {EscapeUriArgument(this.ServerUrl)} /urlquery {EscapeArgument(this.UrlQuery)}";
            if (launcherVersion != null)
            {
                args += $" /launcher {launcherVersion}";
            }

            return args;
        }

        /// <summary>
        /// Wraps the value in double quotes, doubles the backslashes before a quote or at the end
        /// and turns each inner quote into three. For example a"b becomes "a"""b" and a\ becomes
        /// "a\\". Null gives an empty string, so an absent url query adds no argument.
        /// </summary>
        internal static string EscapeArgument(string argument)
        {
            return argument != null ? "\"" + Regex.Replace(argument, @"(\\+)(?=""|\z)", "$1$1").Replace("\"", "\"\"\"") + "\"" : "";
        }

        public override string ToString()
        {
            // Reports only how the url query was supplied, not its content.
            var urlQueryMethod = this.UrlQuery != null ? (this.AlternativeUrlQuery ? "arguments" : "urlQuery") : "none";
            return $"ProductId: {this.ProductId}, ServerUrl: {this.ServerUrl}, SoftwareUrl: {this.SoftwareUrl}, PurgeCache: {this.PurgeCache}, UrlQuery method: {urlQueryMethod}";
        }
    }
}
