/*
 * Checks the JSON line protocol: parsing of a connect request, the tunnel configuration text built
 * from it, the inputs the parser refuses, and the size limit on lines read and written. Connect
 * builds the one valid request that these tests and EngineTests start from, with the endpoint as
 * its only variable.
 */
using System.IO;
using System.Text;
using Xunit;

namespace FendaLor.Tests
{
    public class ProtocolTests
    {
        public const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e";
        public const string PrivateKey = "AQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQE=";
        public const string PublicKey = "AgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgI=";

        public static string Connect(string endpoint)
        {
            // The request carries an IPv4 and an IPv6 interface address, two DNS servers, and
            // protection with killSwitch on and allowLocalNetwork off.
            return "{\"version\":1,\"id\":\"" + Id + "\",\"command\":\"connect\",\"config\":{\"privateKey\":\"" + PrivateKey +
                "\",\"publicKey\":\"" + PublicKey + "\",\"address\":[\"198.51.100.2/32\",\"2001:db8:1::2/64\"]," +
                "\"dns\":[\"192.0.2.53\",\"2001:db8::53\"],\"endpointAddress\":\"" + endpoint + "\",\"endpointPort\":51820}," +
                "\"protection\":{\"killSwitch\":true,\"allowLocalNetwork\":false}}";
        }

        [Fact]
        public void ParseAcceptsFullConnectAndConfigRoutesIt()
        {
            Request request = Protocol.Parse(Connect("192.0.2.1"));
            Assert.Equal(Id, request.Id);
            Assert.Equal("connect", request.Command);
            Assert.Equal(new[] { "198.51.100.2/32", "2001:db8:1::2/64" }, request.Config.Address);
            Assert.Equal(51820, request.Config.EndpointPort);
            Assert.True(request.Protection.KillSwitch);
            Assert.Contains("\nEndpoint = 192.0.2.1:51820\n", Protocol.Config(request.Config));

            // An IPv6 endpoint is written in brackets before the port. AllowedIPs covers each
            // address family as two halves, then adds a host route for each DNS server: /32 for
            // IPv4 and /128 for IPv6.
            string config = Protocol.Config(Protocol.Parse(Connect("2001:db8::1")).Config);
            Assert.Contains("\nEndpoint = [2001:db8::1]:51820\n", config);
            Assert.Contains("\nAllowedIPs = 0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1, 192.0.2.53/32, 2001:db8::53/128\n", config);
            Assert.Contains("\nPrivateKey = " + PrivateKey + "\n", config);
        }

        /// <summary>
        /// Each case changes the valid request in one way: a repeated key, an unknown field, no
        /// protection, version 2, a short id, two altered private keys, a short public key, prefix
        /// 0 or one past the family's width, a loopback endpoint, multicast or link-local DNS, five
        /// DNS servers, or a DNS server equal to the endpoint.
        /// </summary>
        [Theory]
        [InlineData("\"version\":1,", "\"version\":1,\"version\":1,")]
        [InlineData("\"command\":\"connect\",", "\"command\":\"connect\",\"extra\":1,")]
        [InlineData(",\"protection\":{\"killSwitch\":true,\"allowLocalNetwork\":false}", "")]
        [InlineData("\"version\":1", "\"version\":2")]
        [InlineData(Id, "0f8fad5b")]
        [InlineData(PrivateKey, "AQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQF=")]
        [InlineData(PrivateKey, "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=")]
        [InlineData(PublicKey, "AQE=")]
        [InlineData("/32", "/0")]
        [InlineData("/32", "/33")]
        [InlineData("/64", "/129")]
        [InlineData("\"192.0.2.1\"", "\"127.0.0.1\"")]
        [InlineData("192.0.2.53", "224.0.0.251")]
        [InlineData("2001:db8::53", "ff02::1")]
        [InlineData("192.0.2.53", "169.254.1.1")]
        [InlineData("\"2001:db8::53\"", "\"2001:db8::53\",\"192.0.2.54\",\"192.0.2.55\",\"192.0.2.56\"")]
        [InlineData("192.0.2.53", "192.0.2.1")]
        public void ParseRefusesWhatItChecks(string find, string replace)
        {
            string text = Connect("192.0.2.1");
            // Confirms the fragment occurs, so that every case really changes the request.
            Assert.Contains(find, text);
            Assert.Equal("INVALID_REQUEST", Assert.Throws<Fault>(() => Protocol.Parse(text.Replace(find, replace))).Code);
        }

        [Fact]
        public void LinesAndRequestsStopAt64KiB()
        {
            // Padding the request with MaxBytes spaces pushes it past the limit, and Parse refuses
            // it.
            string padded = Connect("192.0.2.1").Replace(",\"command\"", new string(' ', Protocol.MaxBytes) + ",\"command\"");
            Assert.Throws<Fault>(() => Protocol.Parse(padded));

            string longest = new string('a', Protocol.MaxBytes);
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(longest + "\nnext\r\n"));
            // A line of exactly MaxBytes is accepted, and the carriage return before the next
            // newline is dropped. One byte more, or data with no newline, raises Fault.
            Assert.Equal(longest, Protocol.ReadLine(stream));
            Assert.Equal("next", Protocol.ReadLine(stream));
            Assert.Throws<Fault>(() => Protocol.ReadLine(new MemoryStream(Encoding.UTF8.GetBytes(longest + "a\n"))));
            Assert.Throws<Fault>(() => Protocol.ReadLine(new MemoryStream(Encoding.UTF8.GetBytes("no newline"))));

            var written = new MemoryStream();
            // WriteLine appends a single newline byte, so the stream holds MaxBytes + 1 bytes.
            // Text one character longer is refused.
            Protocol.WriteLine(written, longest);
            Assert.Equal(Protocol.MaxBytes + 1, written.Length);
            Assert.Throws<Fault>(() => Protocol.WriteLine(new MemoryStream(), longest + "a"));
        }
    }
}
