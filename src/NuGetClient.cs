/*
 * Queries a NuGet feed over the injected HttpClient. It lists a package's published versions from
 * the v3 flat container index and downloads a package file through the v2 package endpoint. The
 * two methods default to different hosts, but both go through GetServerUrl, so a single
 * environment variable redirects both.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace XcuitRunner
{
    public class NuGetClient
    {
        private readonly HttpClient httpClient;

        public NuGetClient(HttpClient httpClient)
        {
            this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        /// <summary>
        /// Leaves httpClient unset; only derived types can reach this constructor.
        /// </summary>
        protected NuGetClient()
        {

        }

        public virtual async Task<IEnumerable<string>> GetAvailableVersions(string packageName)
        {
            // The flat container index only answers lower-case package ids.
            var packageInformationResponse = await this.httpClient.GetStringAsync($"{GetServerUrl("https://api.nuget.org")}/v3-flatcontainer/{packageName.ToLowerInvariant()}/index.json").ConfigureAwait(false);
            // The response is expected to be a JSON object with a "versions" array, for example
            // {"versions":["1.0.0","1.1.0"]}, which yields "1.0.0" and "1.1.0".
            var packageInformation = JObject.Parse(packageInformationResponse);
            JArray versions = (JArray)packageInformation["versions"];

            // Select is deferred, so the strings are read from the parsed JArray only when the
            // caller enumerates the result; non-value entries are skipped by OfType.
            return versions.OfType<JValue>().Select(j => (string)j.Value);
        }

        public virtual Task<Stream> DownloadPackage(string packageName, string packageVersion)
        {
            if (packageName == null)
            {
                throw new ArgumentNullException(nameof(packageName));
            }

            if (packageVersion == null)
            {
                throw new ArgumentNullException(nameof(packageVersion));
            }

            // The returned stream is the raw package file, and the caller owns it and must dispose
            // it.
            return httpClient.GetStreamAsync($"{GetServerUrl("https://www.nuget.org")}/api/v2/package/{packageName}/{packageVersion}");
        }

        /// <summary>
        /// The NUGET_SERVER_URL environment variable, when set, sends both requests to that server
        /// under the same paths.
        /// </summary>
        private static string GetServerUrl(string defaultServerUrl)
        {
            return Environment.GetEnvironmentVariable("NUGET_SERVER_URL")?.TrimEnd('/') ?? defaultServerUrl;
        }
    }
}
