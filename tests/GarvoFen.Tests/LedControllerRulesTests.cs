/*
 * Checks LedController directly, with no service running, against board state that is reset before
 * each test. Each test makes a fresh controller, calls one group of its methods, and then reads
 * back the board registers, the returned codes or the controller's lists. The list tests call
 * DiskInfo or GetSmartDiskInfo before reading controller.list or controller.smartList, because
 * those calls are what fill the lists.
 */
using System.Linq;
using LedManager;
using Xunit;

namespace GarvoFen.Tests
{
    /// <summary>Rules of LedController that the service and the panels rest on, against the board stand-in.</summary>
    [Collection("Appliance")]
    public class LedControllerRulesTests
    {
        private readonly LedController controller;

        public LedControllerRulesTests()
        {
            Appliance.Reset();
            controller = new LedController();
        }

        [Fact]
        public void BaysMapToTheirLedRegistersAndUnknownBaysOrStatusesTouchNothing()
        {
            // The index is the bay, so element 0 is unused: bay 1 maps to led.6, bay 2 to led.1,
            // and so on up to bay 5 at led.7.
            int[] bayRegisters = { 0, 6, 1, 5, 3, 7 };
            for (int bay = 1; bay <= 5; bay++)
            {
                Assert.Equal(1, controller.updateWSSLed(bay, LedController.HDD_HOT));
                Assert.Equal("1", Appliance.Board("led." + bayRegisters[bay]));
            }
            // HDD_NOT_PRESENT writes 0 to bay 1's register. The status strings FAILING and UNKNOWN
            // put 5 and 7 into bay 4's register, led.3.
            controller.updateWSSLed(1, LedController.HDD_NOT_PRESENT);
            Assert.Equal("0", Appliance.Board("led.6"));
            controller.updateWHSLed(4, "FAILING");
            Assert.Equal("5", Appliance.Board("led.3"));
            controller.updateWHSLed(4, "UNKNOWN");
            Assert.Equal("7", Appliance.Board("led.3"));

            // After a fresh reset, bays outside 1 to 5, the HDD_TO_HOT code, and a lowercase or
            // null status all return -1. gpio_bus.0 staying unset shows that none of them reached
            // the bus. Lowercase "healthy" failing while "HEALTHY" works elsewhere shows the
            // status match is case-sensitive.
            Appliance.Reset();
            Assert.Equal(-1, controller.updateWSSLed(6, LedController.HDD_HEALTHY));
            Assert.Equal(-1, controller.updateWSSLed(0, LedController.HDD_HEALTHY));
            Assert.Equal(-1, controller.updateWSSLed(1, LedController.HDD_TO_HOT));
            Assert.Equal(-1, controller.updateWHSLed(1, "healthy"));
            Assert.Equal(-1, controller.updateWHSLed(1, null));
            Assert.Equal(-1, controller.updateWHSLed(6, "HEALTHY"));
            Assert.Null(Appliance.Board("gpio_bus.0"));
        }

        [Fact]
        public void SetManualSpeedSendsTheCountSplitIntoMsbAndLsb()
        {
            // 1500 is asked for, but 1000 is returned and sent. Since 1000 = 3 * 256 + 232, the
            // register holds MSB 3 followed by LSB 232.
            Assert.Equal(1000, controller.SetManualSpeed(1500));
            Assert.Equal("3 232", Appliance.Board("fan_manual.1"));
        }

        [Fact]
        public void FanSectionsThresholdsAndMaxSpeedGoToAndComeFromTheChassisGroup()
        {
            // Both setters return 1 and store their values in order, space-separated, in the group
            // 1 registers.
            Assert.Equal(1, controller.SetManualSpeedSection(1000, 1500, 2000, 2500, 3000));
            Assert.Equal("1000 1500 2000 2500 3000", Appliance.Board("sections.1"));
            Assert.Equal(1, controller.SetTresholdSection(40, 50, 60, 70));
            Assert.Equal("40 50 60 70", Appliance.Board("thresholds.1"));

            // With no fan_max.1 value on the board the maximum reads -1; once a value is set, it
            // is returned as is.
            Assert.Equal(-1, controller.GetFanMaxSpeed());
            Appliance.SetBoard("fan_max.1", 3200);
            Assert.Equal(3200, controller.GetFanMaxSpeed());
        }

        [Fact]
        public void SetLedIntensityWritesTheReversedLevelToTheFrontAndFallsBackOutOfRange()
        {
            // Level 3 writes 6 and level 1 writes 4 to led.0. Level 9 is out of range and writes
            // the fallback 1.
            controller.SetLedIntensity(0, 3);
            Assert.Equal("6", Appliance.Board("led.0"));
            controller.SetLedIntensity(0, 1);
            Assert.Equal("4", Appliance.Board("led.0"));
            controller.SetLedIntensity(0, 9);
            Assert.Equal("1", Appliance.Board("led.0"));
        }

        [Fact]
        public void DiskInfoListsIdeDisksByBayWithWholeGigabytesAndTheirTemperature()
        {
            // Only bays 1, 2 and 4 come back, in bay order. Size is in whole gigabytes, and the
            // temperature appears both as the text SmartDetails and as the number SmartTemp.
            controller.DiskInfo();
            Assert.Equal(new int[] { 1, 2, 4 }, controller.list.Select(d => d.DiskPosition).ToArray());
            DiskInfo first = controller.list[0];
            Assert.Equal(465, first.Size);
            Assert.Equal("40", first.SmartDetails);
            Assert.Equal(40, first.SmartTemp);
            Assert.Equal("SERIAL1", first.Serial);
        }

        [Fact]
        public void SmartThresholdsAndValuesAreParsedPerBay()
        {
            // Thresholds and current or worst values are parsed per attribute for each bay; the
            // spin-retry threshold reads 0.
            controller.GetSmartDiskInfo();
            Assert.Equal(new int[] { 1, 2, 4 }, controller.smartList.Select(d => d.DiskPosition).ToArray());
            DiskSmartInfo first = controller.smartList[0];
            Assert.Equal(51, first.rawReadErrorRate_treshold);
            Assert.Equal(200, first.rawReadErrorRate_current);
            Assert.Equal(140, first.reallocErrorCount_threshold);
            Assert.Equal(200, first.reallocErroCount_worst);
            Assert.Equal(51, first.seekErrorRate_threshold);
            Assert.Equal(200, first.seekErrorRate_current);
            Assert.Equal(0, first.spinRetryCount_threshold);
        }

        [Fact]
        public void SetBitInByteSetsAndClearsOneBitAndIgnoresBitsPastSeven()
        {
            // 0x01 with bit 3 set gives 0x09 (1 + 8), and clearing bit 0 leaves 0x08. Bit 8 lies
            // past the byte and changes nothing.
            byte data = 0x01;
            LedController.SetBitInByte(ref data, 3, true);
            Assert.Equal(0x09, data);
            LedController.SetBitInByte(ref data, 0, false);
            Assert.Equal(0x08, data);
            LedController.SetBitInByte(ref data, 8, true);
            Assert.Equal(0x08, data);
        }
    }
}
