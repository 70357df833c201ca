using System;
using System.Reflection;
using Microsoft.WindowsServerSolutions.NetworkHealth.Engine;
using Xunit;

namespace GarvoFen.Tests
{
    /// <summary>
    /// The two health definitions, created by name from the dashboard's assembly and run the way
    /// the health engine runs them, against the service on the stand-in appliance.
    /// </summary>
    [Collection("Appliance")]
    public class HealthCheckTests
    {
        private readonly DraraRix.GarvoFen service = Appliance.Service;

        public HealthCheckTests()
        {
            Appliance.Reset("fan_rpm.1 1400", "fan_mode.1 1", "cmos.214 0");
        }

        private static ActionResult<bool> Run(string definition)
        {
            Type type = Assembly.Load("ZallaTec.Dashboard").GetType("ZallaTec.Dashboard.Health." + definition, true);
            return ((IBinaryAction<bool>)Activator.CreateInstance(type, true)).Run(null);
        }

        /// <summary>The service's periodic disk refresh.</summary>
        private void RefreshDisks()
        {
            typeof(DraraRix.GarvoFen).GetMethod("TimerHDDProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
        }

        [Fact]
        public void DiskTooHotFailsNamingTheHotBayAndPassesWhenAllAreCool()
        {
            Appliance.SetDisks(Appliance.Disk(1, 40, Appliance.SmartOk), Appliance.Disk(2, 62, Appliance.SmartOk), Appliance.Disk(4, 42, Appliance.SmartOk));
            RefreshDisks();
            ActionResult<bool> hot = Run("DiskTooHotDefinition");
            Assert.False(hot.Result);
            Assert.Equal("These disks are too hot: \"2\" ", hot.Message);

            Appliance.SetDisks(Appliance.BaselineDisks);
            RefreshDisks();
            ActionResult<bool> cool = Run("DiskTooHotDefinition");
            Assert.True(cool.Result);
            Assert.Equal("The disk temperatures are normal.", cool.Message);
        }

        [Fact]
        public void FanTooSlowFailsBelow300AndPassesFrom300()
        {
            Appliance.SetBoard("fan_rpm.1", 299);
            ActionResult<bool> slow = Run("FanTooSlow");
            Assert.False(slow.Result);
            Assert.Equal("The fan is too slow.", slow.Message);

            Appliance.SetBoard("fan_rpm.1", 300);
            ActionResult<bool> normal = Run("FanTooSlow");
            Assert.True(normal.Result);
            Assert.Equal("The fan speed is normal.", normal.Message);
        }
    }
}
