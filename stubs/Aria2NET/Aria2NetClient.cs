// Stand-in for Aria2NET's client: calls aria2's JSON-RPC 2.0 interface over HTTP POST, with the
// secret as the first parameter ("token:<secret>"); an error answer is thrown as an exception.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aria2NET
{
    public class Aria2NetClient
    {
        private readonly string rpcUrl;
        private readonly string secret;
        private readonly HttpClient httpClient;

        public Aria2NetClient(string rpcUrl, string secret, HttpClient httpClient)
        {
            this.rpcUrl = rpcUrl;
            this.secret = secret;
            this.httpClient = httpClient;
        }

        /// <summary>Returns the gid of the new download.</summary>
        public async Task<string> AddUriAsync(IList<string> uris, IDictionary<string, object> options)
        {
            return (string)await CallAsync("aria2.addUri", uris, options ?? new Dictionary<string, object>());
        }

        public async Task<string> ShutdownAsync()
        {
            return (string)await CallAsync("aria2.shutdown");
        }

        private async Task<JToken> CallAsync(string method, params object[] parameters)
        {
            var request = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = Guid.NewGuid().ToString(),
                ["method"] = method,
                ["params"] = JArray.FromObject(new object[] { "token:" + secret }.Concat(parameters)),
            };
            var content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
            using (var response = await httpClient.PostAsync(rpcUrl, content))
            {
                var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
                if (answer["error"] is JObject error)
                {
                    throw new Exception($"aria2 {method}: {error["message"]} ({error["code"]})");
                }
                return answer["result"];
            }
        }
    }
}
