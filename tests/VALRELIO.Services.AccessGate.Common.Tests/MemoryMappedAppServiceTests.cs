/*
 * Checks that a MemoryMappedAppService expands placeholders in Run and Param, both when they are
 * set in code and when XmlSerializer loads them from a config. The expected values show that the
 * template's literal text comes back upper-cased. The substituted install path, name and platform
 * code keep their case.
 */
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    public class MemoryMappedAppServiceTests
    {
        public MemoryMappedAppServiceTests()
        {
            // xUnit creates a new instance for each test, so Install prepares the environment
            // before every test in this class.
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

            // @name takes the Name property, and $valrelio$ takes the install path.
            Assert.Equal(TestEnvironment.InstallPath + "/BIN/Worker.EXE", service.Run);
            Assert.Equal("-P default -S valrelio-default", service.Param);

            // Read from a config that lists name after run.
            var config = (ServiceEngineConfig)new XmlSerializer(typeof(ServiceEngineConfig)).Deserialize(new StringReader(
                "<serviceEngine><memoryMappedServices><add run=\"@name.exe\" param=\"-n @name\" name=\"Worker\" /></memoryMappedServices></serviceEngine>"));
            Assert.Equal("Worker.EXE", config.MemoryMappedAppServices["Worker"].Run);
            Assert.Equal("-N Worker", config.MemoryMappedAppServices["Worker"].Param);
        }
    }
}
