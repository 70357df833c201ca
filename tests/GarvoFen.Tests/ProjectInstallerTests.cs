/*
 * Builds the service's installer and checks that it registers one service named GarvoFenHWM,
 * started automatically and run under the LocalSystem account.
 */
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace GarvoFen.Tests
{
    /// <summary>What the installer tool registers for the service.</summary>
    public class ProjectInstallerTests
    {
        [Fact]
        public void InstallsGarvoFenHWMAsLocalSystemStartingAutomatically()
        {
            DraraRix.ProjectInstaller installer = new DraraRix.ProjectInstaller();
            // Single fails the test unless there is exactly one installer of each kind.
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            ServiceProcessInstaller process = installer.Installers.OfType<ServiceProcessInstaller>().Single();
            Assert.Equal("GarvoFenHWM", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, process.Account);
        }
    }
}
