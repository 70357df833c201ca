/*
 * Exercises the running service through the shared RunningService fixture. Each test rewrites the
 * board file or the disk inventory, then invokes a timer or watcher handler by reflection. It then
 * checks LED values on the board, logged events and the shutdown file. The constructor resets the
 * board before every test but leaves the disks alone, so each test that changes the disk set
 * restores BaselineDisks before it ends. Changes picked up by the watcher's own polling are
 * awaited with Appliance.Within.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using LedManager;
using Xunit;

namespace GarvoFen.Tests
{
    /// <summary>
    /// What the service does on the stand-in appliance, against the running service.
    /// The timer and watcher handlers are called directly instead of waiting for their periods.
    /// </summary>
    [Collection("Appliance")]
    public class GarvoFenServiceTests
    {
        private readonly RunningService running;

        public GarvoFenServiceTests(RunningService running)
        {
            this.running = running;
            // Reset removes settings and events and rewrites the baseline board, which has no LED
            // lines. What a test reads is therefore only what that test caused, and start-up state
            // survives only in the fixture's Start copies.
            Appliance.Reset(Appliance.BaselineBoard);
        }

        private static string BayLed(int bay)
        {
            // Index 0 is a placeholder, so a bay number from 1 to 5 indexes its own LED address
            // directly.
            short[] adresses = { 0, LedController.HDD_MODE_1, LedController.HDD_MODE_2, LedController.HDD_MODE_3, LedController.HDD_MODE_4, LedController.HDD_MODE_5 };
            // Board gives null when the LED was never written, so such a check fails against any
            // expected value.
            return Appliance.Board("led." + adresses[bay]);
        }

        private static readonly string SteadyBlue = LedController.LED_STEADY_BLUE.ToString();

        [Fact]
        public void StartFillsSettingsLightsTheLedsAndDrawsEachBay()
        {
            // After start the settings were intensity 7, fan mode "optimal" and "last" after power
            // failure. Reset has since deleted them, so only this copy holds them.
            Assert.Equal(new object[] { 7, "optimal", "last" }, running.StartSettings);
            string[] board = running.StartBoard;
            Assert.Contains("led." + LedController.POSILOCK + " 7", board);
            Assert.Contains("led." + LedController.USBONOFF + " 7", board);
            Assert.Contains("led.0 " + SteadyBlue, board);
            Assert.Contains("led." + LedController.HDD_MODE_1 + " " + SteadyBlue, board);
            Assert.Contains("led." + LedController.HDD_MODE_2 + " " + SteadyBlue, board);
            Assert.Contains("led." + LedController.HDD_MODE_4 + " " + SteadyBlue, board);
            // Bays 3 and 5 hold no disk in BaselineDisks, so their LEDs read 0.
            Assert.Contains("led." + LedController.HDD_MODE_3 + " 0", board);
            Assert.Contains("led." + LedController.HDD_MODE_5 + " 0", board);
            // The watcher exists only when the start worker completed; the aborted-channel test
            // checks the opposite.
            Assert.NotNull(running.Service.watcher);
            Assert.Contains(running.StartEvents, e => e.Contains("garvofen hwm starts"));
        }

        [Fact]
        public void AHotDiskLightsItsBayAndTheFrontErrorAndAnOverheatedOneAsksForShutdown()
        {
            // Bay 2 at 62 degrees draws a warning without a shutdown, while 65 asks for one. The
            // shutdown limit therefore lies above 62 and at or below 65.
            Appliance.SetDisks(Appliance.Disk(1, 40, Appliance.SmartOk), Appliance.Disk(2, 62, Appliance.SmartOk), Appliance.Disk(4, 42, Appliance.SmartOk));
            running.Call("TimerHDDProc");
            Assert.Equal(LedController.LED_BLINK_RED.ToString(), BayLed(2));
            Assert.Equal(SteadyBlue, BayLed(1));
            Assert.Equal(LedController.LED_STEADY_RED.ToString(), Appliance.Board("led.0"));
            Assert.Equal("0", Appliance.Board("led." + LedController.POSILOCK));
            Assert.Contains(Appliance.Events(), e => e.Contains("Warning the disk number 2 is too hot"));
            Assert.False(File.Exists(Appliance.ShutdownFile));

            Appliance.SetDisks(Appliance.Disk(1, 40, Appliance.SmartOk), Appliance.Disk(2, 65, Appliance.SmartOk), Appliance.Disk(4, 42, Appliance.SmartOk));
            running.Call("TimerHDDProc");
            // Polled for up to 10 seconds rather than checked at once.
            Assert.True(Appliance.Within(10, () => File.Exists(Appliance.ShutdownFile)));
            Assert.Contains("/s /t 30 /d p:5:19 /c \"" + LedController.warningMsg + "\" /f", File.ReadAllText(Appliance.ShutdownFile));
            Assert.Contains(Appliance.Events(), e => e.Contains("Warning the disk number 2 Exceed the limits of functioning"));

            // Putting the baseline disks back returns the front LED and bay 2 to steady blue. It
            // also leaves the shared inventory as later tests expect it.
            Appliance.SetDisks(Appliance.BaselineDisks);
            running.Call("TimerHDDProc");
            Assert.Equal(SteadyBlue, Appliance.Board("led.0"));
            Assert.Equal(SteadyBlue, BayLed(2));
        }

        [Fact]
        public void AWorkerWhoseChannelFailsEndsWithoutAnException()
        {
            // A fresh service that was never started, with a channel aborted before use, so any
            // call made through it throws.
            DraraRix.GarvoFen service = new DraraRix.GarvoFen();
            IRemoteService channel = new ChannelFactory<IRemoteService>(new NetNamedPipeBinding() { TransferMode = TransferMode.Streamed }, Appliance.PipeAddress).CreateChannel();
            ((ICommunicationObject)channel).Abort();
            // The broken channel replaces the private iRService field before the worker runs.
            typeof(DraraRix.GarvoFen).GetField("iRService", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, channel);
            // Runs the worker on the test thread. An exception escaping it would surface as a
            // TargetInvocationException and fail the test.
            typeof(DraraRix.GarvoFen).GetMethod("OnStartWorker", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            // A null watcher shows the worker stopped before creating one.
            Assert.Null(service.watcher);
        }

        [Fact]
        public void ASlowFanGivesAnErrorEventAndTheFrontErrorLed()
        {
            // At the baseline 1400 rpm, no fault event is logged.
            running.Call("ProcFanTimer");
            Assert.DoesNotContain(Appliance.Events(), e => e.Contains("Fan is in Fault state"));

            // A fan reading of 250 rpm is treated as a fault.
            Appliance.SetBoard("fan_rpm.1", 250);
            running.Call("ProcFanTimer");
            Assert.Contains(Appliance.Events(), e => e.Contains("Warning the Fan is in Fault state"));
            Assert.Equal(LedController.LED_STEADY_RED.ToString(), Appliance.Board("led.0"));

            Appliance.SetBoard("fan_rpm.1", 1400);
            running.Call("ProcFanTimer");
            // The front LED is checked only after both the fan and the disk handlers have run
            // again on healthy values.
            running.Call("TimerHDDProc");
            Assert.Equal(SteadyBlue, Appliance.Board("led.0"));
        }

        [Fact]
        public void ARemovedDiskTurnsItsBayOffThroughTheWatcher()
        {
            // The handler is called with a null sender and null arguments, and redraws bay 4 on
            // the freshly reset board.
            running.Call("watcher_EventArrived", null, null);
            Assert.Equal(SteadyBlue, BayLed(4));

            // Take(2) keeps bays 1 and 2 and drops bay 4. No handler is called here, so the change
            // has to arrive through the watcher's polling.
            Appliance.SetDisks(Appliance.BaselineDisks.Take(2).ToArray());
            Assert.True(Appliance.Within(20, () => BayLed(4) == "0"));
            Assert.Equal(SteadyBlue, BayLed(1));

            Appliance.SetDisks(Appliance.BaselineDisks);
            Assert.True(Appliance.Within(20, () => BayLed(4) == SteadyBlue));
        }

        [Fact]
        public void AFailedRescanKeepsTheBaysAndTheTemperatureCheck()
        {
            // Without the inventory file, Inventory.Read throws, so this rescan fails.
            File.Delete(Appliance.DisksFile);
            running.Call("watcher_EventArrived", null, null);
            Appliance.SetDisks(Appliance.BaselineDisks);
            running.Call("TimerHDDProc");

            // Even after the failed rescan, a bay 2 temperature of 62 still sets its LED to blink
            // red.
            Appliance.SetDisks(Appliance.Disk(1, 40, Appliance.SmartOk), Appliance.Disk(2, 62, Appliance.SmartOk), Appliance.Disk(4, 42, Appliance.SmartOk));
            running.Call("TimerHDDProc");
            Assert.Equal(LedController.LED_BLINK_RED.ToString(), BayLed(2));

            Appliance.SetDisks(Appliance.BaselineDisks);
            running.Call("TimerHDDProc");
            Assert.Equal(SteadyBlue, BayLed(2));
        }

        [Fact]
        public void ABadSmartAttributeLightsItsBayAndIsReportedOnce()
        {
            // Bay 2's attribute 5 now has current value 100 against threshold 140, where SmartOk
            // gives 200.
            Appliance.SetDisks(Appliance.Disk(1, 40, Appliance.SmartOk), Appliance.Disk(2, 41, "1:51:200:200 5:140:100:100 7:51:200:200"), Appliance.Disk(4, 42, Appliance.SmartOk));
            running.Call("watcher_EventArrived", null, null);
            // The handler is called repeatedly until bay 2 shows the long blue and red blink.
            Assert.True(Appliance.Within(10, () =>
            {
                running.Call("watcher_EventArrived", null, null);
                return BayLed(2) == LedController.LED_BLINK_BLUERED_LONG.ToString();
            }));
            Assert.Equal(SteadyBlue, BayLed(1));
            // An extra call is made, yet exactly one BAD SMART event for bay 2 may exist.
            running.Call("watcher_EventArrived", null, null);
            Assert.Single(Appliance.Events(), e => e.Contains("Disk at position SATA 2 issued a BAD SMART"));
            // Bay 1's healthy SMART values produce no event.
            Assert.DoesNotContain(Appliance.Events(), e => e.Contains("SATA 1 issued"));

            Appliance.SetDisks(Appliance.BaselineDisks);
            Assert.True(Appliance.Within(10, () =>
            {
                running.Call("watcher_EventArrived", null, null);
                return BayLed(2) == SteadyBlue;
            }));
        }
    }
}
