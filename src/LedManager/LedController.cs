/*
 * Drives a set of front and drive-bay LEDs, a chassis fan and one BIOS-held USB power byte through
 * a native library. It also gathers disk details and SMART data, and keeps its settings as values
 * under HKEY_LOCAL_MACHINE. The constructor fixes the registry path from the native processor
 * architecture, and the settings helpers open that path. Every LED change ends in SetLedMode,
 * which enables the GPIO pins, latches, writes an address and data pair, latches again and
 * disables the pins. Disk scans query WMI, map each drive to a bay through GetSataPosition, and
 * replace list or smartList as a whole. WriteLog appends to one shared text file that it deletes
 * once it passes 1 MiB.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace LedManager
{
    /// <summary>
    /// All constants and native imports are static. Instance state is the registry path chosen in
    /// the constructor, the two disk lists and a few public fields, so separate instances share
    /// only the hardware, the registry and the log file.
    /// </summary>
    public class LedController
    {
        #region Constantes

        /// <summary>
        /// Every WriteLog call appends here. StreamWriter does not create missing folders, so the
        /// folder must already exist; otherwise WriteLog swallows the exception and logs nothing.
        /// </summary>
        private const string logFile = "C:\\Windows\\Garvofen\\Servicelog.txt";

        /// <summary>
        /// CheckRegKey and Createkeys store these defaults when a registry value is missing or
        /// reset.
        /// </summary>
        public const int DEFAULT_LED_INT = 7;
        /// <summary>
        /// Stored as a string under AFTER_POWER_FAIL_KEY; it equals AFTER_POWER_FAIL_LAST, and
        /// CheckRegKey pairs it with SetUSBPowerResume(LAST_STATE).
        /// </summary>
        public const string DEFAULT_AFTER_POWER_OUTAGE = "last";
        public const string DEFAULT_FAN_SPEED_MODE = "optimal";
        public const string DEFAULT_FAN_SPEED_MODE_MAX = "maximum";
        public const int DEFAULT_MIN_TO_TRAY = 1;
        public const int DEFAULT_ENABLE_ALERT = 0;
        public const int DEFAULT_POWER_USB = 0;
        public const int DEFAULT_WOL = 2;
        public const int DEFAULT_SMART_BLINK = 1; // 1 = ON, 0 = OFF


        //After Power Failure
        public const String AFTER_POWER_FAIL_OFF = "off";
        /// <summary>
        /// These are string forms of the after-power-fail setting as stored in the registry; the
        /// BIOS side uses ResumeMode values instead.
        /// </summary>
        public const String AFTER_POWER_FAIL_ON = "on";
        public const String AFTER_POWER_FAIL_LAST = "last";

        /// <summary>
        /// Shutdown passes this inside double quotes as the /c comment, so the text must not
        /// contain a double quote of its own.
        /// </summary>
        public const string warningMsg = "The System will shutdown to avoid damages, check eventlog for more information";
        public const string diskNberMsg = "Warning the disk number ";
        public const string toHotMsg = " is too hot";
        public const string toHotMsg2 = " Exceed the limits of functioning";
                       
        /// <summary>
        /// Native entry points. The GPIO wrappers retry each call until it returns 1, and the fan
        /// readers treat any positive status as success. The enable and disable pair must bracket
        /// every latch and write, as SetLedMode does.
        /// </summary>
        [DllImport("MyGuard.dll", EntryPoint = "EnableGpioPin_CSharp")]
        private static extern int EnableGpioPin_CSharp();
        [DllImport("MyGuard.dll", EntryPoint = "DisableGpioPin_CSharp")]
        private static extern int DisableGpioPin_CSharp();
        /// <summary>
        /// Writes one data value to one LED address: FRONT_LED_MODE or one of the HDD_MODE_n bay
        /// addresses. SetLedMode calls it between the two latch calls.
        /// </summary>
        [DllImport("MyGuard.dll", EntryPoint = "FunctionWriteGpio")]
        private static extern int FunctionWriteGpio(Int16 adress, Int16 data);
        /// <summary>
        /// SetLedMode calls this with 0 before the GPIO write and with 1 after it.
        /// </summary>
        [DllImport("MyGuard.dll", EntryPoint = "FunctionHL_LACHGpio")]
        private static extern int FunctionHL_LACHGpio(Int16 data);
        /// <summary>
        /// The value arrives only through the ref argument; the C# wrappers check the int status
        /// before they use it.
        /// </summary>
        [DllImport("MyGuard.dll", EntryPoint = "GetLPCTemperatureValue")]
        private static extern int GetLPCTemperatureValue(int group, ref byte temperature);
        [DllImport("MyGuard.dll", EntryPoint = "GetLPCFanModeValue")]
        private static extern int GetLPCFanModeValue(int group, ref byte mode);
        [DllImport("MyGuard.dll", EntryPoint = "GetLPCMaxFanSpeed_CSharp")]
        private static extern int GetLPCMaxFanSpeed_CSharp(int group, ref int MaxRPMValue);
        [DllImport("MyGuard.dll", EntryPoint = "GetLPCFanSpeed")]
        private static extern int GetLPCFanSpeed(int group, ref int RPMValue);
        [DllImport("MyGuard.dll", EntryPoint = "SetLPCFanModeValue")]
        private static extern int SetLPCFanModeValue(int group, int FanMode);
        [DllImport("MyGuard.dll", EntryPoint = "SetLPCFanSpeedSectionValue_CSharp")]
        private static extern int SetLPCFanSpeedSectionValue_CSharp(int group, int FanSpeed1,
                                                        int FanSpeed2, int FanSpeed3, int FanSpeed4, int FanSpeed5);
        [DllImport("MyGuard.dll", EntryPoint = "SetLPCFanSpeedSectionValue")]
        private static extern int SetLPCFanSpeedSectionValue(int group, int FanSpeed1,
                                                        int FanSpeed2, int FanSpeed3, int FanSpeed4, int FanSpeed5);
        [DllImport("MyGuard.dll", EntryPoint = "SetLPCTemperatureThreshold_CSharp")]
        private static extern int SetLPCTemperatureThreshold_CSharp(int group, int TemperatureThr1,
                                                 int TemperatureThr2, int TemperatureThr3, int TemperatureThr4);
        [DllImport("MyGuard.dll", EntryPoint = "SetLPCTemperatureThreshold")]
        private static extern int SetLPCTemperatureThreshold(int group, int TemperatureThr1,
                                                 int TemperatureThr2, int TemperatureThr3, int TemperatureThr4);
        /// <summary>
        /// Takes a value split into two bytes. SetManualSpeed passes the high and low byte of its
        /// converted value; SetManualSpeedDUTY passes 0 and the duty value.
        /// </summary>
        [DllImport("MyGuard.dll", EntryPoint = "SetLPCFanManualValue")]
        private static extern int SetLPCFanManualValue(int group, int msbValue, int lsbValue);
        [DllImport("MyGuard.dll", EntryPoint = "GetLPCMaxFanSpeed")]
        private static extern int GetLPCMaxFanSpeed(int group, ref int MaxRPMValue);

        /// <summary>
        /// BIOS byte access. BiosAPIInit first writes to 0x70 through AccessAddrPort_CSharp. The
        /// USB methods then read with AccessDataPort_CSharp(0x71) and write back with
        /// AccessAddrPort_CSharp(0x71, data).
        /// </summary>
        [DllImport("MyGuard.dll", EntryPoint = "AccessDataPort_CSharp")]
        private static extern byte AccessDataPort_CSharp(byte data);
        [DllImport("MyGuard.dll", EntryPoint = "AccessAddrPort_CSharp")]
        private static extern byte AccessAddrPort_CSharp(byte adress, byte data);


        /// <summary>
        /// Result of GetPlatform. Only X64 selects the Wow6432Node registry path; X86 and Unknown
        /// both use the plain path.
        /// </summary>
        public enum Platform { X86, X64, Unknown };

        /// <summary>
        /// Mirrors the Win32 SYSTEM_INFO layout field for field, so GetNativeSystemInfo can fill it
        /// by reference. The pointer-sized fields follow the process bitness, so the size matches
        /// in both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SYSTEM_INFO
        {
            /// <summary>
            /// In the Win32 struct, this field and wReserved share a union with a DWORD.
            /// GetPlatform reads only this field.
            /// </summary>
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        /// <summary>
        /// Unlike GetSystemInfo, this reports the machine's real architecture even to a 32-bit
        /// process running under WOW64, so an x64 host is detected whatever this assembly's
        /// bitness.
        /// </summary>
        [DllImport("kernel32.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Winapi)]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);
        internal const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
        /// <summary>
        /// IA64 and the 0xFFFF value fall to the default case in GetPlatform and give
        /// Platform.Unknown.
        /// </summary>
        internal const ushort PROCESSOR_ARCHITECTURE_IA64 = 6;
        internal const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
        internal const ushort PROCESSOR_ARCHITECTURE_UNKNOWN = 0xFFFF;

        /// <summary>
        /// The constructor stores one of these in currentRegKey; both paths are relative to
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        public const string HKLMNT6 = "SOFTWARE\\Wow6432Node\\Garvofen"; //64 bits
        public const string HKLMNT5 = "SOFTWARE\\Garvofen"; //32 bits

        /// <summary>
        /// Registry value names must match the stored data exactly, including the two spaces in
        /// FAN_SPEED_MODE_KEY. Renaming one makes CheckRegKey see the value as missing and write
        /// its default again.
        /// </summary>
        public const string LED_INTENSITY_KEY = "Led Intensity";
        public const string AFTER_POWER_FAIL_KEY = "After Power Fail";
        public const string FAN_SPEED_MODE_KEY = "Fan Speed  Mode";
        public const string MIN_TO_TRAY_KEY = "Min To Tray";
        public const string ENABLE_ALERT_KEY = "Enable Alert";
        public const string POWER_USB_KEY = "Power Usb";
        public const string WOL_KEY = "Wol";
        public const string SMART_BLINK_KEY = "Smart Blink";

        /// <summary>
        /// GetSataPosition appends a PnP device ID to this path to reach that device's Enum key.
        /// </summary>
        public const string IDE_ENUM_KEY = "SYSTEM\\CurrentControlSet\\Enum\\";

        #region Leds
        public const int dutyCycleMax = 255;
        public const int dutyCycleSilent = 700;
    

        /// <summary>
        /// SetLedIntensity writes to this address, with the translated level as the data value.
        /// </summary>
        public const Int16 FRONT_LED_MODE = 0;
        public const Int16 FRONT_LED_INTENSITY = 4;              //Led intensity default , mode disque = bleu

        public const Int16 HDD_LED_INTENSITY = 2;    //led level


        /// <summary>
        /// updateWHSLed and updateWSSLed use these five values as the GPIO addresses for bays 1 to
        /// 5: bay 1 is 6, bay 2 is 1, bay 3 is 5, bay 4 is 3 and bay 5 is 7.
        /// </summary>
        public const Int16 HDD_MODE_1 = 6;         //defaut mode , 0x06, LED blink blue
        public const Int16 HDD_MODE_2 = 1;         //0x01, LED blink red         
        public const Int16 HDD_MODE_3 = 5;         //0x05, LED blink blue red         
        public const Int16 HDD_MODE_4 = 3;         //0x03, LED blink blue red long
        public const Int16 HDD_MODE_5 = 7;         //0x07, LED blink blue long

        /**********************************************
        Hard disks led level explained
        To use a level use the methode SetLedIntensity
        in the jbod api , the level correspond to 
        a certain amount of light , brigthnest varie coresponad to their id    
        0 --> 000 --> LED_LVL_0 -->  201 calibration 1     off
        1 --> 100 --> LED_LVL_1 -->  102                   min          
        2 --> 010 --> LED_LVL_2 -->  008 calibration 2     med
        3 --> 110 --> LED_LVL_3 -->  033                   nominal  
        4 --> 001 --> LED_LVL_4 -->  006      
        5 --> 101 --> LED_LVL_5 -->  025   
        6 --> 011 --> LED_LVL_6 -->  012 
        7 --> 111 --> LED_LVL_7 -->  101    

        **********************************************/

        /**********************************************   
        Hard disks mode , to use it use the method 
        SetLedMode in the jbod api , the default mode
        = auto for all disks , 
        mode correpsond to different state 
        0 --> 000 --> LED_OFF     -->                      off   0
        1 --> 100 --> LED_STEADY_BLUE  -->                 steady blue    4
        2 --> 010 --> LED_STEADY_RED        --> steady red    2    
        3 --> 110 --> LED_BLINK_BLUE        --> fast blink    6   
        4 --> 001 --> LED_BLINK_RED         -->  fast blink red   1
        5 --> 101 --> LED_BLINK_BLUERED_LONG      -->  fast blink red and blue blinking light slow     5
        6 --> 011 --> LED_BLINK_BLUERED           -->  fast blink red and blue 3  
        7 --> 111 --> LED_BLINK_BLUE_LONG         -->  fast blink blue blinking ligh slow              7
         
        Based on the tables below 
        White => steady blue ,  level 110
        Red => steady red , level 110
        Green => fast blink blue , level 110

        **********************************************/

        public const Int16 LED_OFF = 0;
        /// <summary>
        /// Each constant is its table index written as three bits in reverse order. For example,
        /// index 1 = 001 becomes 100 = 4 for LED_STEADY_BLUE, and index 3 = 011 becomes 110 = 6 for
        /// LED_BLINK_BLUE. The LED_LVL and LED_FRONT_LVL sets use the same encoding.
        /// </summary>
        public const Int16 LED_STEADY_BLUE = 4;
        public const Int16 LED_STEADY_RED = 2;
        public const Int16 LED_BLINK_BLUE = 6;
        public const Int16 LED_BLINK_RED = 1;
        public const Int16 LED_BLINK_BLUERED_LONG = 5; 
        public const Int16 LED_BLINK_BLUERED = 3;
        public const Int16 LED_BLINK_BLUE_LONG = 7;

        /// <summary>
        /// Same values as LED_FRONT_LVL_0 to 7 below. SetLedIntensity maps its level argument 0–7
        /// through this set.
        /// </summary>
        public const Int16 LED_LVL_0 = 0;
        public const Int16 LED_LVL_1 = 4;
        public const Int16 LED_LVL_2 = 2;
        public const Int16 LED_LVL_3 = 6;
        public const Int16 LED_LVL_4 = 1;
        public const Int16 LED_LVL_5 = 5;
        public const Int16 LED_LVL_6 = 3;
        public const Int16 LED_LVL_7 = 7;


        /// <summary>
        /// SetLedIntensity uses only LED_FRONT_LVL_4 (value 1), as the fallback for a level outside
        /// 0–7.
        /// </summary>
        public const Int16 LED_FRONT_LVL_0 = 0;
        public const Int16 LED_FRONT_LVL_1 = 4;
        public const Int16 LED_FRONT_LVL_2 = 2;
        public const Int16 LED_FRONT_LVL_3 = 6;
        public const Int16 LED_FRONT_LVL_4 = 1;
        public const Int16 LED_FRONT_LVL_5 = 5;
        public const Int16 LED_FRONT_LVL_6 = 3;
        public const Int16 LED_FRONT_LVL_7 = 7;

        /// <summary>
        /// The position-lock and USB on/off LEDs are driven through the two intensity registers.
        /// </summary>
        public const Int16 POSILOCK = HDD_LED_INTENSITY;
        public const Int16 USBONOFF = FRONT_LED_INTENSITY;

        /// <summary>
        /// Front LED modes (written at FRONT_LED_MODE) and intensity levels (written at POSILOCK
        /// and USBONOFF), in the hardware values above.
        /// </summary>
        public enum LedMode : short
        {
            /// <summary>
            /// Mode members and intensity members share one numeric range. NO_LIGHT and
            /// INTENSITY_OFF are both 0, STEADY_ON and INTENSITY_10 both 4, and ERROR and
            /// INTENSITY_20 both 2; the register being written decides which meaning applies.
            /// </summary>
            MODE_LED_NO_LIGHT = LED_OFF,
            MODE_LED_STEADY_ON = LED_STEADY_BLUE,
            MODE_LED_ERROR = LED_STEADY_RED,
            INTENSITY_OFF = LED_LVL_0,
            INTENSITY_10 = LED_LVL_1,
            INTENSITY_20 = LED_LVL_2,
            INTENSITY_30 = LED_LVL_3,
            INTENSITY_40 = LED_LVL_4,
            INTENSITY_50 = LED_LVL_5,
            INTENSITY_60 = LED_LVL_6,
            INTENSITY_100 = LED_LVL_7
        }

        #endregion


        /// <summary>
        /// SetFanMode passes these values to SetLPCFanModeValue. SetDutyCucleSpeed selects
        /// FAN_MODE_MANUAL_DUTY_CYCLE, and CheckRegKey selects FAN_MODE_DUTY_CYCLE.
        /// </summary>
        public const int FAN_MODE_RPM = 0;
        public const int FAN_MODE_DUTY_CYCLE = 1;
        public const int FAN_MODE_MANUAL_RPM = 2;
        public const int FAN_MODE_MANUAL_DUTY_CYCLE = 3;

        public const int HDD_TEMP_GOOD = 1;
        public const int HDD_TEMP_EXCEED_1 = 2;
        public const int HDD_TEMP_EXCEED_2 = 3;

        public const int temperaturebound1 = 60;
        public const int temperaturebound2 = 65;

        public const int FAN_MINI_SPEED = 300;

        // smart 
        public const int RAW_READ_ERROR_RATE = 1;
        /// <summary>
        /// CreateDiskSmartInfo compares these attribute IDs, as decimal text, against the first
        /// column of the SMART helper's output.
        /// </summary>
        public const int THROUGHPUT_PERFORMANCE = 2;
        public const int SPIN_UP_TIME = 3;
        public const int REALLOCATED_ERROR_COUNT = 5;
        public const int SEEK_ERROR_RATE = 7;
        public const int SEEK_TIME_PERFORMANCE = 8;
        public const int SPIN_RETRY_COUNT = 10;
        public const int ULTRA_ATA_CRC_ERROR_RATE = 199;

        /// <summary>
        /// Status codes accepted by updateWSSLed. HDD_TO_HOT (4) has no branch there, so passing it
        /// returns -1 with no LED write.
        /// </summary>
        public const int HDD_NOT_PRESENT = 0;
        public const int HDD_HEALTHY = 1;
        public const int HDD_HOT = 2;
        public const int HDD_TO_HOT = 4;
        public const int HDD_BAD_SMART = 3;

        #endregion

        #region Atribut

        /// <summary>
        /// WriteLog declares a local writer with the same name, so logging never assigns this
        /// field.
        /// </summary>
        public StreamWriter objFile;
        public RegistryKey keyGarvofen;
        public Thread diskInfoCollector;
        /// <summary>
        /// GetFanSpeed assigns this field when its native call reports a positive status.
        /// </summary>
        int fanSpeed;
        /// <summary>
        /// Only the constructor assigns this. A path that does not exist makes the OpenSubKey-based
        /// helpers receive null.
        /// </summary>
        string currentRegKey;
        #endregion

        /// <summary>
        /// Decoded value of bits 2–3 of the BIOS byte. GetUSBPowerResume maps 0x00, 0x04, 0x08 and
        /// 0x0C to these members in order, so each member equals the field shifted right by two.
        /// </summary>
        public enum ResumeMode : byte
        {
            POWER_OFF = 0x00,
            POWER_ON = 0x01,
            LAST_STATE = 0x02,
            RESERVED = 0x03
        }

        /// <summary>
        /// The registry path is fixed once here from the native architecture. Every later registry
        /// method uses currentRegKey, except the CreateSubKey in OpenKeyGarvofen, which names
        /// Software\Garvofen directly.
        /// </summary>
        public LedController()
        {
            // Because GetNativeSystemInfo is used, a 32-bit build on a 64-bit machine still picks
            // the Wow6432Node path.
            if (GetPlatform() == Platform.X64)
            {
                currentRegKey = HKLMNT6;
            }
            else
            {
                currentRegKey = HKLMNT5;
            }
            WriteLog("current reg key  " + currentRegKey + '\n' + "platform = " + Environment.OSVersion.Platform);
        }

        #region Function

        /// <summary>
        /// Starts a forced shutdown and returns at once. /s powers off, /t 30 gives a 30-second
        /// delay, /d with a p: code records it as planned, /c shows warningMsg, and /f closes
        /// applications without prompting. Close only releases the Process object; it does not wait
        /// for or cancel the shutdown.
        /// </summary>
        public void Shutdown()
        {
            Process p = new Process();
            p.StartInfo.FileName = "shutdown.exe";
            p.StartInfo.Arguments = "/s /t 30 /d p:5:19 /c \"" + warningMsg + "\" /f";
            WriteLog("Shutting Down the server");
            p.Start();
            p.Close();
        }


        /// <summary>
        /// control front and back led
        /// </summary>
        /// <param name="ledControl"></param>
        /// <param name="ledMode"></param>
        /// <returns></returns>
        public int SetLedMode(short ledControl, short ledMode)
        {

            // Performs one write as enable, latch 0, GPIO write, latch 1, disable, retrying each
            // native call until it returns 1. None of the loops has an attempt limit, so a call
            // that never returns 1 blocks the caller. When the method does return, it returns 1.
            int enable = 0;
            int done = 0;
            int setAdrress = 0;
            int setData = 0;
            int disable = 0;

            while (enable != 1)
            {
                enable = EnableGpioPin_CSharp();
            }

            // setAdrress and setData are never reset inside this loop. If the closing latch
            // returns something other than 1, only that latch call is repeated; the latch 0 and
            // the write are not.
            while (done != 1)
            {
                while (setAdrress != 1)
                {
                    setAdrress = FunctionHL_LACHGpio(0x00);
                }
                while (setData != 1)
                {
                    setData = FunctionWriteGpio(ledControl, ledMode);
                }
                // The pins are disabled only after this closing latch reports 1.
                done = FunctionHL_LACHGpio(0x01);
            }

            while (disable != 1)
            {
                disable = DisableGpioPin_CSharp();
            }

            return 1;
        }

        /// <summary>
        /// Maps a bay 1–5 and a status string to an LED address and mode, then writes them with
        /// SetLedMode. "" gives LED_OFF, HEALTHY gives LED_STEADY_BLUE, UNKNOWN gives
        /// LED_BLINK_BLUE_LONG, and FAILED or FAILING gives LED_BLINK_BLUERED_LONG. For example,
        /// bay 3 with "FAILED" writes mode 5 to address HDD_MODE_3 = 5. A bay outside 1–5, a null
        /// status or any other string (matching is case-sensitive) returns -1 without touching the
        /// hardware.
        /// </summary>
        public int updateWHSLed(int hddpos, string hddStatus)
        {
            int result = 0;
            Int16 address = -1;
            Int16 mode = -1;
            //disk set to "" when pulled
            if (hddStatus == "")
            {
                mode = LED_OFF;

                switch (hddpos)
                {
                    case 1:
                        address = HDD_MODE_1;
                        break;
                    case 2:
                        address = HDD_MODE_2;
                        break;
                    case 3:
                        address = HDD_MODE_3;
                        break;
                    case 4:
                        address = HDD_MODE_4;
                        break;
                    case 5:
                        address = HDD_MODE_5;
                        break;
                    default:
                        break;
                }
            }
            if (hddStatus == "HEALTHY")
            {
                mode = LED_STEADY_BLUE;
                switch (hddpos)
                {
                    case 1:
                        address = HDD_MODE_1;
                        break;
                    case 2:
                        address = HDD_MODE_2;
                        break;
                    case 3:
                        address = HDD_MODE_3;
                        break;
                    case 4:
                        address = HDD_MODE_4;
                        break;
                    case 5:
                        address = HDD_MODE_5;
                        break;
                    default:
                        break;
                }
            }
            if (hddStatus == "UNKNOWN")
            {
                mode = LED_BLINK_BLUE_LONG;
                switch (hddpos)
                {
                    case 1:
                        address = HDD_MODE_1;
                        break;
                    case 2:
                        address = HDD_MODE_2;
                        break;
                    case 3:
                        address = HDD_MODE_3;
                        break;
                    case 4:
                        address = HDD_MODE_4;
                        break;
                    case 5:
                        address = HDD_MODE_5;
                        break;
                    default:
                        break;
                }
            }
            if (hddStatus == "FAILED" || hddStatus == "FAILING")
            {
                mode = LED_BLINK_BLUERED_LONG;
                switch (hddpos)
                {
                    case 1:
                        address = HDD_MODE_1;
                        break;
                    case 2:
                        address = HDD_MODE_2;
                        break;
                    case 3:
                        address = HDD_MODE_3;
                        break;
                    case 4:
                        address = HDD_MODE_4;
                        break;
                    case 5:
                        address = HDD_MODE_5;
                        break;
                    default:
                        break;
                }
            }
            if (address != -1 && mode != -1)
            {
                result = SetLedMode(address, mode);
                return result;
            }
            return -1;
        }

        /// <summary>
        /// Static and stateless. Only Intel (0) and AMD64 (9) are recognised; every other
        /// architecture value gives Unknown, which the constructor handles like X86.
        /// </summary>
        public static Platform GetPlatform()
        {  
            SYSTEM_INFO sysInfo = new SYSTEM_INFO();
            GetNativeSystemInfo(ref sysInfo);

            switch (sysInfo.wProcessorArchitecture)
            {
                case PROCESSOR_ARCHITECTURE_INTEL:
                    return Platform.X86;
                case PROCESSOR_ARCHITECTURE_AMD64:
                    return Platform.X64;
                default:
                    return Platform.Unknown;
            }
        }

        /// <summary>
        /// Translates level 0–7 through the LED_LVL table and writes the result to the
        /// FRONT_LED_MODE address. Level 3 sends 6 and level 7 sends 7; any level outside 0–7, such
        /// as 9 or -1, sends LED_FRONT_LVL_4, which is 1.
        /// </summary>
        public void SetLedIntensity(int mode, int level)
        {
            int ledLevel = 0x04;
            switch (level)
            {
                case 0:
                    ledLevel = LED_LVL_0;
                    break;
                case 1:
                    ledLevel = LED_LVL_1;
                    break;
                case 2:
                    ledLevel = LED_LVL_2;
                    break;
                case 3:
                    ledLevel = LED_LVL_3;
                    break;
                case 4:
                    ledLevel = LED_LVL_4;
                    break;
                case 5:
                    ledLevel = LED_LVL_5;
                    break;
                case 6:
                    ledLevel = LED_LVL_6;
                    break;
                case 7:
                    ledLevel = LED_LVL_7;
                    break;
                default:
                    ledLevel = LED_FRONT_LVL_4;
                    break;
            }
            SetLedMode(FRONT_LED_MODE, (Int16)ledLevel);
        }

        /// <summary>
        /// Uses the same bay-to-address mapping as updateWHSLed but is keyed by an integer HDD_*
        /// status. HDD_NOT_PRESENT gives LED_OFF, HDD_HEALTHY gives LED_STEADY_BLUE, HDD_HOT gives
        /// LED_BLINK_RED and HDD_BAD_SMART gives LED_BLINK_BLUERED_LONG. For example, bay 2 with
        /// HDD_HOT writes mode 1 to address 1. Any other status or a bay outside 1–5 returns -1
        /// with no write.
        /// </summary>
        public int updateWSSLed(int hhdpos, int hddStatus)
        {
            int result = 0;
            Int16 address = -1;
            Int16 mode = -1;
            if (hddStatus == HDD_NOT_PRESENT)
            {
                mode = LED_OFF;
                switch (hhdpos)
                {
                    case 1:
                        address = HDD_MODE_1;
                        break;
                    case 2:
                        address = HDD_MODE_2;
                        break;
                    case 3:
                        address = HDD_MODE_3;
                        break;
                    case 4:
                        address = HDD_MODE_4;
                        break;
                    case 5:
                        address = HDD_MODE_5;
                        break;
                    default:
                        break;
                }
            }
            if (hddStatus == HDD_HEALTHY)
            {
                mode = LED_STEADY_BLUE;
                switch (hhdpos)
                {
                    case 1:
                        address = HDD_MODE_1;
                        break;
                    case 2:
                        address = HDD_MODE_2;
                        break;
                    case 3:
                        address = HDD_MODE_3;
                        break;
                    case 4:
                        address = HDD_MODE_4;
                        break;
                    case 5:
                        address = HDD_MODE_5;
                        break;
                    default:
                        break;
                }
            }
            if (hddStatus == HDD_HOT)
            {
                mode = LED_BLINK_RED;
                switch (hhdpos)
                {
                    case 1:
                        address = HDD_MODE_1;
                        break;
                    case 2:
                        address = HDD_MODE_2;
                        break;
                    case 3:
                        address = HDD_MODE_3;
                        break;
                    case 4:
                        address = HDD_MODE_4;
                        break;
                    case 5:
                        address = HDD_MODE_5;
                        break;
                    default:
                        break;
                }
            }
            if (hddStatus == HDD_BAD_SMART)
            {
                mode = LED_BLINK_BLUERED_LONG;
                switch (hhdpos)
                {
                    case 1:
                        address = HDD_MODE_1;
                        break;
                    case 2:
                        address = HDD_MODE_2;
                        break;
                    case 3:
                        address = HDD_MODE_3;
                        break;
                    case 4:
                        address = HDD_MODE_4;
                        break;
                    case 5:
                        address = HDD_MODE_5;
                        break;
                    default:
                        break;
                }
            }
            if (address != -1 && mode != -1)
            {
                result = SetLedMode(address, mode);
                return result;
            }
            return -1;
        }

        /// <summary>
        /// Reads LPC temperature groups 1, 2 and 3 in order into one reused byte and appends each
        /// with a leading space. Readings 40, 42 and 45 return " 40 42 45"; the first space comes
        /// from appending to null. Any read that returns status 0 makes the whole result "none",
        /// and an exception from the native call, such as the library failing to load, gives "err".
        /// </summary>
        public string GetTemperatureValue()
        {
            int group1 = 1;
            int group2 = 2;
            int group3 = 3;
            byte temperature = 0;
            string value = null;
            int result = 0;

            try
            {
                result = GetLPCTemperatureValue(group1, ref temperature);
                if (result != 0) value = value + " " + temperature.ToString();
                else return "none";
                result = GetLPCTemperatureValue(group2, ref temperature);
                if (result != 0) value = value + " " + temperature.ToString();
                else return "none";

                result = GetLPCTemperatureValue(group3, ref temperature);
                if (result != 0)
                {
                    value = value + " " + temperature.ToString();
                    return value;
                }
                return "none";
            }
            catch
            {
                return "err";
            }
        }




        /// <summary>
        /// Returns the group-1 mode byte when the native status is positive. A failed read or an
        /// exception also returns 0, so a caller cannot tell a failure from mode 0, which is
        /// FAN_MODE_RPM.
        /// </summary>
        public byte GetFanModeValue()
        {
            int group1 = 1;
            byte mode = 0;
            int result = 0;

            try
            {
                result = GetLPCFanModeValue(group1, ref mode);
                if (result > 0)
                {
                    return mode;
                }
                else
                    return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the group-1 RPM reading when the status is positive, and -1 on a non-positive
        /// status or any exception.
        /// </summary>
        public int GetFanSpeed()
        {
            int RPMValue = 0;
            int group1 = 0x1;
            int result = 0;
            try
            {
                result = GetLPCFanSpeed(group1, ref RPMValue);
                if (result > 0)
                {
                    this.fanSpeed = result;
                    return RPMValue;
                }
                else
                    return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Same pattern as GetFanSpeed, for the maximum RPM of chassis 1, returning -1 when the
        /// status is not positive or the call throws.
        /// </summary>
        public int GetFanMaxSpeed()
        {
            int RPMValue = 0;
            int CHASSIS1 = 0x1;
            int result = 0;
            try
            {
                result = GetLPCMaxFanSpeed(CHASSIS1, ref RPMValue);
                if (result > 0)
                {
                    return RPMValue;
                }
                else
                    return -1;
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Mode speed for HDD layer
        /// </summary>
        /// <param name="fanMode"></param>
        /// <returns></returns>
        /// 
        public int SetFanMode(int fanMode)
        {
            int result;
            int group1 = 0x1;
            int chassisMode = 0x0;
            // Only 0–3 are passed through. Any other fanMode leaves chassisMode at 0, so
            // SetFanMode(7) sends FAN_MODE_RPM. The native status is returned unchanged, and
            // SetDutyCucleSpeed retries until it is 1.
            switch (fanMode)
            {
                case 0:
                    chassisMode = FAN_MODE_RPM;
                    break;
                case 1:
                    chassisMode = FAN_MODE_DUTY_CYCLE;
                    break;
                case 2:
                    chassisMode = FAN_MODE_MANUAL_RPM;
                    break;
                case 3:
                    chassisMode = FAN_MODE_MANUAL_DUTY_CYCLE;
                    break;
            }
            result = SetLPCFanModeValue(group1, chassisMode);
            return result;
        }

        /// <summary>
        /// Converts speed to 1500000 / speed, splits that value into a high and a low byte for
        /// SetLPCFanManualValue, and returns the converted value rather than the native status. For
        /// speed 3000 the value is 500, sent as msb 1 and lsb 244. A speed of 0 throws
        /// DivideByZeroException before the try, and a speed below 23 makes the value exceed 65535,
        /// giving an msb above 255.
        /// </summary>
        public int SetManualSpeed(int speed)
        {
            int valeurConvertie = 1500000 / speed;
            int lsb, msb;
            int result = 0;
            int chassis = 1;

            // This hex text of the converted value feeds only the log line.
            string chaine = Convert.ToString(valeurConvertie, 16);
            WriteLog("scount = " + chaine);
            lsb = valeurConvertie % 256;
            msb = valeurConvertie / 256;

            try
            {
                result = SetLPCFanManualValue(chassis, msb, lsb);
                WriteLog("MSB -> " + msb + " - LSB " + lsb + " result = " + result);
            }
            catch
            {
                result = -1;
            }
            return valeurConvertie;
        }

        /// <summary>
        /// Sends speed as the low byte with a zero high byte and returns the native status, which
        /// SetDutyCucleSpeed retries until it is 1. The LSB shown in the log is speed's binary
        /// digits parsed as a decimal number: speed 5 logs 101, while the native call still
        /// receives 5. Exceptions from the native call are not caught here.
        /// </summary>
        public int SetManualSpeedDUTY(int speed)
        {
            int result;
            int chassis = 1;
            string binaire = Convert.ToString(speed, 2);
            int valeur;
            Int32.TryParse(binaire, out valeur);
            result = SetLPCFanManualValue(chassis, 0, speed);
            WriteLog("MSB -> 0 - LSB " + valeur + " result = " + result);
            return result;
        }

        /// <summary>
        /// Passes the five section speeds for chassis 1 straight through and returns the native
        /// status; nothing is validated or reordered here.
        /// </summary>
        public int SetManualSpeedSection(int speed1, int speed2, int speed3, int speed4, int speed5)
        {
            int result = 0;
            int chassis = 1;

            result = SetLPCFanSpeedSectionValue(chassis, speed1, speed2, speed3, speed4, speed5);
            WriteLog(" SetLPCFanSpeedSectionValue result = " + result);
            return result;
        }

        /// <summary>
        /// Passes four temperature thresholds for chassis 1 and returns the native status. Unlike
        /// the fan readers, this does not catch exceptions from the native call.
        /// </summary>
        public int SetTresholdSection(int tresh1, int tresh2, int tresh3, int tresh4)
        {
            int result;
            int chassis = 1;

            result = SetLPCTemperatureThreshold(chassis, tresh1, tresh2, tresh3, tresh4);
            return result;
        }

        #endregion
        #region log/Registry function

        /// <summary>
        /// Appends one timestamped line per call after deleting the file once it has passed 1048576
        /// bytes (1 MiB), so the log restarts instead of rotating. Every exception is swallowed,
        /// including a missing folder or the file being open in another writer at that moment.
        /// Logging therefore never fails a caller, but it can drop lines.
        /// </summary>
        public void WriteLog(string text)
        {
            try
            {
                if (File.Exists(logFile))
                {
                    FileInfo file = new FileInfo(logFile);
                    if (file.Length > 1048576)
                    {
                        File.Delete(logFile);
                    }
                }
                // A writer of its own: a call on another thread cannot replace it before it is closed.
                StreamWriter objFile = new StreamWriter(logFile, true);
                // DateTime.Now is formatted with the current culture, so the timestamp layout
                // depends on the machine's regional settings.
                objFile.WriteLine(DateTime.Now + "-> " + text);
                objFile.Close();
                objFile.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Makes sure every settings value exists through CheckRegKey, then reads Led Intensity
        /// from currentRegKey and returns it as an int. If the read throws, the inner catch stores
        /// 1 as a DWORD and the method returns -1. Stored text that is not a number returns 0.
        /// </summary>
        public int OpenKeyGarvofen()
        {
            int value = -1;
            RegistryKey key = null;
            
            WriteLog("OpenKeyGarvofen");
            CheckRegKey();
            try
            {
                // This creates or opens the fixed Software subkey, which is separate from
                // currentRegKey; CheckRegKey has already created currentRegKey.
                key = Registry.LocalMachine.CreateSubKey("Software\\Garvofen", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key.ValueCount == 0)
                {
                    WriteLog("Key created");
                }
                key.Close();
                try
                {
                    key = Registry.LocalMachine.OpenSubKey(currentRegKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    WriteLog("key opened");
                    // GetValue returns null for a missing value, and calling ToString on null
                    // throws into the inner catch.
                    Int32.TryParse(key.GetValue(LED_INTENSITY_KEY).ToString(), out value);
                    WriteLog("Intensity readen from bdr " + value);
                }
                catch
                {
                    key.SetValue(LED_INTENSITY_KEY, (Int16)1, RegistryValueKind.DWord);
                    WriteLog("enable to read so set led intensity settled at " + DEFAULT_LED_INT);
                }
            }
            catch
            {
                WriteLog("can't read or create key");
            }
            key.Close();
            WriteLog("end of OpenKeyGarvofen");
            return value;
        }



        /// <summary>
        /// Reads one setting as text by a fixed, case-sensitive option name; an unknown option
        /// returns null. There is no try: if currentRegKey is absent, OpenSubKey returns null, and
        /// if a value is absent, GetValue returns null, so either case throws to the caller.
        /// </summary>
        public string OpenKeyGarvofen(string option)
        {//case sensitive value : LedIntensity, EnableAlert, AfterPowerFail, 
            string value = null;
            RegistryKey key = Registry.LocalMachine.OpenSubKey(currentRegKey, RegistryKeyPermissionCheck.ReadSubTree);
           

            switch (option)
            {
                case "LedIntensity":
                    value = key.GetValue(LED_INTENSITY_KEY).ToString();
                    break;
                case "AfterPowerFail":
                    value = key.GetValue(AFTER_POWER_FAIL_KEY).ToString();
                    break;
                case "MinToTray":
                    value = key.GetValue(MIN_TO_TRAY_KEY).ToString();
                    break;
                case "EnableAlert":
                    value = key.GetValue(ENABLE_ALERT_KEY).ToString();
                    break;
                case "PowerUsb": value = key.GetValue(POWER_USB_KEY).ToString();
                    break;
                case "FanSpeedMode": value = key.GetValue(FAN_SPEED_MODE_KEY).ToString();
                    break;
            }
            key.Close();

            return value;
            
        }


        /// <summary>
        /// Overwrites seven settings with their defaults, then clears USB power in the BIOS byte
        /// and sets its resume mode to POWER_ON. OpenSubKey does not create the key, so this throws
        /// if currentRegKey does not exist yet.
        /// </summary>
        private void Createkeys()
        {
            RegistryKey key = null;
            key = Registry.LocalMachine.OpenSubKey(currentRegKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
            key.SetValue(LED_INTENSITY_KEY, (Int16)DEFAULT_LED_INT, RegistryValueKind.DWord);
            key.SetValue(AFTER_POWER_FAIL_KEY, DEFAULT_AFTER_POWER_OUTAGE, RegistryValueKind.String);
            key.SetValue(FAN_SPEED_MODE_KEY, DEFAULT_FAN_SPEED_MODE, RegistryValueKind.String);
            key.SetValue(MIN_TO_TRAY_KEY, DEFAULT_MIN_TO_TRAY, RegistryValueKind.DWord);
            key.SetValue(ENABLE_ALERT_KEY, DEFAULT_ENABLE_ALERT, RegistryValueKind.DWord);
            key.SetValue(POWER_USB_KEY, DEFAULT_POWER_USB, RegistryValueKind.DWord);
            key.SetValue(SMART_BLINK_KEY, DEFAULT_SMART_BLINK, RegistryValueKind.DWord);
            key.Close();

            this.SetUSBPower(false);
            this.SetUSBPowerResume(ResumeMode.POWER_ON); 
    
    
        }


        /// <summary>
        /// checking if all key are created , means for the upgrade of he's 
        /// last version
        /// </summary>
        private void CheckRegKey()
        {
            RegistryKey key = null;
            // CreateSubKey opens the key or creates it, so the probes below also work on a fresh
            // machine. Each probe relies on GetValue returning null for a missing value, so
            // ToString throws and the catch writes the default. Values that are already present
            // are left as they are, whatever they contain.
            key = Registry.LocalMachine.CreateSubKey(currentRegKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
            
           
            try { key.GetValue(LED_INTENSITY_KEY).ToString(); }
            catch
            {
                key.SetValue(LED_INTENSITY_KEY, DEFAULT_LED_INT, RegistryValueKind.DWord);
                WriteLog("key intensity updated ");
            }
            try { key.GetValue(AFTER_POWER_FAIL_KEY).ToString(); }
            catch
            {
                // The BIOS resume field is set to match the "last" default before the registry
                // value is written.
                this.SetUSBPowerResume(ResumeMode.LAST_STATE);
                key.SetValue(AFTER_POWER_FAIL_KEY, DEFAULT_AFTER_POWER_OUTAGE, RegistryValueKind.String);
                WriteLog("After Power Fail updated ");
            }
            try { key.GetValue(FAN_SPEED_MODE_KEY).ToString(); }
            catch
            {
                // The duty-cycle fan mode is applied alongside the "optimal" default.
                this.SetFanMode(FAN_MODE_DUTY_CYCLE);
                key.SetValue(FAN_SPEED_MODE_KEY, DEFAULT_FAN_SPEED_MODE, RegistryValueKind.String);
                WriteLog("Fan Speed  Mode updated ");
            }
            try { key.GetValue(MIN_TO_TRAY_KEY).ToString(); }
            catch
            {
                key.SetValue(MIN_TO_TRAY_KEY, DEFAULT_MIN_TO_TRAY, RegistryValueKind.DWord);
                WriteLog("Min To Tray updated ");
            }
            try { key.GetValue(ENABLE_ALERT_KEY).ToString(); }
            catch
            {
                key.SetValue(ENABLE_ALERT_KEY, DEFAULT_ENABLE_ALERT, RegistryValueKind.DWord);
                WriteLog("Enable Alert updated ");
            }
            try { key.GetValue(POWER_USB_KEY).ToString(); }
            catch
            {
                // USB power is switched off in the BIOS byte to match the stored default of 0.
                this.SetUSBPower(false);
                key.SetValue(POWER_USB_KEY, DEFAULT_POWER_USB, RegistryValueKind.DWord);
                WriteLog("Power Usb updated ");
            }
            try { key.GetValue(WOL_KEY).ToString(); }
            catch
            {
                key.SetValue(WOL_KEY, DEFAULT_WOL, RegistryValueKind.DWord);
                WriteLog("key Wol updated ");
            }
            try { key.GetValue(SMART_BLINK_KEY).ToString(); }
            catch
            {
                key.SetValue(SMART_BLINK_KEY, DEFAULT_SMART_BLINK, RegistryValueKind.DWord);
                WriteLog("Smart Blink updated ");
            }
            key.Close();
            WriteLog("Registry key checked");
        }

        /// <summary>
        /// Stores intensity under Led Intensity; SetValue with an int writes a DWORD. Returns 1 on
        /// success, or logs and returns -1 when the key cannot be opened or written, including when
        /// OpenSubKey returns null.
        /// </summary>
        public int SetRegIntensity(int intensity)
        {
            RegistryKey key = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(currentRegKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                key.SetValue(LED_INTENSITY_KEY, intensity);
                key.Close();
                WriteLog("led intensity setted in registry at " + intensity);
                return 1;
            }
            catch
            {
                WriteLog("enable to set registry value for led intensity");
                return -1;
            }
        }
        #region InfoFunctions
        /// <summary>
        /// DiskInfo replaces this list as a whole rather than editing it in place, so a reader
        /// holding the old reference keeps a complete list. A scan that finds no drive leaves the
        /// previous list in place.
        /// </summary>
        public List<DiskInfo> list = new List<DiskInfo>();
        /// <summary>
        /// Replaced as a whole by GetSmartDiskInfo, on whichever thread runs it, under the same
        /// rule that an empty scan keeps the old list.
        /// </summary>
        public List<DiskSmartInfo> smartList = new List<DiskSmartInfo>();
        /// <summary>
        /// Bytes per GiB (2^30), used to turn the Win32_DiskDrive Size into whole gigabytes.
        /// </summary>
        private int convertionSize = 1073741824;

        /// <summary>
        /// Runs the scan synchronously on the calling thread.
        /// </summary>
        public void UpDateDiskInfo()
        {
            DiskInfo();
        }

        /// <summary>
        /// Scans Win32_DiskDrive and keeps drives whose InterfaceType is IDE and whose bay from
        /// GetSataPosition is 5 or lower. For each kept drive it records the name, size, serial and
        /// SMART temperature. A bay that cannot be read comes back as text that parses to 0, so
        /// such a drive is still kept, with DiskPosition 0. Only ManagementException is caught;
        /// other exceptions, such as a null Size, propagate and leave list unchanged.
        /// </summary>
        public void DiskInfo()
        {
            // new list
            List<DiskInfo> newList = new List<DiskInfo>();

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                foreach (ManagementObject drive in searcher.Get()) // C, D, E, ...
                {
                    string interfaceType = drive["InterfaceType"].ToString();
                    WriteLog("getting disk info");
                    // Drives reported as IDE are treated as bay disks. USB drives are only logged,
                    // and any other interface type is skipped without a log line.
                    if (interfaceType == "IDE") // Only Hard Drives
                    {
                        DiskInfo info = new DiskInfo();
                        int sataPosition = 0;
                        string pnpDeviceID = drive["PNPDeviceId"].ToString();
                        string sataPos = GetSataPosition(pnpDeviceID);
                        string diskName = drive["Caption"].ToString();
                        // The integer division happens before the conversion to double, so sizes
                        // are truncated: 500107862016 bytes gives 465, not 465.76.
                        double size = (Int64.Parse(drive["Size"].ToString())) / convertionSize;
                        string serial = Convert.ToString(drive["SerialNumber"]);
                        int.TryParse(sataPos, out sataPosition);

                        // 5 is the highest bay. Positions above it are logged as eSATA and left
                        // out of the list.
                        if (sataPosition <= 5)
                        {
                            info.DiskPosition = sataPosition;
                            info.DiskName = diskName;
                            info.Size = size;
                            info.Serial = serial;
                            // SmartStatus is set to true for every kept drive, whatever
                            // GetSmartTemp finds.
                            info.SmartStatus = true;
                            WriteLog(diskName + "-");
                            // GetSmartTemp runs its own WMI query on each call, so every kept
                            // drive costs one more query of the SMART data class.
                            info.SmartDetails = GetSmartTemp(pnpDeviceID);

                            int temp = 0;
                            // When nothing matches, GetSmartTemp returns "no smart info", which
                            // parses to a SmartTemp of 0.
                            Int32.TryParse(info.SmartDetails, out temp);
                            info.SmartTemp = temp;
                            WriteLog(info.DiskPosition + "-" + info.DiskName + "-" + info.Size);
                            
                            newList.Add(info);
                        }
                        else
                        {
                            WriteLog("eSATA plugged !");
                            
                         }
                    }
                    else if (interfaceType == "USB")
                    {
                        WriteLog("USB DEVICE plugged");
                        
                    }

                }
            }
            catch (ManagementException e) { WriteLog("An error occurred while querying for WMI data: " + e.Message); }
            // Keeping the old list when nothing was found means a failed or empty WMI query does
            // not blank the bays.
            if (newList.Count >= 1)
            {
                this.list = newList;
            }

            WriteLog("------ diskInfo updated ");

        }

        /// <summary>
        /// Starts GetSmartDiskInfo on a new thread and returns at once. A new Thread is a
        /// foreground thread, so the process cannot exit until the scan ends. Each call starts
        /// another thread, and nothing here waits for or limits earlier ones.
        /// </summary>
        public void UpdateSmart()
        {
            Thread smart = new Thread(new ThreadStart(GetSmartDiskInfo));
            smart.Start();
        }

        /// <summary>
        /// Applies the same drive filter as DiskInfo. For each kept drive it runs the external
        /// SMART helper on the Win32 DeviceId through CreateDiskSmartInfo, so one scan starts one
        /// helper process per drive, one after another. smartList is replaced only when at least
        /// one drive was found.
        /// </summary>
        public void GetSmartDiskInfo()
        {
            List<DiskSmartInfo> newList = new List<DiskSmartInfo>();

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                foreach (ManagementObject drive in searcher.Get()) // C, D, E, ...
                {
                    string interfaceType = drive["InterfaceType"].ToString();
                    WriteLog("getting disk info");
                    if (interfaceType == "IDE") // Only Hard Drives
                    {
                        string pnpDeviceID = drive["PNPDeviceId"].ToString();
                        string sataPos = GetSataPosition(pnpDeviceID);
                        string deviceId = drive["DeviceId"].ToString();

                        int sataPosition = 0;
                        Int32.TryParse(sataPos, out sataPosition);

                        if (sataPosition <= 5)
                        {
                            DiskSmartInfo info = CreateDiskSmartInfo(deviceId, sataPosition);
                            newList.Add(info);
                        }
                        else
                        {
                            WriteLog("eSATA plugged !");
                        }
                    }
                    else if (interfaceType == "USB")
                    {
                        WriteLog("USB DEVICE plugged");
                    }

                }
            }
            catch (ManagementException e) { WriteLog("An error occurred while querying for WMI data: " + e.Message); }
            if (newList.Count >= 1)
            {
                this.smartList = newList;
            }
            WriteLog("------ diskInfo updated ");
        }

        /// <summary>
        /// Runs the SMART helper executable with the device ID as its argument and parses its
        /// standard output as two tables. Lines after one containing "threshold" and before one
        /// containing "values" give an id and a threshold. Lines after that give an id, a current
        /// value and a worst value, stopping at the id-199 row. For example, the row "5  100  100"
        /// sets reallocErrorCount_current and reallocErroCount_worst to 100. Any exception is
        /// logged, and the partly filled info is still returned.
        /// </summary>
        private DiskSmartInfo CreateDiskSmartInfo(string device, int sataPosition)
        {
            DiskSmartInfo info = new DiskSmartInfo();
            int val = -1;
            int worstVal = -1;
            info.DiskPosition = sataPosition;
           
            try
            {
                // taskkill /F /IM ends every running instance of the helper by image name before a
                // new one starts. Its output is read to the end so that taskkill has finished
                // before the launch. A failure here is ignored.
                ProcessStartInfo start = new ProcessStartInfo("taskkill", "/F /IM testsmart.exe");
                start.RedirectStandardOutput = true;
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                Process taskkill = new Process();
                taskkill.StartInfo = start;
                taskkill.Start();
                taskkill.StandardOutput.ReadToEnd();
                taskkill.Close();
            }
            catch { }

            Process prs = new Process();
            try
            {
                WriteLog("start of CreateDiskSmartInfo for " + device);
                prs.StartInfo.FileName = "testsmart.exe";
                prs.StartInfo.Arguments = " " + device;
                // UseShellExecute must be false for RedirectStandardOutput to work. No folder is
                // given, so the executable is found through the normal process search locations.
                prs.StartInfo.UseShellExecute = false;
                prs.StartInfo.RedirectStandardOutput = true;
                prs.Start();
                // The first line is read before the loop, which only runs while more output
                // remains, so output of a single line is never examined.
                string line = prs.StandardOutput.ReadLine();
                while (!prs.StandardOutput.EndOfStream)
                {
                    if (line.Contains("threshold"))
                    {
                        line = prs.StandardOutput.ReadLine();
                        while (!line.Contains("values"))
                        {
                            // Split(null) splits on any whitespace and leaves empty entries
                            // between repeated spaces; RemoveBlank then squeezes them out.
                            string[] spltArray = line.Split(null);
                            spltArray = RemoveBlank(spltArray);
                            // IDs are compared as text, so a row starting "05" would not match
                            // attribute 5. A field that is missing or not a number makes TryParse
                            // store 0.
                            if (spltArray[0] == RAW_READ_ERROR_RATE.ToString())
                            {
                                Int32.TryParse(spltArray[1], out val);
                                info.rawReadErrorRate_treshold = val;
                            }
                            if (spltArray[0] == THROUGHPUT_PERFORMANCE.ToString())
                            {
                                Int32.TryParse(spltArray[1], out val);
                                info.throughtput_perf_threshold = val;
                            }
                            if (spltArray[0] == REALLOCATED_ERROR_COUNT.ToString())
                            {
                                val = -1;
                                Int32.TryParse(spltArray[1], out val);
                                info.reallocErrorCount_threshold = val;
                            }
                            if (spltArray[0] == SEEK_ERROR_RATE.ToString())
                            {
                                val = -1;
                                Int32.TryParse(spltArray[1], out val);
                                info.seekErrorRate_threshold = val;
                            }
                            if (spltArray[0] == SEEK_TIME_PERFORMANCE.ToString())
                            {
                                val = -1;
                                Int32.TryParse(spltArray[1], out val);
                                info.seekTimePerformance_threshold = val;
                            }
                            if (spltArray[0] == SPIN_RETRY_COUNT.ToString())
                            {
                                val = -1;
                                Int32.TryParse(spltArray[1], out val);
                                info.spinRetryCount_threshold = val;
                            }
                            if (spltArray[0] == ULTRA_ATA_CRC_ERROR_RATE.ToString())
                            {
                                val = -1;
                                Int32.TryParse(spltArray[1], out val);
                                info.ultraAtaCrcErrorRate_threshold = val;

                            }
                            // Reading a line containing "values" ends the threshold table. If the
                            // output ends first, line becomes null and Contains throws into the
                            // outer catch.
                            line = prs.StandardOutput.ReadLine();
                        }
                        while (line != null)
                        {
                            string[] spltArray = line.Split(null);
                            spltArray = RemoveBlank(spltArray);
                            if (spltArray[0] == RAW_READ_ERROR_RATE.ToString())
                            {
                                val = -1;
                                worstVal = -1;
                                Int32.TryParse(spltArray[1], out val);
                                Int32.TryParse(spltArray[2], out worstVal);
                                info.rawReadErrorRate_current = val;
                                info.rawReadErrorRate_worst = worstVal;
                            }
                            if (spltArray[0] == THROUGHPUT_PERFORMANCE.ToString())
                            {
                                val = -1;
                                worstVal = -1;
                                Int32.TryParse(spltArray[1], out val);
                                Int32.TryParse(spltArray[2], out worstVal);
                                info.throughtput_perf_current = val;
                                info.throughtput_perf_worst = worstVal;
                            }
                            if (spltArray[0] == REALLOCATED_ERROR_COUNT.ToString())
                            {
                                val = -1;
                                worstVal = -1;
                                Int32.TryParse(spltArray[1], out val);
                                Int32.TryParse(spltArray[2], out worstVal);
                                info.reallocErrorCount_current = val;
                                info.reallocErroCount_worst = worstVal;
                            }
                            if (spltArray[0] == SEEK_ERROR_RATE.ToString())
                            {
                                val = -1;
                                worstVal = -1;
                                Int32.TryParse(spltArray[1], out val);
                                Int32.TryParse(spltArray[2], out worstVal);
                                info.seekErrorRate_current = val;
                                info.seekErrorRate_worst = worstVal;
                            }
                            if (spltArray[0] == SPIN_RETRY_COUNT.ToString())
                            {
                                val = -1;
                                worstVal = -1;
                                Int32.TryParse(spltArray[1], out val);
                                Int32.TryParse(spltArray[2], out worstVal);
                                info.spinRetryCount_current = val;
                                info.spinRetryCount_worst = worstVal;
                            }
                            if (spltArray[0] == SEEK_TIME_PERFORMANCE.ToString())
                            {
                                val = -1;
                                worstVal = -1;
                                Int32.TryParse(spltArray[1], out val);
                                Int32.TryParse(spltArray[2], out worstVal);
                                info.seekTimePerformance_current = val;
                                info.seekTimePerformance_worst = worstVal;
                            }
                            if (spltArray[0] == ULTRA_ATA_CRC_ERROR_RATE.ToString())
                            {
                                val = -1;
                                worstVal = -1;
                                Int32.TryParse(spltArray[1], out val);
                                Int32.TryParse(spltArray[2], out worstVal);
                                info.ultraAtaCrcErrorRate_current = val;
                                info.ultraAtaCrcErrorRate_worst = worstVal;

                                // The id-199 row ends the values table. Any later rows are read by
                                // the outer loop, which acts only on another line containing
                                // "threshold".
                                break;
                            }

                            line = prs.StandardOutput.ReadLine();
                        }

                    }
                    // Reads past the line that ended the inner loop. When the values table ended
                    // on null, this read is null too, and EndOfStream stops the outer loop.
                    line = prs.StandardOutput.ReadLine();
                }
                WriteLog("end of CreateDiskSmartInfo");
            }
            catch (Exception ex)
            {
                WriteLog("error on CreateDiskSmartInfo erreor: " + ex.Message);
            }
            finally
            {
                // Close frees the Process resources; it neither waits for the helper nor ends it.
                prs.Close();
            }

            return info;
        }


        /// <summary>
        /// Moves the non-empty entries to the front in order and leaves the rest null, keeping the
        /// original length. {"5", "", "100", "", "98"} becomes {"5", "100", "98", null, null}. A
        /// blank line splits to {""} and becomes {null}, which matches no attribute ID.
        /// </summary>
        private string[] RemoveBlank(string[] s)
        {
            string[] toReturn = new string[s.Length];
            int incr = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (!string.IsNullOrEmpty(s[i]))
                {
                    toReturn[incr] = s[i];
                    incr++;
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Finds the MSStorageDriver_ATAPISmartData instance whose InstanceName, upper-cased and
        /// with its last two characters removed, equals the upper-cased PnP device ID. It then
        /// scans that instance's VendorSpecific bytes as 12-byte entries starting at offset 2. The
        /// byte five past an entry whose id byte is 194 is returned as text; if several entries
        /// match, the last one wins, and with no match the result is "no smart info".
        /// </summary>
        private string GetSmartTemp(string pnp)
        {
            string temp = "no smart info";
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM MSStorageDriver_ATAPISmartData");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    string instanceName = queryObj["InstanceName"].ToString();
                    string instNme = instanceName.ToUpper().Remove(instanceName.Length - 2, 2);
                    string p = pnp.ToUpper();
                    WriteLog("pnp = " + pnp + "InstanceName =  " + instNme);
                    if (p == instNme)
                    {
                        byte[] atapiOutputData = new byte[362];
                        byte[] vendorSpecific = (byte[])queryObj["VendorSpecific"];
                        int i = 0;
                        foreach (byte tempByte in vendorSpecific)
                        {
                            atapiOutputData[i] = tempByte;
                            i++;
                        }
                        // j visits 2, 14, 26 up to 350, which is thirty entries; starting the last
                        // entry at 350 keeps j + 5 inside the 362-byte buffer.
                        for (int j = 2; j <= 361; j = j + 12)
                        {
                            if (atapiOutputData[j] == 194)
                            {
                                temp = atapiOutputData[j + 5].ToString();
                                WriteLog(atapiOutputData[j].ToString() + " result temperature " + temp);
                            }
                        }

                    }
                }

            }
            catch (ManagementException e)
            {
                WriteLog("An error occurred while querying for WMI data: " + e.Message);
            }
            return temp;
        }

        /// <summary>
        /// Reads LocationInformation from the device's Enum key and turns it into a 1-based bay
        /// number as text. If the value contains "Channel", only the single character at index 8 is
        /// parsed, so "Channel 2, Target 0" returns "3". Otherwise the whole value is parsed, so
        /// "0" returns "1", and unparsable text also returns "1" because position stays 0. A
        /// missing key or value, or a Channel value shorter than nine characters, returns "Couldn't
        /// retrieve info", which callers parse as 0.
        /// </summary>
        public string GetSataPosition(string _pnpDeviceId)
        {
            RegistryKey keyDetails = null;
            string key = LedController.IDE_ENUM_KEY + _pnpDeviceId;
            string value = null;
            try
            {
                keyDetails = Registry.LocalMachine.OpenSubKey(key);
                value = keyDetails.GetValue("LocationInformation").ToString();
                int position;
                if (value.Contains("Channel"))
                {
                    Int32.TryParse(value.Substring(8, 1), out position);
                }
                else { Int32.TryParse(value, out position); }
                position++;
                value = position.ToString();
                WriteLog("PnP = " + _pnpDeviceId + " => Position SATA : " + position);
                return value;
            }
            catch
            {
                return "Couldn't retrieve info";
            }
            finally
            {
                // The finally block closes the key on both the success and the failure path.
                if (keyDetails != null)
                {
                    keyDetails.Close();
                }
            }
        }

        #endregion

        #region speed duty cycle and smart

        public void SetDutyCucleSpeed(int dutyCycleValue)
        {
            int mode = 0;
            int speed = 0;
            // Switches to FAN_MODE_MANUAL_DUTY_CYCLE and writes the duty value, repeating
            // until SetFanMode returns 1. speed is never reset, so once the duty write has
            // returned 1 it is not repeated on later mode retries.
            while (mode != 1)
            {
                mode = SetFanMode(FAN_MODE_MANUAL_DUTY_CYCLE);
                while (speed != 1)
                {
                    speed = SetManualSpeedDUTY(dutyCycleValue);
                }
            }
        }

        /// <summary>
        /// set an item in the key is item gieven in parameter is setted with the given value , 
        /// item can be 
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void SetRegValue(string item, string value)
        {
            RegistryKey key = null;
            key = Registry.LocalMachine.OpenSubKey(currentRegKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
            // Only FAN_SPEED_MODE_KEY, AFTER_POWER_FAIL_KEY and POWER_USB_KEY are written; any
            // other item is ignored but still logged as updated. The string overload of SetValue
            // stores REG_SZ, so writing Power Usb here replaces the DWORD that CheckRegKey created
            // with a string. A missing key makes OpenSubKey return null, and the SetValue call
            // then throws.
            switch (item)
            {
                case FAN_SPEED_MODE_KEY:
                    key.SetValue(FAN_SPEED_MODE_KEY, value);
                    break;
                case AFTER_POWER_FAIL_KEY:
                    key.SetValue(AFTER_POWER_FAIL_KEY, value);
                    break;
                case POWER_USB_KEY:
                    key.SetValue(POWER_USB_KEY, value);
                    break;
            }
            key.Close();
            this.WriteLog("registry updated with " + item + ": " + value);
        }
        #endregion

        #region usb

        /// <summary>
        /// Init the Bios accront to be writed and reaaded
        /// </summary>
        private void BiosAPIInit()
        {
            // Every USB getter and setter calls this first, so each access at 0x71 comes directly
            // after this write.
            AccessAddrPort_CSharp(0x70, 0xD6);                                 // At DOS prompt use  W93_FL SMI:0xE1,D6 
            return;
        }

        /// <summary>
        /// Returns true when bit 1 (0x02) is clear: a byte of 0x09 returns true and 0x0B returns
        /// false.
        /// </summary>
        public bool GetUSBPower()
        {
            BiosAPIInit();
            byte data = AccessDataPort_CSharp(0x71);                           // AX=0x71 is reserved for Bios sharing with OS
            WriteLog("GetUSBPower: " + data);
            if ((data & 0x02) == 0) return true;
            else return false;
        }

        /// <summary>
        /// Read-modify-write of the same byte that changes only bit 1. true clears it with 0xFD and
        /// false sets it with 0x02, so 0x0B with true becomes 0x09.
        /// </summary>
        public void SetUSBPower(bool Enable)
        {
            BiosAPIInit();
            byte data = AccessDataPort_CSharp(0x71);
            WriteLog("SetUSBPower: " + data);
            if (Enable) data &= 0xFD;  // Enable and disable the 
            else    data |= 0x02;      // USB Power in Suspend       
            AccessAddrPort_CSharp(0x71, data);
        }

        /// <summary>
        /// Looks only at bits 2–3. 0x0A masks to 0x08 and returns LAST_STATE, 0x05 masks to 0x04
        /// and returns POWER_ON, and 0x0C returns RESERVED.
        /// </summary>
        public ResumeMode GetUSBPowerResume()
        {
            BiosAPIInit();
            byte data = AccessDataPort_CSharp(0x71);
            WriteLog("GetUSBPowerResume: " + data);
            data = (byte)(data & (0x0C));
            if (data == 0)      return ResumeMode.POWER_OFF;
            if ((data & 0x04) == 0x04 && ((data & 0x08) == 0)) return ResumeMode.POWER_ON;
            if ((data & 0x04) == 0 && ((data & 0x08) == 0x08)) return ResumeMode.LAST_STATE;
            return ResumeMode.RESERVED;
        }

        /// <summary>
        /// Clears bits 2–3 with 0xF3, then sets 0x04 for POWER_ON or 0x08 for LAST_STATE, keeping
        /// all other bits; 0x0B with POWER_ON becomes 0x07. RESERVED matches no case, so the byte
        /// is written back unchanged.
        /// </summary>
        public void SetUSBPowerResume(ResumeMode Mode)
        {
            BiosAPIInit();
            byte data = AccessDataPort_CSharp(0x71);
            WriteLog("SetUSBPowerResume: " + data);
            switch (Mode)
            {
                case ResumeMode.POWER_OFF: data &= 0xF3; break;
                case ResumeMode.POWER_ON: data = (byte)((data & 0xF3) | 0x04); break;
                case ResumeMode.LAST_STATE: data = (byte)((data & 0xF3) | 0x08); break;
            }
            WriteLog("SetUSBPowerResume (after): " + data);
            AccessAddrPort_CSharp(0x71, data);
        }

        /// <summary>
        /// Builds the mask as 2 to the power BitID, so BitID 3 gives 0x08, then sets or clears that
        /// bit in place. In the default unchecked context, a BitID of 8 or more wraps the mask to 0
        /// and leaves the byte unchanged either way. A negative BitID skips the loop and uses mask
        /// 1.
        /// </summary>
        public static void SetBitInByte(ref byte Byte, int BitID, bool Set)
        {
            byte mask = 1;
            for (int i = 0; i < BitID; i++) mask *= 2;
            if (Set)    Byte |= mask;
            else        Byte &= (byte)(~mask);
        }
        #endregion


        #endregion
    }
}
