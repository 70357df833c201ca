/*
 * Runs the dashboard's disk-temperature and fan-speed health definitions against the running
 * service after setting disk and fan readings on the board. The constructor resets the board to
 * its baseline before each test. Each test changes readings through Appliance and, for disks,
 * drives the service's HDD timer procedure. It then loads the definition by name and calls its
 * Run, so the result reflects the readings just set.
 */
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
        /// <summary>
        /// Shared fixture of the Appliance collection. xUnit runs the tests of one collection one
        /// after another, so no other test changes the board while this one runs.
        /// </summary>
        private readonly RunningService running;

        public HealthCheckTests(RunningService running)
        {
            this.running = running;
            Appliance.Reset(Appliance.BaselineBoard);
        }

        private static ActionResult<bool> Run(string definition)
        {
            // GetType with throwOnError true fails the test on a misspelt name instead of
            // returning null. CreateInstance with nonPublic true also accepts a non-public
            // parameterless constructor. Run gets a null argument.
            Type type = Assembly.Load("ZallaTec.Dashboard").GetType("ZallaTec.Dashboard.Health." + definition, true);
            return ((IBinaryAction<bool>)Activator.CreateInstance(type, true)).Run(null);
        }

        [Fact]
        public void DiskTooHotFailsNamingTheHotBayAndPassesWhenAllAreCool()
        {
            Appliance.SetDisks(Appliance.Disk(1, 40, Appliance.SmartOk), Appliance.Disk(2, 62, Appliance.SmartOk), Appliance.Disk(4, 42, Appliance.SmartOk));
            // Called after each SetDisks, so the service has taken the new readings before the
            // definition runs.
            running.Call("TimerHDDProc");
            ActionResult<bool> hot = Run("DiskTooHotDefinition");
            Assert.False(hot.Result);
            // Only bay 2, at 62, is named, and the message keeps a trailing space after the quoted
            // bay.
            Assert.Equal("These disks are too hot: \"2\" ", hot.Message);

            Appliance.SetDisks(Appliance.BaselineDisks);
            running.Call("TimerHDDProc");
            ActionResult<bool> cool = Run("DiskTooHotDefinition");
            Assert.True(cool.Result);
            Assert.Equal("The disk temperatures are normal.", cool.Message);
        }

        [Fact]
        public void FanTooSlowFailsBelow300AndPassesFrom300()
        {
            // 299 and 300 sit on either side of the boundary: below 300 fails, and 300 itself
            // passes.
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
