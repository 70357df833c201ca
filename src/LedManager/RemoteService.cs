/*
 * Exposes LedController's LED, fan, registry, disk and BIOS operations to pipe clients by
 * forwarding each call to the one controller field, mostly passing arguments and results through
 * unchanged. ShutDownAllLeds and SetDutyCycle are the exceptions: each combines several controller
 * calls into one remote operation. GetDisksInfo and GetDisksSmartInfo only hand back what the
 * controller holds. Refreshing is left to UpdateDiskInfo and UpdateSmartDiskInfo, which are
 * separate calls.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace LedManager
{
    /// <summary>
    /// The service side of IRemoteService, hosted by the hardware service on its named pipe. The
    /// host is given this one instance, and every call goes to the same LedController.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class RemoteService : IRemoteService
    {
        #region Atribut
        /// <summary>
        /// This controller also holds the disk lists handed out below, so they last as long as the
        /// service instance.
        /// </summary>
        private LedController ledController = new LedController();
        #endregion

        #region Leds
        public void SetLedIntensity(int adress, int data)
        {
            ledController.SetLedIntensity(adress, data);
        }

        public void SetLedMode(Int16 adress, Int16 data)
        {
            ledController.SetLedMode(adress, data);
        }

        public int updateWSSLed(int hhdpos, int hddStatus)
        {
            return ledController.updateWSSLed(hhdpos, hddStatus);
        }

        public int updateWHSLed(int hhdpos, String hddStatus)
        {
            return ledController.updateWHSLed(hhdpos, hddStatus);
        }

        /// <summary>
        /// Turns off the front LED, the position-lock and USB LEDs, and the five bay LEDs.
        /// </summary>
        public void ShutDownAllLeds()
        {
            // The front LED takes the LED_OFF constant. The lock and USB LEDs instead take the
            // no-light LedMode value, cast to the short that SetLedMode expects.
            ledController.SetLedMode(LedController.FRONT_LED_MODE, LedController.LED_OFF);
            ledController.SetLedMode(LedController.POSILOCK, (short)LedController.LedMode.MODE_LED_NO_LIGHT);
            ledController.SetLedMode(LedController.USBONOFF, (short)LedController.LedMode.MODE_LED_NO_LIGHT);
            // Bays are numbered from 1, so the loop covers bays 1 through 5 inclusive.
            for (int i = 1; i <= 5; i++)
            {
                // Bay LEDs go through updateWSSLed with the not-present status rather than through
                // SetLedMode.
                ledController.updateWSSLed(i, LedController.HDD_NOT_PRESENT);
            }
        }
        #endregion

        #region Fan and temperature
        public int GetFanSpeed()
        {
            return ledController.GetFanSpeed();
        }

        public String GetTemperatureValue()
        {
            return ledController.GetTemperatureValue();
        }

        public int GetFanMode()
        {
            return ledController.GetFanModeValue();
        }

        /// <summary>
        /// Forwards to the controller's SetFanMode and returns its result.
        /// </summary>
        public int SetFanBehaviour(int mode)
        {
            return ledController.SetFanMode(mode);
        }

        /// <summary>
        /// "maximum" runs the fan at the maximum duty cycle (read back as mode 3); any other mode
        /// is "optimal", the duty-cycle mode 1. The mode is then stored in the registry.
        /// </summary>
        public void SetDutyCycle(String duty_mode)
        {
            // String == compares values, exactly and case-sensitively, so a mode differing from
            // the constant only in case takes the else branch.
            if (duty_mode == LedController.DEFAULT_FAN_SPEED_MODE_MAX)
            {
                ledController.SetDutyCucleSpeed(LedController.dutyCycleMax);
                // The constant is stored, not duty_mode itself.
                ledController.SetRegValue(LedController.FAN_SPEED_MODE_KEY, LedController.DEFAULT_FAN_SPEED_MODE_MAX);
            }
            else
            {
                // Sets the duty-cycle fan mode rather than a duty-cycle speed.
                ledController.SetFanMode(LedController.FAN_MODE_DUTY_CYCLE);
                // Any unrecognised string ends up recorded as the default mode.
                ledController.SetRegValue(LedController.FAN_SPEED_MODE_KEY, LedController.DEFAULT_FAN_SPEED_MODE);
            }
        }
        #endregion

        #region Registry
        public int OpenKeyGarvofen()
        {
            return ledController.OpenKeyGarvofen();
        }

        public String OpenKeyGarvofenS(String option)
        {
            return ledController.OpenKeyGarvofen(option);
        }

        public int SetRegIntensity(int intensity)
        {
            return ledController.SetRegIntensity(intensity);
        }
        #endregion

        #region Disks
        public List<DiskInfo> GetDisksInfo()
        {
            // Nothing is rescanned here; a client wanting current data calls UpdateDiskInfo first.
            return ledController.list;
        }

        public List<DiskSmartInfo> GetDisksSmartInfo()
        {
            return ledController.smartList;
        }

        public void UpdateDiskInfo()
        {
            ledController.UpDateDiskInfo();
        }

        public void UpdateSmartDiskInfo()
        {
            ledController.UpdateSmart();
        }
        #endregion

        #region Bios
        public Boolean GetUSBPower()
        {
            return ledController.GetUSBPower();
        }

        public void SetUSBPower(Boolean Enable)
        {
            ledController.SetUSBPower(Enable);
        }

        /// <summary>
        /// The controller's ResumeMode enum crosses the pipe as the return type.
        /// </summary>
        public LedController.ResumeMode GetUSBPowerResume()
        {
            return ledController.GetUSBPowerResume();
        }

        public void SetUSBPowerResume(LedController.ResumeMode Mode)
        {
            ledController.SetUSBPowerResume(Mode);
        }
        #endregion
    }
}
