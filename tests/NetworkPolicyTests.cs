/*
 * Tests the network policy script end to end by running it as a child process. Stub modules keep
 * firewall profiles, rules and routes in a JSON state file. Each test instance gets its own
 * temporary root, which Dispose deletes. A test writes the starting state, runs an operation with
 * JSON on standard input, then reads the state back to compare, through Firewall() for rules and
 * profiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FendaLor.Tests
{
    /// <summary>
    /// Runs the built NetworkPolicy.ps1 under pwsh with the NetSecurity and NetTCPIP stand-ins
    /// from stubs/, whose firewall and routes live in a JSON file in a temporary ProgramData.
    /// </summary>
    public class NetworkPolicyTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string state, plan;
        private readonly Dictionary<string, string> environment;

        public NetworkPolicyTests()
        {
            // Climbs from the test output directory through its parents until one of them contains
            // a stubs folder.
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(root);
            state = Path.Combine(root, "state.json");
            plan = Path.Combine(root, "FENDALOR", "Service", "policy-plan.json");
            // PSModulePath is replaced rather than extended, so module lookups resolve to the
            // stubs folder. NETWORK_STUB_STATE points at the file the tests write and read.
            // ProgramData puts the script's plan file under the temporary root.
            environment = new Dictionary<string, string>
            {
                { "ProgramData", root }, { "NETWORK_STUB_STATE", state }, { "PSModulePath", Path.Combine(stubs, "stubs") }
            };
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private Run Policy(string operation, string input)
        {
            // The operation is passed as a script parameter, and the policy JSON goes in on
            // standard input.
            return Run.Process("pwsh", "-NoProfile -NonInteractive -File \"" + Run.Built("NetworkPolicy.ps1") + "\" -Operation " + operation, input, environment);
        }

        /// <summary>
        /// The stand-in's firewall as "profile=action ..." then each rule's name and filters.
        /// </summary>
        private string Firewall()
        {
            var firewall = (Dictionary<string, object>)Protocol.Json().DeserializeObject(File.ReadAllText(state));
            // A rule key that is absent maps to null, and string.Join writes null as empty. For
            // example, the starting rule Other, which has only Direction and Action, prints as
            // "Other:Inbound,Allow,,,,".
            return string.Join(" ", ((object[])firewall["profiles"]).Cast<Dictionary<string, object>>().Select(p => p["Name"] + "=" + p["DefaultOutboundAction"])) + " |" +
                string.Join("", ((object[])firewall["rules"]).Cast<Dictionary<string, object>>().Select(r =>
                    " " + r["Name"] + ":" + string.Join(",", new[] { "Direction", "Action", "InterfaceAlias", "Protocol", "RemoteAddress", "RemotePort" }.Select(k => r.ContainsKey(k) ? r[k] : null))));
        }

        [Fact]
        public void ApplyBlocksAllButTunnelEndpointAndLocalNetworkAndClearRestores()
        {
            File.WriteAllText(state, "{\"profiles\":[{\"Name\":\"Domain\",\"DefaultOutboundAction\":\"Allow\"},{\"Name\":\"Public\",\"DefaultOutboundAction\":\"NotConfigured\"}]," +
                "\"rules\":[{\"Name\":\"Other\",\"Direction\":\"Inbound\",\"Action\":\"Allow\"}]}");
            string before = Firewall();
            string input = "{\"endpoint\":\"192.0.2.1\",\"endpointPort\":51820,\"dns\":[\"192.0.2.53\"],\"killSwitch\":true,\"allowLocalNetwork\":true}";

            // With the plan file's directory absent, Apply must fail and leave the firewall
            // exactly as it was.
            Assert.NotEqual(0, Policy("Apply", input).Exit);
            Assert.Equal(before, Firewall());

            Directory.CreateDirectory(Path.GetDirectoryName(plan));
            Assert.Equal(0, Policy("Apply", input).Exit);
            // After Apply every profile blocks outbound traffic, including the one that was
            // NotConfigured. Three added rules allow the fendalor interface, UDP to the endpoint
            // and port, and the local subnet; the unrelated rule stays.
            Assert.Equal("Domain=Block Public=Block | Other:Inbound,Allow,,,, FENDALOR-Tunnel:Outbound,Allow,fendalor,,, " +
                "FENDALOR-Endpoint:Outbound,Allow,,UDP,192.0.2.1,51820 FENDALOR-LocalNetwork:Outbound,Allow,,,LocalSubnet,", Firewall());

            // Applying again with allowLocalNetwork off drops the local subnet rule, which leaves
            // the endpoint rule last.
            Assert.Equal(0, Policy("Apply", input.Replace("\"allowLocalNetwork\":true", "\"allowLocalNetwork\":false")).Exit);
            Assert.EndsWith("FENDALOR-Endpoint:Outbound,Allow,,UDP,192.0.2.1,51820", Firewall());

            // Clear restores each profile's original action, removes the added rules and deletes
            // the plan file.
            Assert.Equal(0, Policy("Clear", "{\"endpoint\":null,\"endpointPort\":0,\"dns\":[],\"killSwitch\":false,\"allowLocalNetwork\":false}").Exit);
            Assert.Equal(before, Firewall());
            Assert.False(File.Exists(plan));
        }

        [Fact]
        public void HealthIsReadyOnlyWhenEveryDnsRouteIsOnTheTunnel()
        {
            File.WriteAllText(state, "{\"routes\":[{\"DestinationPrefix\":\"192.0.2.53/32\",\"InterfaceAlias\":\"fendalor\"}," +
                "{\"DestinationPrefix\":\"2001:db8::53/128\",\"InterfaceAlias\":\"fendalor\"},{\"DestinationPrefix\":\"192.0.2.54/32\",\"InterfaceAlias\":\"Ethernet\"}]}");
            Run ready = Policy("Health", "{\"dns\":[\"192.0.2.53\",\"2001:db8::53\"]}");
            Assert.Equal(0, ready.Exit);
            Assert.Equal("{\"routeReady\":true}", ready.Output.Trim());
            Run missing = Policy("Health", "{\"dns\":[\"192.0.2.53\",\"192.0.2.54\"]}");
            Assert.Equal(0, missing.Exit);
            Assert.Equal("{\"routeReady\":false}", missing.Output.Trim());
        }
    }
}
