/*
 * Checks that ErrorReportingService takes the Sysmac Studio and CX-Server folders from the
 * registry, under either the plain or the Wow6432Node Omron key. It also checks that
 * RegisterDiagnosticSource refuses null and ignores a second source of the same kind.
 */
namespace Omron.Evtarel.ErrorReporting.Tests
{
    using System;
    using System.Linq;

    using Microsoft.Win32;

    using Omron.Evtarel.ErrorReporting.Implementation.Services;
    using Omron.Evtarel.ErrorReporting.WindowsRegistry;

    using Xunit;

    public class ErrorReportingServiceTests : TestEnvironment
    {
        [Theory]
        [InlineData("SOFTWARE\\Omron")]
        [InlineData("SOFTWARE\\Wow6432Node\\Omron")]
        public void InstallDirectoriesComeFromTheRegistryOrIts64BitNodeAndReportsSitOnTheInstallDrive(string omronKey)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(omronKey + "\\Sysmac Studio"))
            {
                key.SetValue("INSTALLPATH", "D:\\Program Files\\OMRON\\Sysmac Studio");
            }

            using (var key = Registry.LocalMachine.CreateSubKey(omronKey + "\\CDM20\\SYSTEM"))
            {
                key.SetValue("PATH", "C:\\Program Files\\OMRON\\CX-Server\\");
            }

            var service = new ErrorReportingService();

            Assert.Equal("D:\\Program Files\\OMRON\\Sysmac Studio", service.SysmacStudioDirectory);
            // The trailing backslash of PATH is kept as written.
            Assert.Equal("C:\\Program Files\\OMRON\\CX-Server\\", service.CxserverDirectory);
            // The reports and solutions folders are expected on the drive of INSTALLPATH, not of
            // the CX-Server path: D: here gives D:\OMRON\ErrorReports even though CX-Server sits
            // on C:.
            Assert.Equal("D:\\OMRON\\ErrorReports", service.OmronErrorReportsDirectory);
            Assert.Equal("D:\\OMRON\\Data\\Solution", service.SysmacStudioSolutionsDirectory);
        }

        [Fact]
        public void RegisterDiagnosticSourceRefusesNullAndKeepsOneSourcePerName()
        {
            var service = new ErrorReportingService();

            Assert.Throws<ArgumentNullException>(() => service.RegisterDiagnosticSource(null));

            var first = new WindowsRegistryDiagnosticSource(service.LogDirectory);
            service.RegisterDiagnosticSource(first);
            service.RegisterDiagnosticSource(new WindowsRegistryDiagnosticSource(service.LogDirectory));

            // The second registry source is ignored, and the first instance stays the only one
            // registered.
            Assert.Same(first, service.RegisteredDiagnosticSources.Single());
        }
    }
}
