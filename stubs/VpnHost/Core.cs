// Stand-in for the VPN launcher's core services: log, HTTP and device id.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Avira.VPN.Core;
using Newtonsoft.Json.Linq;

namespace Avira.Core
{
    public static class Log
    {
        public static void Debug(string message)
        {
            Console.Error.WriteLine("DEBUG " + message);
        }

        public static void Error(string message)
        {
            Console.Error.WriteLine("ERROR " + message);
        }

        public static void Warning(string message, Exception exception)
        {
            Console.Error.WriteLine("WARNING " + message + ": " + exception.Message);
        }
    }

    public static class HttpAsyncHelper
    {
        private static readonly HttpClient client = new HttpClient();

        public static Task<string> Get(string url)
        {
            return Send(HttpMethod.Get, url, null);
        }

        public static Task<string> Post(string url)
        {
            return Send(HttpMethod.Post, url, null);
        }

        public static Task<string> Post(string url, JObject payload)
        {
            return Send(HttpMethod.Post, url, new StringContent(payload.ToString(), Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// ACCOUNT_SERVER_URL, where set, replaces the scheme and host of each address.
        /// </summary>
        private static async Task<string> Send(HttpMethod method, string url, HttpContent content)
        {
            var server = Environment.GetEnvironmentVariable("ACCOUNT_SERVER_URL");
            var uri = new Uri(url);
            if (!string.IsNullOrEmpty(server))
            {
                uri = new Uri(new Uri(server), uri.PathAndQuery);
            }

            using (var request = new HttpRequestMessage(method, uri) { Content = content })
            {
                if (!string.IsNullOrEmpty(ProductSettings.AccessToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ProductSettings.AccessToken);
                }

                using (var response = await client.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync();
                }
            }
        }
    }

    public static class GeneratedDeviceInfo
    {
        /// <summary>
        /// Derived from the machine name, so it stays the same on this machine.
        /// </summary>
        public static string GetUniqueId()
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName))).ToString("N");
            }
        }
    }
}
