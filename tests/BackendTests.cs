/*
 * Checks two pieces of the Windows backend without a real tunnel. TunnelRemoval.Remove is driven
 * by fake callbacks that record every call into a string. WindowsBackend.ParseHealth is fed
 * hand-built tab-separated dump text.
 */
using System;
using System.IO;
using Xunit;

namespace FendaLor.Tests
{
    public class BackendTests
    {
        /// <summary>
        /// Runs TunnelRemoval.Remove against a tunnel that disappears after the given step
        /// ("uninstall", "stopDelete" or "never") and returns the calls made, in order.
        /// </summary>
        private static string Remove(bool exists, string goneAfter)
        {
            // The health callback reads the captured exists flag, so the uninstall and stopDelete
            // lambdas can make the tunnel vanish by clearing it. The uninstall lambda always
            // throws afterwards, and each wait adds one dot instead of sleeping.
            string calls = "";
            TunnelRemoval.Remove(() => new TunnelHealth { Exists = exists },
                () => { calls += "uninstall "; if (goneAfter == "uninstall") exists = false; throw new IOException("uninstaller failed"); },
                () => { calls += "stopDelete "; if (goneAfter == "stopDelete") exists = false; },
                milliseconds => calls += ".");
            return calls;
        }

        [Fact]
        public void RemovalEscalatesUntilTheTunnelIsGone()
        {
            // A missing tunnel means no calls at all. A tunnel that is gone after the throwing
            // uninstaller counts as removed. Otherwise ten waits come before stopDelete, and a
            // tunnel that never goes lets the uninstaller's IOException out.
            Assert.Equal("", Remove(false, "never"));
            Assert.Equal("uninstall ", Remove(true, "uninstall"));
            Assert.Equal("uninstall ..........stopDelete ", Remove(true, "stopDelete"));
            Assert.Throws<IOException>(() => Remove(true, "never"));
        }

        [Fact]
        public void ParseHealthReadsOnlyTheExpectedPeer()
        {
            var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            long seconds = (long)(now - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // Builds an interface line and then one peer line. Its fields are the peer key, a
            // (none) field, the endpoint, an allowed range, the handshake time, 1200, 3400 and a
            // trailing 25; the test compares 1200 and 3400 with RxBytes and TxBytes.
            Func<long, string> dump = handshake => "private\tpublic\t51820\toff\n" + ProtocolTests.PublicKey +
                "\t(none)\t192.0.2.1:51820\t0.0.0.0/1\t" + handshake + "\t1200\t3400\t25\n";

            TunnelHealth fresh = WindowsBackend.ParseHealth(dump(seconds - 60), ProtocolTests.PublicKey, now);
            Assert.True(fresh.Exists && fresh.Running && fresh.HandshakeFresh);
            Assert.Equal(seconds - 60, fresh.LatestHandshakeUnix);
            Assert.Equal(1200UL, fresh.RxBytes);
            Assert.Equal(3400UL, fresh.TxBytes);

            // A handshake 60 seconds old is fresh and one 181 seconds old is not, but the
            // timestamp is reported either way.
            TunnelHealth stale = WindowsBackend.ParseHealth(dump(seconds - 181), ProtocolTests.PublicKey, now);
            Assert.False(stale.HandshakeFresh);
            Assert.Equal(seconds - 181, stale.LatestHandshakeUnix);

            // Three cases: looking for a different key, having no peer line, and having a peer
            // line one field short. Each still counts as an existing, running tunnel but yields
            // zero handshake and traffic figures.
            foreach (var other in new[]
            {
                WindowsBackend.ParseHealth(dump(seconds), ProtocolTests.PrivateKey, now),
                WindowsBackend.ParseHealth("private\tpublic\t51820\toff\n", ProtocolTests.PublicKey, now),
                WindowsBackend.ParseHealth(dump(seconds).Replace("\t25", ""), ProtocolTests.PublicKey, now)
            })
            {
                Assert.True(other.Exists && other.Running);
                Assert.False(other.HandshakeFresh);
                Assert.Equal(0, other.LatestHandshakeUnix);
                Assert.Equal(0UL, other.RxBytes);
            }
        }
    }
}
