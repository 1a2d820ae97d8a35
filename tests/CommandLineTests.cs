/*
 * Runs the built executable as a child process and checks its exit codes and output for the
 * version flag, the one-shot client mode and bad arguments.
 */
using Xunit;

namespace FendaLor.Tests
{
    public class CommandLineTests
    {
        private static readonly string Exe = Run.Built("ZendaZa.exe");

        [Fact]
        public void VersionPrintsItAndExitsZero()
        {
            var run = Run.Process(Exe, "--version", null);
            Assert.Equal(0, run.Exit);
            Assert.Equal("1.0.1", run.Output.Trim());
        }

        [Fact]
        public void ClientRefusesMalformedLineWithNullId()
        {
            // A line that is not JSON has no readable id, so the error reply carries id null and
            // the process exits 1.
            var run = Run.Process(Exe, "--client", "{not json");
            Assert.Equal(1, run.Exit);
            Assert.StartsWith("{\"version\":1,\"id\":null,\"ok\":false,\"error\":{\"code\":\"INVALID_REQUEST\"", run.Output);
        }

        [Fact]
        public void ClientWithoutServiceAnswersUnavailableWithTheId()
        {
            string id = ProtocolTests.Id;
            // A well-formed request gets as far as contacting the service; with none running, the
            // reply echoes the request's id.
            var run = Run.Process(Exe, "--client", "{\"version\":1,\"id\":\"" + id + "\",\"command\":\"getHealth\"}");
            Assert.Equal(1, run.Exit);
            Assert.StartsWith("{\"version\":1,\"id\":\"" + id + "\",\"ok\":false,\"error\":{\"code\":\"SERVICE_UNAVAILABLE\"", run.Output);
        }

        [Fact]
        public void UnknownArgumentExitsTwo()
        {
            Assert.Equal(2, Run.Process(Exe, "--bogus", null).Exit);
        }

        [Fact]
        public void DesktopSidWithoutWindowsDesktopIsUnavailable()
        {
            // When no desktop identity is found, the error code goes to standard error, standard
            // output stays empty and the exit code is 3.
            var run = Run.Process(Exe, "--desktop-sid", null);
            Assert.Equal(3, run.Exit);
            Assert.Equal("", run.Output);
            Assert.Contains("DESKTOP_IDENTITY_UNAVAILABLE", run.Error);
        }
    }
}
