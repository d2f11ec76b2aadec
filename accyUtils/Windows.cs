using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using rs232;

namespace accyUtils
{
    /// <summary>
    /// USB device detection (WMI and the registry), the Windows desktop (user32) and the external
    /// upgrade tools: FLIP's batchisp, the CSR DFU wizard and the CSR persistent-store tool.
    /// </summary>
    public static partial class AccyUtils
    {
        private const string ATMEL_DFU_ID = "VID_03EB&PID_2FF6";
        private const string NXP_DFU_ID = "VID_1FC9";
        private const string CSR_DFU_ID = "VID_0A12&PID_FFFF";
        private const string PORTS_CLASS_GUID = "{4D36E978-E325-11CE-BFC1-08002BE10318}";

        /// <summary>
        /// FLIP's registry keys, as AppConstants.FLIP_PATHS (32 and 64 bit views).
        /// </summary>
        private static readonly string[] FLIP_PATHS = {
            @"Software\Microsoft\Windows\CurrentVersion\App Paths\flip.exe",
            @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\flip.exe"
        };

        private const string CSR_DFU_WIZARD = "DFUWizard.exe";
        private const string CSR_PS_TOOL = "pscli.exe";
        private const string PSKEY_HOST_INTERFACE = "01F9";     // value 0001: UART
        private const string PSKEY_VP_LANGUAGES = "028A";       // user key holding the voice-prompt language codes

        public enum WinWindowsShow
        {
            RESTORE = 9
        }

        public static class Win32
        {
            public static readonly Guid GUID_DEVINTERFACE_HID = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

            [StructLayout(LayoutKind.Sequential)]
            public struct DEVICE_BROADCAST_DEVICEINTERFACE
            {
                public int dbcc_size;
                public int dbcc_devicetype;
                public int dbcc_reserved;
                public Guid dbcc_classguid;
                public short dbcc_name;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct DEVICE_BROADCAST_DEVICEINTERFACE2
            {
                public int dbcc_size;
                public int dbcc_devicetype;
                public int dbcc_reserved;
                public Guid dbcc_classguid;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
                public char[] dbcc_name;
            }

            [DllImport("user32.dll", SetLastError = true)]
            public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

            public static int GetLastError()
            {
                return Marshal.GetLastWin32Error();
            }
        }

        #region Windows desktop

        private const int WM_GETTEXT = 0x000D;
        private const int WM_GETTEXTLENGTH = 0x000E;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, StringBuilder lParam);

        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, WinWindowsShow cmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// The direct children of parent, in z-order, at most maxCount of them.
        /// </summary>
        public static List<IntPtr> GetAllChildrenWindowHandles(IntPtr parent, int maxCount)
        {
            List<IntPtr> children = new List<IntPtr>();
            IntPtr child = IntPtr.Zero;
            while (children.Count < maxCount)
            {
                child = FindWindowEx(parent, child, null, null);
                if (child == IntPtr.Zero)
                    break;
                children.Add(child);
            }
            return children;
        }

        public static string GetControlText(IntPtr hWnd)
        {
            int length = (int)SendMessage(hWnd, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero);
            StringBuilder text = new StringBuilder(length + 1);
            SendMessage(hWnd, WM_GETTEXT, (IntPtr)text.Capacity, text);
            return text.ToString();
        }

        /// <summary>
        /// Lets Windows install device drivers from the local store without searching Windows
        /// Update (needs administrator rights; otherwise nothing changes).
        /// </summary>
        public static void SetDriverSearchingOrderInRegistry()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching"))
                {
                    key.SetValue("SearchOrderConfig", 0, RegistryValueKind.DWord);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Makes the folder of the chosen file the current directory, where the next file dialog
        /// opens.
        /// </summary>
        public static void SaveLastDirectory(string fileName)
        {
            Environment.CurrentDirectory = Path.GetDirectoryName(Path.GetFullPath(fileName));
        }

        #endregion

        #region USB detection

        /// <summary>
        /// Fills portToUsbId with COM port → "VID_xxxx&PID_xxxx&REV_xxxx" for each USB serial port
        /// whose id is a key of supported. True when at least one was found.
        /// </summary>
        public static bool GetUSBDevicesList(Dictionary<string, byte> supported, ref Dictionary<string, string> portToUsbId)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ClassGuid, DeviceID, Name FROM Win32_PnPEntity"))
                {
                    foreach (ManagementBaseObject device in searcher.Get())
                    {
                        if (!string.Equals(device["ClassGuid"] as string, PORTS_CLASS_GUID, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // USB\VID_03EB&PID_2404\6&1A2B3C4D&0&1, "USB Serial Device (COM5)"
                        string[] idParts = ((device["DeviceID"] as string) ?? string.Empty).ToUpper().Split('\\');
                        Match port = Regex.Match((device["Name"] as string) ?? string.Empty, @"\((COM\d+)\)");
                        if ((idParts.Length < 3) || (idParts[0] != "USB") || !port.Success)
                            continue;
                        string usbId = idParts[1] + "&" + GetUSBRevisionIDFromRegistry(idParts[1], idParts[2]);
                        if (supported.ContainsKey(usbId))
                            portToUsbId[port.Groups[1].Value] = usbId;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return portToUsbId.Count > 0;
        }

        public static bool IsDeviceInAtmelCDCMode(Dictionary<string, byte> supported, string port)
        {
            Dictionary<string, string> ports = new Dictionary<string, string>();
            return GetUSBDevicesList(supported, ref ports) && ports.ContainsKey(port);
        }

        public static bool IsDeviceInAtmelDFUMode()
        {
            return FindUSBDeviceName(ATMEL_DFU_ID) != null;
        }

        public static bool IsDeviceInNxpDFUMode()
        {
            return FindUSBDeviceName(NXP_DFU_ID) != null;
        }

        public static bool IsDeviceInCSRMode()
        {
            return FindUSBDeviceName(CSR_DFU_ID) != null;
        }

        /// <summary>
        /// The friendly name of a present device whose id contains usbId, or null.
        /// </summary>
        private static string FindUSBDeviceName(string usbId)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DeviceID, Name FROM Win32_PnPEntity"))
                {
                    foreach (ManagementBaseObject device in searcher.Get())
                    {
                        if (((device["DeviceID"] as string) ?? string.Empty).ToUpper().Contains(usbId))
                            return ((device["Name"] as string) ?? string.Empty).Trim();
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// The "REV_xxxx" part of the hardware id of the USB (or HID) device vidpid\instance, or an
        /// empty string.
        /// </summary>
        public static string GetUSBRevisionIDFromRegistry(string vidpid, string instance)
        {
            try
            {
                foreach (string enumerator in new string[] { "USB", "HID" })
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + enumerator + @"\" + vidpid + @"\" + instance))
                    {
                        string[] hardwareIds = (key == null) ? null : key.GetValue("HardwareID") as string[];
                        if (hardwareIds == null)
                            continue;
                        foreach (string hardwareId in hardwareIds)
                        {
                            Match rev = Regex.Match(hardwareId.ToUpper(), @"REV_[0-9A-F]+");
                            if (rev.Success)
                                return rev.Value;
                        }
                    }
                }
            }
            catch (Exception) { }
            return string.Empty;
        }

        #endregion

        #region External tools

        /// <summary>
        /// Runs exe with args and waits up to timeout ms. True when it exits with code 0 in time;
        /// false when it is not there, can't start, fails or is still running.
        /// </summary>
        private static bool RunTool(string exe, string args, int timeout)
        {
            try
            {
                if (exe == null || !File.Exists(exe))
                    return false;
                ProcessStartInfo info = new ProcessStartInfo(exe, args);
                info.UseShellExecute = false;
                info.WorkingDirectory = Path.GetDirectoryName(exe);
                using (Process process = Process.Start(info))
                {
                    return process.WaitForExit(timeout) && (process.ExitCode == 0);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// FLIP's batchisp: bin\batchisp.exe under the Path value of the first FLIP key that opens
        /// (as Upgrade.xaml.cs checks before an upgrade), or null.
        /// </summary>
        private static string FindBatchisp()
        {
            try
            {
                foreach (string flipPath in FLIP_PATHS)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(flipPath))
                    {
                        if (key != null)
                            return (string)key.GetValue("Path") + @"\bin\batchisp.exe";
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Flashes the Intel HEX file fwPath into the Atmel device in DFU mode with batchisp.
        /// memSize (config column 3) names the part for batchisp's -device. False when FLIP is not
        /// installed, batchisp fails or runs longer than seconds.
        /// </summary>
        public static bool UpgradeAtmel(string fwPath, string memSize, int seconds)
        {
            return RunTool(FindBatchisp(),
                "-device " + memSize + " -hardware usb -operation erase f memory flash blankcheck loadbuffer \"" + fwPath + "\" program verify start reset 0",
                seconds * 1000);
        }

        /// <summary>
        /// Starts the firmware of an Atmel device left in DFU mode; the part is the name the DFU
        /// driver gives the device.
        /// </summary>
        public static void ResetAtmel(int timeout)
        {
            string part = FindUSBDeviceName(ATMEL_DFU_ID);
            if (part != null)
                RunTool(FindBatchisp(), "-device " + part + " -hardware usb -operation start reset 0", timeout);
        }

        /// <summary>
        /// Runs the BlueCore DFU wizard of the install folder on fwPath. True when it finishes
        /// successfully within seconds.
        /// </summary>
        public static bool UpgradeCSR(string installDir, string fwPath, int seconds)
        {
            return RunTool(Path.Combine(installDir, CSR_DFU_WIZARD), "\"" + fwPath + "\"", seconds * 1000);
        }

        /// <summary>
        /// Resets the CSR chip out of its boot mode with the persistent-store tool.
        /// </summary>
        public static void ExitCSRMode(string installDir, int timeout)
        {
            RunTool(Path.Combine(installDir, CSR_PS_TOOL), "-usb 0 reset", timeout);
        }

        /// <summary>
        /// Merges the host-interface key set to UART into the CSR chip.
        /// </summary>
        public static void SetHostInterfaceToUart(rs232Device device, string installDir, int timeout)
        {
            string psrFile = Path.Combine(Path.GetTempPath(), "aps_host_interface.psr");
            File.WriteAllText(psrFile, "&" + PSKEY_HOST_INTERFACE + " = 0001\r\n");
            RunTool(Path.Combine(installDir, CSR_PS_TOOL), "-usb 0 merge \"" + psrFile + "\"", timeout);
            File.Delete(psrFile);
        }

        /// <summary>
        /// Dumps the CSR persistent store and names the voice-prompt languages listed in its
        /// language key (lines "&KKKK = VVVV VVVV ..."; each word a key of languages).
        /// </summary>
        public static List<string> GetLanguageInfo(rs232Device device, string installDir, int timeout, Dictionary<string, string> languages)
        {
            List<string> names = new List<string>();
            string psrFile = Path.Combine(Path.GetTempPath(), "aps_pskeys.psr");
            if (!RunTool(Path.Combine(installDir, CSR_PS_TOOL), "-usb 0 dump \"" + psrFile + "\"", timeout) || !File.Exists(psrFile))
                return names;
            foreach (string line in File.ReadAllLines(psrFile))
            {
                string[] parts = line.Split('=');
                if ((parts.Length != 2) || (parts[0].Trim().TrimStart('&').ToUpper() != PSKEY_VP_LANGUAGES))
                    continue;
                foreach (string word in parts[1].Split(" \t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                {
                    string language;
                    if (languages.TryGetValue(word.ToUpper(), out language))
                        names.Add(language);
                }
            }
            File.Delete(psrFile);
            return names;
        }

        /// <summary>
        /// True when path is an Intel HEX file: every line a record ":LLAAAATT<data>CC" of
        /// LL data bytes whose bytes sum to 0 modulo 256, ending with an end-of-file record (01).
        /// </summary>
        public static bool HexFileIsValid(string path)
        {
            try
            {
                byte lastType = 0xFF;
                foreach (string rawLine in File.ReadAllLines(path))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0)
                        continue;
                    if (lastType == 0x01 || line[0] != ':' || !IsHex(line.Substring(1)))
                        return false;
                    byte[] record = HexStringToByteArray(line.Substring(1));
                    if (record.Length < 5 || record.Length != record[0] + 5)
                        return false;
                    byte sum = 0;
                    foreach (byte b in record)
                        sum += b;
                    if (sum != 0)
                        return false;
                    lastType = record[3];
                }
                return lastType == 0x01;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
    }
}
