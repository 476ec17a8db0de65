/*
 * Ejects a lone USB SD-card drive and then has a helper executable remove the matching USB hub.
 * EjectSDCard uses WMI through GetDriverInfoList to find disks and their drive letters, opens the
 * volume with Create_EjectUSBHandle, and hands the handle to DeviceEject, which locks, dismounts,
 * allows removal and ejects it with DeviceIoControl before closing it. getTargetDeviceInfoList
 * flattens WMI hub objects into name/value pairs so the hub can be matched by a name string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace UwfChangeTool.Services
{
    internal class DriveEject
    {
        // CreateFile constants
        private const int FILE_SHARE_READ = 0x00000001;
        private const int FILE_SHARE_WRITE = 0x00000002;

        // Removable drive control constants
        private const int FSCTL_DISMOUNT_VOLUME = 0x00090020;
        private const int FSCTL_LOCK_VOLUME = 0x00090018;
        private const uint GENERIC_READ = 0x8000_0000;
        private const uint GENERIC_WRITE = 0x4000_0000;
        private const int IOCTL_STORAGE_EJECT_MEDIA = 0x2d4808;
        private const int IOCTL_STORAGE_MEDIA_REMOVAL = 0x002d4804;

        /// <summary>
        /// One name/value pair from a WMI object; value is always text, with a null property stored
        /// as the string "null".
        /// </summary>
        public struct DeviceInfo
        {
            public string PropertyName;
            public string value;
        }
        /// <summary>
        /// Summary of one Win32_DiskDrive instance; driveLetter stays null when no logical disk is
        /// associated with it.
        /// </summary>
        public struct DriverInfo
        {
            public string deviceID;
            public string model;
            public string driveLetter;
            public string manufacturer;
            public string InterfaceType;
        }

        /// <summary>
        /// Only the first character is used, so "E", "E:" and "E:\" all open \\.\E:; an empty
        /// string throws. The returned handle is closed by DeviceEject.
        /// </summary>
        public static IntPtr Create_EjectUSBHandle(string driveLetter)
        {
            return NativeMethods.CreateFile(@"\\.\" + driveLetter[0] + @":", GENERIC_READ | GENERIC_WRITE, (FILE_SHARE_READ | FILE_SHARE_WRITE), IntPtr.Zero, (FILE_SHARE_READ | FILE_SHARE_WRITE), 0, IntPtr.Zero);
        }

        /// <summary>
        /// Eject Volume.
        /// </summary>
        public static bool DeviceEject(IntPtr eject_handle)
        {
            // Each step runs only if the one before succeeded: a failed lock or dismount skips the
            // eject and returns false. The removal-permission result is not used; only the eject
            // result decides success.
            bool result = false;
            if (LockVolume(eject_handle))
            {
                if (DismountVolume(eject_handle))
                {
                    PreventRemovalOfVolume(eject_handle, false);
                    result = AutoEjectVolume(eject_handle);
                }
            }
            // The handle is closed on every path, so callers must open a new one for each call.
            NativeMethods.CloseHandle(eject_handle);

            return result;
        }

        public static void EjectSDCard()
        {

            List<DriverInfo> driverList = GetDriverInfoList();

            bool sdCardExistFlag = driverList.Where(x => x.InterfaceType == "USB")?.Where(x=>x.model.Contains("SD")).Any() ?? false;
            int usbTypeObjCount = driverList.Where(x => x.InterfaceType == "USB")?.Count() ?? 0;
            // Ejection proceeds only when exactly one disk reports InterfaceType "USB" and its
            // model contains "SD" (case-sensitive); for example an SD reader plus a USB stick
            // gives a count of 2 and nothing happens.
            int sdCardCount = 1;
            string sdcardConnectionPortName = "Genesys Logic USB2.0 Card Reader";
            if ((sdCardCount == usbTypeObjCount) && sdCardExistFlag)
            {
                // The SD drive letter comes from GetDriverInfoList; a disk with no mounted
                // partition leaves it null and nothing is ejected.
                if (driverList.Where(x => x.InterfaceType == "USB").Where(x => x.model.Contains("SD")).ToList()[0].driveLetter is string sdDriveLetter && DeviceEject(Create_EjectUSBHandle(sdDriveLetter)))
                {
                    // The hub is found by a property containing the reader's name; if no hub
                    // matches after a successful eject, the helper is not run.
                    string targetConnectPort = getTargetDeviceInfoList("Win32_USBHub").Where(x => x.Any(i => i.value.Contains(sdcardConnectionPortName))).FirstOrDefault()?.Where(x => x.PropertyName == "DeviceID").Select(x => x.value).FirstOrDefault();
                    if (targetConnectPort == null) return;
                    // The DeviceID gets a leading "@" and is passed to the helper, giving the
                    // arguments "remove @" followed by the hub DeviceID.
                    targetConnectPort = "@" + targetConnectPort;
                    string appFilepath = System.Windows.Forms.Application.ExecutablePath;
                    // The helper is looked up in the application's own folder: with the app at
                    // D:\Tool\App.exe the path becomes D:\Tool\DevCtrl.exe.
                    string exeFilepath = appFilepath.Substring(0, appFilepath.LastIndexOf(@"\",StringComparison.OrdinalIgnoreCase)) + @"\DevCtrl.exe";

                    System.Diagnostics.Process p = new System.Diagnostics.Process();
                    p.StartInfo.FileName = exeFilepath;
                    p.StartInfo.Arguments = "remove " + targetConnectPort;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.Verb = "RunAs";

                    // Start throws if the helper file is missing; WaitForExit blocks the calling
                    // thread until the helper finishes.
                    p.Start();
                    p.WaitForExit();
                    p.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs one WMI query for all disk drives, then association queries per disk to go from
        /// drive to partitions to logical disks.
        /// </summary>
        public static List<DriverInfo> GetDriverInfoList()
        {
            List<DriverInfo> driverInfoList = new List<DriverInfo>();

            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");

            foreach (ManagementObject obj in searcher.Get())
            {
                DriverInfo driver = default(DriverInfo);
                driver.deviceID = (string)obj.GetPropertyValue("DeviceID");
                // These properties are read with ToString, so a disk reporting null for any of
                // them throws NullReferenceException.
                driver.manufacturer = obj["Manufacturer"].ToString();
                driver.model = obj["Model"].ToString();
                driver.InterfaceType = obj["InterfaceType"].ToString();

                // findOut driver letter
                foreach (ManagementObject partition in new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + obj.Properties["DeviceID"].Value?.ToString() + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition").Get())
                {
                    foreach (ManagementObject disk in new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"]?.ToString() + "'} WHERE AssocClass = Win32_LogicalDiskToPartition").Get())
                    {
                        // Each logical disk overwrites the previous one, so a disk with several
                        // volumes keeps only the last Name seen, such as "F:".
                        driver.driveLetter = (string)disk["Name"];
                    }
                }
                // Disks with no partitions are still added, with driveLetter left null.
                driverInfoList.Add(driver);
            }

            return driverInfoList;
        }

        // Automaticly Ejection.
        private static bool AutoEjectVolume(IntPtr handle)
        {
            uint bytesReturned;

            // Issued last in DeviceEject, after lock and dismount; no input or output buffers are
            // passed.
            return NativeMethods.DeviceIoControl(handle, IOCTL_STORAGE_EJECT_MEDIA, IntPtr.Zero, 0, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);
        }

        /// <summary>
        /// Dismounts the volume.卸載卷
        /// </summary>
        private static bool DismountVolume(IntPtr handle)
        {
            uint bytesReturned;

            // Called only after LockVolume succeeded on the same handle.
            return NativeMethods.DeviceIoControl(handle, FSCTL_DISMOUNT_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);
        }

        /// <summary> 
        ///  Get Target Device Information.
        /// </summary>
        private static List<List<DeviceInfo>> getTargetDeviceInfoList(string target)
        {
            // target is used as a WMI class name, such as "Win32_USBHub", and every instance of
            // that class is selected.
            ManagementObjectSearcher ms = new ManagementObjectSearcher(new SelectQuery(target));
            ManagementObjectCollection objc = ms.Get();
            List<List<DeviceInfo>> ret = new List<List<DeviceInfo>>();

            foreach (var o in objc)
            {
                List<DeviceInfo> device = new List<DeviceInfo>();

                foreach (var item in o.Properties)
                {
                    // Properties, system properties and qualifiers are appended in that order into
                    // one list per instance, so a name can appear more than once and lookups such
                    // as the DeviceID search in EjectSDCard take the first match.
                    device.Add(setTupleValue(item.Name, item.Value));
                }
                foreach (var item in o.SystemProperties)
                {
                    device.Add(setTupleValue(item.Name, item.Value));
                }
                foreach (var item in o.Qualifiers)
                {
                    device.Add(setTupleValue(item.Name, item.Value));
                }
                ret.Add(device);
            }

            // 需要釋放物件
            ms.Dispose();
            // Every value has already been turned into a string, so callers never touch live WMI
            // objects.
            return ret;
        }

        /// <summary> 
        ///  Lock Volume.
        /// </summary>
        /// <returns> 
        ///  true：Success，false：No success！
        /// </returns>
        private static bool LockVolume(IntPtr lock_volume_handle)
        {
            uint bytesReturned;

            bool is_success = false;
            // Tries the lock ten times and sleeps 500 ms after every attempt, success or not, so
            // the call always takes about five seconds; it returns true if any attempt succeeded.
            for (int i = 0; i < 10; i++)
            {

                if (NativeMethods.DeviceIoControl(lock_volume_handle,
                                                FSCTL_LOCK_VOLUME,
                                                IntPtr.Zero,
                                                0,
                                                IntPtr.Zero,
                                                0,
                                                out bytesReturned,
                                                IntPtr.Zero)
                )
                {
                    is_success = true;
                }

                System.Threading.Thread.Sleep(500);

            }
            return is_success;
        }

        /// <summary>
        /// Prevents the media.
        /// </summary>
        private static bool PreventRemovalOfVolume(IntPtr handle, bool prevent)
        {
            // The single byte is the flag the IOCTL reads: 1 prevents removal, 0 allows it;
            // DeviceEject passes false to allow removal before ejecting.
            byte[] buf = new byte[1];
            buf[0] = prevent ? (byte)1 : (byte)0;

            uint bytesReturned;

            return NativeMethods.DeviceIoControl(handle, IOCTL_STORAGE_MEDIA_REMOVAL, buf, 1, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);
        }

        // Set Device Information
        private static DeviceInfo setTupleValue(string name, object value)
        {
            DeviceInfo deviceInfo = new DeviceInfo();
            deviceInfo.PropertyName = name;
            // Null becomes the text "null" so the Contains calls on value in EjectSDCard do not
            // throw.
            deviceInfo.value = (value == null) ? "null" : value.ToString();
            return deviceInfo;
        }
    }
}
