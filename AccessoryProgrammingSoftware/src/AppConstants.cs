/*
 * Shared settings for the whole program: install, application-data and document paths, serial-port
 * settings for 8N1 at 115200 baud, timeouts, retry limits and the voice-prompt language table. The
 * path fields are static rather than const because they are built at runtime from environment
 * folders. Static field initializers run in textual order, so APPDATA is set before
 * DEFAULT_UPGRADE_DIR reads it.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;



namespace Accessory.Programming.Software
{
    public static class AppConstants
    {

        #region Default Paths

        public static string DEFAULT_INSTALL_DIR = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Roaming application-data folder of the current user, plus a fixed vendor and product
        /// subfolder.
        /// </summary>
        public static string APPDATA = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Pritatro Solutions\Accessory Programming Software";
        public static string MYDOCS = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        /// <summary>
        /// Built from APPDATA, so it must stay below that field.
        /// </summary>
        public static string DEFAULT_UPGRADE_DIR = APPDATA + @"\upgrade";
        public static string DEFAULT_LOG_DIR = MYDOCS;
        /// <summary>
        /// Base directory of the running assembly, plus the config subfolder.
        /// </summary>
        public static string DEFAULT_CONFIG_FILE = DEFAULT_INSTALL_DIR + @"\config\config.lmx";
        public static string DEFAULT_RESOURCE_FILE = DEFAULT_INSTALL_DIR + @"config\resource.lmx";

        /// <summary>
        /// Registry subkeys for the App Paths entry of flip.exe, first in the native view and then
        /// in the Wow6432Node view that 32-bit programs use on 64-bit Windows.
        /// </summary>
        public static string[] FLIP_PATHS = { 
                                                @"Software\Microsoft\Windows\CurrentVersion\App Paths\flip.exe", // 32 bit
                                                @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\flip.exe" 
                                            }; // 64 bit

        #endregion


        #region Communications Constants

        /// <summary>
        /// These four values together give the common 8N1 serial frame at 115200 baud.
        /// </summary>
        public const int BAUD_RATE = 115200;
        public const int DATA_BITS = 8;
        public const Parity PARITY = Parity.None;
        public const StopBits STOP_BITS = StopBits.One;
        /// <summary>
        /// ACMP log request: payload { ACMP_READ_LOG, offset u16, count u16 }; the reply payload is
        /// { ACMP_READ_LOG, count log bytes from offset }.
        /// </summary>
        public const byte ACMP_READ_LOG = 0x87;

        #endregion

        #region Timeout Constants

        /// <summary>
        /// Values are in milliseconds, matching ONE_SECOND = 1000. Some constants are uint and some
        /// int, so each use must match the declared type or cast.
        /// </summary>
        public const uint CDC_TIMEOUT = 40000;
        public const uint CSR_DFU_TIMEOUT = 20000;
        public const uint DSP_DFU_TIMEOUT = 5000;
        public const int DEVICE_RESET_TIMEOUT = 20000;
        public const uint NXP_KU84_DFU_TIMEOUT = 20000;
        public const uint ATMEL_DFU_TIMEOUT = 20000;
        public const int ATMEL_RESET_TIMEOUT = 15000;
        public const int RETRIEVE_LOG_TIMEOUT = 70000;
        public const int DUMP_PSKEY_TIMEOUT = 10000;
        public const int MERGE_PSKEY_TIMEOUT = 10000;
        public const int CSR_EXIT_TIMEOUT = 10000;
        /// <summary>
        /// 100 ms, declared int unlike the uint second-based constants below.
        /// </summary>
        public const int TENTH_OF_A_SECOND = 100;
        public const uint ONE_SECOND = 1000;
        public const uint TWO_SECONDS = 2000;
        public const uint FIVE_SECONDS = 5000;
        public const uint TEN_SECONDS = 10000;
        public const uint TWENTY_SECONDS = 20000;

        #endregion

        #region Upgrade Constants

        /// <summary>
        /// Upper bounds on repeated upgrade and DFU attempts.
        /// </summary>
        public const int MAX_UPGRADE_RETRIES = 5;
        public const int MAX_DFU_RETRIES = 5;
        #endregion

        #region Common Constants

        /// <summary>
        /// Numerically equal to FIVE_SECONDS, but declared int.
        /// </summary>
        public const int MAX_RESPONSE_TIME = 5000;
        public const string DEFAULT_THEME = "Default";

        #endregion

        #region Voice Prompt languages

        /// <summary>
        /// Keys are four-digit uppercase hex codes from 0001 to 000D, 13 languages in all. The
        /// default comparer is case-sensitive, so "000A" finds Russian but "000a" finds nothing.
        /// </summary>
        public static Dictionary<string, string> VP_LANGUAGES_DICT = new Dictionary<string, string>()
                                                                            {
                                                                                { "0001", "English"}, 
                                                                                { "0002", "French Canadian"}, 
                                                                                { "0003", "Spanish"}, 
                                                                                { "0004", "French"}, 
                                                                                { "0005", "Latin American Spanish"}, 
                                                                                { "0006", "Brazilian Portuguese"}, 
                                                                                { "0007", "Italian"}, 
                                                                                { "0008", "German"},
                                                                                { "0009", "Portuguese"},
                                                                                { "000A", "Russian"},
                                                                                { "000B", "Dutch"},
                                                                                { "000C", "Mandarin Chinese"},
                                                                                { "000D", "Korean"}
                                                                            };
        #endregion

    } //end class
} //end namespace
