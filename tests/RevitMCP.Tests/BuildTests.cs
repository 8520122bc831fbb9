using Xunit;

namespace RevitMCP.Tests
{
    public class BuildTests
    {
        [Fact]
        public void HostStarts()
        {
            Assert.Equal(0, RevitHost.Program.Main(new string[0]));
        }
    }
}
