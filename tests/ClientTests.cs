/*
 * Calls the logon API client against the gateway program run by the Gateway collection fixture. It
 * checks the reply, the line the gateway prints, and that a wrong key is refused.
 */
using System.Net;
using System.Threading.Tasks;
using QuaneTia.LogonAPI.Client;
using Xunit;

namespace Tests
{
    [Collection("Gateway")]
    public class ClientTests
    {
        private readonly GatewayFixture gateway;

        public ClientTests(GatewayFixture gateway)
        {
            this.gateway = gateway;
        }

        [Fact]
        public async Task LogonAsyncPostsUserAndAddressWithTheKey()
        {
            // The host is a name and port with no scheme, as the client takes it.
            var host = $"localhost:{this.gateway.Port}";

            var response = await new Client(host, GatewayFixture.Key).LogonAsync("CORP\\alice", "10.0.0.5");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The JSON reply escapes the backslash, so CORP\alice appears in the body as
            // CORP\\alice.
            Assert.Equal("{\"username\":\"CORP\\\\alice\",\"ip_address\":\"10.0.0.5\"}",
                await response.Content.ReadAsStringAsync());
            Assert.Equal("Gateway recorded CORP\\alice at 10.0.0.5", Helpers.Next(this.gateway.Recorded));
            Assert.Equal(HttpStatusCode.Unauthorized, (await new Client(host, "wrong").LogonAsync("CORP\\alice", "10.0.0.5")).StatusCode);
        }
    }
}
