using Xunit;

namespace LSCVSReport.Tests
{
    public class SmokeTests : ApiTest
    {
        [Fact]
        public void OpenSEE()
        {
            var response = Send("GET", "Records/OpenSEE/5");
            Assert.Contains("OpenSEE/?Navigation", Read(response));
        }
    }
}
