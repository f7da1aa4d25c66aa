using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CloudDrive.Installer.Win.Util
{
    public static class HttpHelper
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// The pairs as key=value joined by '&amp;', keys and values URL-encoded.
        /// </summary>
        public static string ToQueryString(IDictionary<string, string> parameters)
        {
            return string.Join("&", parameters.Select(pair =>
                Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value ?? string.Empty)));
        }

        /// <summary>
        /// GETs the URL and reads the body as JSON into T. A failed or empty answer is tried again,
        /// up to retries more times; then the default of T is returned.
        /// </summary>
        public static async Task<T> GetObjectOrDefault<T>(string url, uint retries)
        {
            for (var attempt = 0u; attempt <= retries; attempt++)
            {
                try
                {
                    using (var response = await HttpClient.GetAsync(url))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var result = JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
                            if (result != null)
                            {
                                return result;
                            }
                        }
                    }
                }
                catch (HttpRequestException)
                {
                }
                catch (JsonException)
                {
                }
            }

            return default(T);
        }
    }
}
