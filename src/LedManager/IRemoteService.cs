/*
 * WCF service contract for the local hardware-control service, covering LEDs, fan, temperature,
 * disk and SMART data, and USB power. A client builds a channel from this interface and calls one
 * operation per round trip, as the dashboard health checks do.
 */
using System;
using System.ServiceModel;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Management;

namespace LedManager
{
    /// <summary>
    /// Only methods marked OperationContract are exposed over the channel.
    /// </summary>
    [ServiceContract]
    public interface IRemoteService
    {
        [OperationContract]
        void SetLedIntensity(int adress, int data);

        [OperationContract]
        void SetLedMode(Int16 adress, Int16 data);

        [OperationContract]
        int GetFanSpeed();

        [OperationContract]
        String GetTemperatureValue();

        [OperationContract]
        int GetFanMode();

        [OperationContract]
        int updateWSSLed(int hhdpos, int hddStatus);

        [OperationContract]
        int updateWHSLed(int hhdpos, String hddStatus);

        [OperationContract]
        int OpenKeyGarvofen();

        [OperationContract]
        String OpenKeyGarvofenS(String option);

        [OperationContract]
        int SetRegIntensity(int intensity);

        [OperationContract]
        int SetFanBehaviour(int mode);

        /// <summary>
        /// DiskInfo and DiskSmartInfo travel by value, so both ends must be able to serialize them.
        /// </summary>
        [OperationContract]
        List<DiskInfo> GetDisksInfo();

        [OperationContract]
        List<DiskSmartInfo> GetDisksSmartInfo();

        [OperationContract]
        void UpdateDiskInfo();

        [OperationContract]
        void SetDutyCycle(String duty_mode);

        [OperationContract]
        void ShutDownAllLeds();

        [OperationContract]
        Boolean GetUSBPower();

        [OperationContract]
        void SetUSBPower(Boolean Enable);

        /// <summary>
        /// The enum type comes from LedController, so both ends need the same definition to
        /// exchange it.
        /// </summary>
        [OperationContract]
        LedController.ResumeMode GetUSBPowerResume();

        [OperationContract]
        void SetUSBPowerResume(LedController.ResumeMode Mode);

        /// <summary>
        /// Returns nothing; a caller sees any change only through a later get call.
        /// </summary>
        [OperationContract]
        void UpdateSmartDiskInfo();
    }
}
