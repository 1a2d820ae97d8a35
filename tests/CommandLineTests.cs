using Xunit;

namespace FendaLor.Tests
{
    public class CommandLineTests
    {
        private static readonly string Exe = Run.Built("ZendaZa.exe");

        [Fact]
        public void VersionPrintsItAndExitsZero()
        {
            Assert.Equal(0, Run.Process(Exe, "--version", null));
            Assert.Equal("1.0.1", Run.Output.Trim());
        }

        [Fact]
        public void ClientRefusesMalformedLineWithNullId()
        {
            Assert.Equal(1, Run.Process(Exe, "--client", "{not json"));
            Assert.StartsWith("{\"version\":1,\"id\":null,\"ok\":false,\"error\":{\"code\":\"INVALID_REQUEST\"", Run.Output);
        }

        [Fact]
        public void ClientWithoutServiceAnswersUnavailableWithTheId()
        {
            string id = "0f8fad5b-d9cb-469f-a165-70867728950e";
            Assert.Equal(1, Run.Process(Exe, "--client", "{\"version\":1,\"id\":\"" + id + "\",\"command\":\"getHealth\"}"));
            Assert.StartsWith("{\"version\":1,\"id\":\"" + id + "\",\"ok\":false,\"error\":{\"code\":\"SERVICE_UNAVAILABLE\"", Run.Output);
        }

        [Fact]
        public void UnknownArgumentExitsTwo()
        {
            Assert.Equal(2, Run.Process(Exe, "--bogus", null));
        }

        [Fact]
        public void DesktopSidWithoutWindowsDesktopIsUnavailable()
        {
            Assert.Equal(3, Run.Process(Exe, "--desktop-sid", null));
            Assert.Equal("", Run.Output);
            Assert.Contains("DESKTOP_IDENTITY_UNAVAILABLE", Run.Error);
        }
    }
}
