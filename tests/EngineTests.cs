/*
 * Drives Engine with protocol-parsed requests against a recording backend. Each test asserts the
 * exact order of backend calls and the health dictionary each command returns. Calls() drains the
 * recorded list after each step, so every assertion sees only that step's calls. Recover seeds
 * connected or pending state without going through connect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace FendaLor.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Records each backend call in order; a call named in Failing throws.
        /// </summary>
        private sealed class RecordingBackend : IBackend
        {
            public readonly List<string> Calls = new List<string>();
            public string Failing;

            private void Call(string name)
            {
                Calls.Add(name);
                // With Failing unset, the prefix "-" matches no call name, so nothing throws. A
                // prefix such as "Remove" fails every call whose name starts with it.
                if (name.StartsWith(Failing ?? "-")) throw new IOException(name + " failed");
            }

            public void Install(Profile profile) { Call("Install " + profile.EndpointAddress); }
            public void Remove() { Call("Remove"); }
            public void Apply(Profile profile, Protection protection) { Call("Apply " + profile.EndpointAddress + " " + protection.KillSwitch + " " + protection.AllowLocalNetwork); }
            public void Clear() { Call("Clear"); }
            public void Save(Profile profile, Protection protection, bool disconnectPending)
            {
                Call("Save " + (profile == null ? "-" : profile.EndpointAddress) + " " + (protection == null ? "-" : protection.KillSwitch.ToString()) + " " + disconnectPending);
            }

            /// <summary>
            /// Health bypasses Call, so it never fails and is recorded even when Failing is set.
            /// Exists and Running follow whether a profile was passed, and HandshakeFresh stays
            /// false.
            /// </summary>
            public TunnelHealth Health(Profile profile)
            {
                Calls.Add("Health " + (profile == null ? "-" : profile.EndpointAddress));
                return new TunnelHealth { Exists = profile != null, Running = profile != null, RouteReady = true, LatestHandshakeUnix = 1700000000, RxBytes = 5, TxBytes = 7 };
            }
        }

        private readonly RecordingBackend backend = new RecordingBackend();
        private readonly List<string> log = new List<string>();
        private readonly Engine engine;
        private readonly Profile connected = Protocol.Parse(ProtocolTests.Connect("192.0.2.1")).Config;

        public EngineTests()
        {
            engine = new Engine(backend, log.Add);
        }

        /// <summary>
        /// Wraps the command in a version 1 request with the shared id. rest supplies any extra
        /// fields and must start with a comma.
        /// </summary>
        private Dictionary<string, object> Execute(string command, string rest = "")
        {
            var request = Protocol.Parse("{\"version\":1,\"id\":\"" + ProtocolTests.Id + "\",\"command\":\"" + command + "\"" + rest + "}");
            return (Dictionary<string, object>)engine.Execute(request);
        }

        private List<string> Calls()
        {
            var calls = new List<string>(backend.Calls);
            backend.Calls.Clear();
            return calls;
        }

        [Fact]
        public void ConnectSavesBeforeInstallingAndAnswersHealth()
        {
            var result = (Dictionary<string, object>)engine.Execute(Protocol.Parse(ProtocolTests.Connect("192.0.2.1")));
            // The old tunnel is removed and the new state saved before Install. Protection is
            // applied next, and health is read last.
            Assert.Equal(new[] { "Remove", "Save 192.0.2.1 True False", "Install 192.0.2.1", "Apply 192.0.2.1 True False", "Health 192.0.2.1" }, Calls());
            // Key order in the serialized answer follows the insertion order of the dictionary
            // built in Execute. killSwitch true and allowLocalNetwork false come from the connect
            // request.
            Assert.Equal("{\"connected\":true,\"disconnectPending\":false,\"killSwitch\":true,\"allowLocalNetwork\":false," +
                "\"tunnelExists\":true,\"tunnelRunning\":true,\"handshakeFresh\":false,\"routeReady\":true," +
                "\"latestHandshakeUnix\":1700000000,\"rxBytes\":5,\"txBytes\":7}", Protocol.Json().Serialize(result));
        }

        [Fact]
        public void SetProtectionAppliesAndSavesOnlyWhileConnected()
        {
            string protection = ",\"protection\":{\"killSwitch\":false,\"allowLocalNetwork\":true}";
            // With no profile only Health is called, yet the new protection is kept and reported,
            // so allowLocalNetwork reads true.
            var result = Execute("setProtection", protection);
            Assert.Equal(new[] { "Health -" }, Calls());
            Assert.Equal(false, result["connected"]);
            Assert.Equal(true, result["allowLocalNetwork"]);

            // Recover with a null protection still counts as connected. The next setProtection
            // applies and then saves, keeping disconnectPending false.
            engine.Recover(connected, null, false);
            result = Execute("setProtection", protection);
            Assert.Equal(new[] { "Apply 192.0.2.1 False True", "Save 192.0.2.1 False False", "Health 192.0.2.1" }, Calls());
            Assert.Equal(true, result["connected"]);
        }

        [Fact]
        public void GetHealthMeasuresTheConnectedProfile()
        {
            engine.Recover(connected, new Protection { KillSwitch = true }, false);
            var result = Execute("getHealth");
            Assert.Equal(new[] { "Health 192.0.2.1" }, Calls());
            Assert.Equal(true, result["killSwitch"]);
            Assert.Equal(true, result["tunnelRunning"]);
        }

        [Fact]
        public void DisconnectSavesPendingFirstAndFinishesEmpty()
        {
            engine.Recover(connected, new Protection(), false);
            var result = Execute("disconnect");
            // Save with pending true comes before Remove and Clear. A second save clears the flag
            // once both have succeeded.
            Assert.Equal(new[] { "Save - - True", "Remove", "Clear", "Save - - False", "Health -" }, Calls());
            Assert.Equal(false, result["connected"]);
            Assert.Equal(false, result["disconnectPending"]);
        }

        [Fact]
        public void FailedDisconnectStaysPendingUntilRefreshFinishesIt()
        {
            engine.Recover(connected, new Protection(), false);
            backend.Failing = "Remove";
            // Remove throws after the pending state is saved, so the engine holds no profile and
            // stays pending.
            Assert.Throws<IOException>(() => Execute("disconnect"));
            Assert.Equal(new[] { "Save - - True", "Remove" }, Calls());
            // Refresh retries the disconnect and fails on Remove again. It logs one line and
            // returns false instead of throwing, and Calls() then discards that attempt.
            Assert.False(engine.Refresh(false));
            Assert.Single(log);
            Calls();

            backend.Failing = null;
            // With Failing cleared, Refresh runs the whole disconnect sequence, and getHealth
            // afterwards reports nothing pending.
            Assert.True(engine.Refresh(false));
            Assert.Equal(new[] { "Save - - True", "Remove", "Clear", "Save - - False" }, Calls());
            Assert.Equal(false, Execute("getHealth")["disconnectPending"]);
        }

        [Fact]
        public void RefreshAfterNetworkChangeAppliesProtectionAgain()
        {
            // Refresh makes no backend calls with no profile, nor with a profile but no network
            // change. Only Refresh(true) while connected reapplies protection.
            Assert.True(engine.Refresh(true));
            Assert.Empty(Calls());

            engine.Recover(connected, new Protection { KillSwitch = true }, false);
            Assert.True(engine.Refresh(false));
            Assert.Empty(Calls());
            Assert.True(engine.Refresh(true));
            Assert.Equal(new[] { "Apply 192.0.2.1 True False" }, Calls());

            // The log line carries the backend exception's message after Refresh's prefix.
            backend.Failing = "Apply";
            Assert.False(engine.Refresh(true));
            Assert.Contains("Apply 192.0.2.1 True False failed", log[0]);
        }
    }
}
