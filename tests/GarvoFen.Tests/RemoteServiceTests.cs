/*
 * Drives the service through its remote client, as another process would, and checks what each
 * call leaves on the board or in the stored settings. The fixture supplies one client for the
 * collection. Every test resets the board first, some with their own readings, so results do not
 * carry over between tests. Calls pass through the service into LedController, so these cases
 * reach the same registers as the direct controller tests, but over the pipe.
 */
using System;
using LedManager;
using Xunit;

namespace GarvoFen.Tests
{
    /// <summary>Remote calls over the pipe, through RemoteService and LedController into the board.</summary>
    [Collection("Appliance")]
    public class RemoteServiceTests
    {
        private readonly IRemoteService client;

        public RemoteServiceTests(RunningService running)
        {
            client = running.Client;
            Appliance.Reset();
        }

        [Fact]
        public void LedCallsLatchTheBoardRegistersAndShutDownTurnsThemAllOff()
        {
            // The front mode is written as 2 to led.0, and bay 3's bad SMART status becomes the
            // long blue-red blink in bay 3's register.
            client.SetLedMode(LedController.FRONT_LED_MODE, LedController.LED_STEADY_RED);
            Assert.Equal("2", Appliance.Board("led.0"));

            Assert.Equal(1, client.updateWSSLed(3, LedController.HDD_BAD_SMART));
            Assert.Equal(LedController.LED_BLINK_BLUERED_LONG.ToString(), Appliance.Board("led." + LedController.HDD_MODE_3));

            Assert.Equal(1, client.updateWHSLed(2, "HEALTHY"));
            Assert.Equal(LedController.LED_STEADY_BLUE.ToString(), Appliance.Board("led." + LedController.HDD_MODE_2));

            // Intensity and the POSILOCK level are set just before the shutdown, so the loop shows
            // that registers written a moment earlier are cleared too, all eight from led.0 to
            // led.7.
            client.SetLedIntensity(0, 7);
            client.SetLedMode(LedController.POSILOCK, LedController.LED_LVL_5);
            client.ShutDownAllLeds();
            foreach (int adress in new int[] { 0, 1, 2, 3, 4, 5, 6, 7 })
            {
                Assert.Equal("0", Appliance.Board("led." + adress));
            }
        }

        [Fact]
        public void ReadingsComeFromTheBoardAndAMissingTemperatureGroupGivesNone()
        {
            // Each temperature is prefixed by a space, so three sensors give " 41 38 45". With
            // temperature.3 missing, the whole string is "none", and a missing fan_rpm.1 reads -1.
            Appliance.Reset("fan_rpm.1 1250", "fan_mode.1 3", "temperature.1 41", "temperature.2 38", "temperature.3 45");
            Assert.Equal(1250, client.GetFanSpeed());
            Assert.Equal(3, client.GetFanMode());
            Assert.Equal(" 41 38 45", client.GetTemperatureValue());

            Appliance.Reset("temperature.1 41", "temperature.2 38");
            Assert.Equal("none", client.GetTemperatureValue());
            Assert.Equal(-1, client.GetFanSpeed());
        }

        [Fact]
        public void OpenKeyGarvofenFillsMissingDefaultsAndAppliesThemToBiosAndFan()
        {
            // cmos.214 starts at 0, so every BIOS bit seen afterwards comes from the defaults
            // written here.
            Appliance.Reset("cmos.214 0");
            Assert.Equal(LedController.DEFAULT_LED_INT, client.OpenKeyGarvofen());

            // The defaults are power restored to the last state, optimal fan and USB power "0".
            // The smart-blink and WOL settings are stored as the numbers 1 and 2, yet reading Wol
            // as a string is expected to give null.
            Assert.Equal("last", client.OpenKeyGarvofenS("AfterPowerFail"));
            Assert.Equal("optimal", client.OpenKeyGarvofenS("FanSpeedMode"));
            Assert.Equal("0", client.OpenKeyGarvofenS("PowerUsb"));
            Assert.Equal(1, Appliance.Setting(LedController.SMART_BLINK_KEY));
            Assert.Equal(2, Appliance.Setting(LedController.WOL_KEY));
            Assert.Null(client.OpenKeyGarvofenS("Wol"));
            // Last state (bit 3) and USB power in suspend off (bit 1) in the BIOS, duty-cycle fan mode.
            Assert.Equal("10", Appliance.Board("cmos.214"));
            Assert.Equal("1", Appliance.Board("fan_mode.1"));

            // Values already there are kept.
            Assert.Equal(1, client.SetRegIntensity(3));
            // A stored intensity of 3 is returned instead of the default, both as a number and as
            // text.
            Assert.Equal(3, client.OpenKeyGarvofen());
            Assert.Equal("3", client.OpenKeyGarvofenS("LedIntensity"));
        }

        [Fact]
        public void DutyCycleMaximumAndOptimalSetTheFanAndAreStored()
        {
            // Settings are filled in first, before the duty cycle is changed and stored.
            client.OpenKeyGarvofen();
            // "maximum" sets fan mode 3 and a manual count of MSB 0, LSB 255. "optimal" brings
            // back mode 1, and manual RPM behaviour gives mode 2.
            client.SetDutyCycle("maximum");
            Assert.Equal("3", Appliance.Board("fan_mode.1"));
            Assert.Equal("0 255", Appliance.Board("fan_manual.1"));
            Assert.Equal(3, client.GetFanMode());
            Assert.Equal("maximum", client.OpenKeyGarvofenS("FanSpeedMode"));

            client.SetDutyCycle("optimal");
            Assert.Equal(1, client.GetFanMode());
            Assert.Equal("optimal", client.OpenKeyGarvofenS("FanSpeedMode"));

            Assert.Equal(1, client.SetFanBehaviour(LedController.FAN_MODE_MANUAL_RPM));
            Assert.Equal(2, client.GetFanMode());
        }

        [Fact]
        public void BiosUsbPowerAndResumeModeChangeOnlyTheirBits()
        {
            // 161 is binary 10100001, with bits 1, 2 and 3 clear. Turning USB power off sets bit 1
            // (163). Last state sets bit 3 (169), power on sets bit 2 (165), and power off clears
            // both (161); the other bits stay as they were.
            Appliance.Reset("cmos.214 161");
            client.SetUSBPower(false);
            Assert.Equal("163", Appliance.Board("cmos.214"));
            Assert.False(client.GetUSBPower());
            client.SetUSBPower(true);
            Assert.Equal("161", Appliance.Board("cmos.214"));
            Assert.True(client.GetUSBPower());

            client.SetUSBPowerResume(LedController.ResumeMode.LAST_STATE);
            Assert.Equal("169", Appliance.Board("cmos.214"));
            Assert.Equal(LedController.ResumeMode.LAST_STATE, client.GetUSBPowerResume());
            client.SetUSBPowerResume(LedController.ResumeMode.POWER_ON);
            Assert.Equal("165", Appliance.Board("cmos.214"));
            Assert.Equal(LedController.ResumeMode.POWER_ON, client.GetUSBPowerResume());
            client.SetUSBPowerResume(LedController.ResumeMode.POWER_OFF);
            Assert.Equal("161", Appliance.Board("cmos.214"));
            Assert.Equal(LedController.ResumeMode.POWER_OFF, client.GetUSBPowerResume());
        }
    }
}
