/*
 * Posts a username and IP address as JSON to a host's logon endpoint over HTTPS, sends the stored
 * API key in a header, and hands back the raw response.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QuaneTia.LogonAPI.Client
{
    public class Client
    {
        private readonly string host;
        private readonly string apiKey;

        public Client(string host, string apiKey)
        {
            this.host = host;
            this.apiKey = apiKey;
        }

        public async Task<HttpResponseMessage> LogonAsync(string username, string ip_address)
        {
            var requestContent = new
            {
                username = username,
                ip_address = ip_address
            };

            // The anonymous object's property names become the JSON keys.
            string json = new JavaScriptSerializer().Serialize(requestContent);

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("X-DomainLogon-Key", apiKey);

                // The status code is not checked here, so inspecting and disposing the response is
                // left to the caller.
                return await client.PostAsync(
                    $"https://{host}/api/domainservice/logon",
                    new StringContent(json, Encoding.UTF8, "application/json")
                );
            }
        }
    }
}
