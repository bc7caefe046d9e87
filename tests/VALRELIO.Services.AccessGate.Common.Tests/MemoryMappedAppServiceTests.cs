using System.IO;
using Xunit;

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    public class MemoryMappedAppServiceTests
    {
        public MemoryMappedAppServiceTests()
        {
            TestEnvironment.Install();
        }

        [Fact]
        public void RunAndParamExpandTheirPlaceholders()
        {
            var service = new MemoryMappedAppService
            {
                Name = "Worker",
                Run = "$valrelio$/bin/@name.exe",
                Param = "-p $PlatCode$ -s $valrelio.config\\appSetting[name='PlatWebsiteName']$"
            };

            Assert.Equal(TestEnvironment.InstallPath + "/BIN/Worker.EXE", service.Run);
            Assert.Equal("-P default -S valrelio-default", service.Param);
        }
    }
}
