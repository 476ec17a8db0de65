/*
 * Declares P/Invoke entry points: kernel32 calls for opening a file or device, sending it control
 * codes and closing its handle, plus UwfControl.dll exports for filter, volume, HORM, optimize and
 * restart operations, each returning bool.
 */
using System;
using System.Runtime.InteropServices;

namespace UwfChangeTool.Services
{
    /// <summary>
    /// Platform calls into Windows and into the device's UWF control library.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// A bare file name, so the loader searches its standard paths on first call; a missing
        /// library surfaces then as DllNotFoundException, not at startup.
        /// </summary>
        private const string UwfControlDll = "UwfControl.dll";

        #region kernel32

        /// <summary>
        /// Failure returns INVALID_HANDLE_VALUE (-1), not zero; SetLastError lets
        /// Marshal.GetLastWin32Error read the cause, and each handle must be released with
        /// CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// Same call, but a managed byte array can serve as the input buffer instead of unmanaged
        /// memory.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, byte[] lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        #endregion kernel32

        #region UWF control library

        /// <summary>
        /// These imports omit SetLastError, so GetLastWin32Error holds no reliable code after them;
        /// bool results use default four-byte BOOL marshaling, where any nonzero value is true.
        /// </summary>
        [DllImport(UwfControlDll, CharSet = CharSet.Unicode)]
        internal static extern bool UwfGetCurrentFilter();

        [DllImport(UwfControlDll, CharSet = CharSet.Unicode)]
        internal static extern bool UwfGetNextFilter();

        /// <summary>
        /// The ref bool is marshaled in and out as a four-byte BOOL; driveLetter goes as a UTF-16
        /// string.
        /// </summary>
        [DllImport(UwfControlDll, CharSet = CharSet.Unicode)]
        internal static extern bool UwfGetNextVolume(string driveLetter, ref bool isProtected);

        [DllImport(UwfControlDll, CharSet = CharSet.Unicode)]
        internal static extern bool UwfEnableFilter();

        [DllImport(UwfControlDll, CharSet = CharSet.Unicode)]
        internal static extern bool UwfDisableFilter();

        [DllImport(UwfControlDll, CharSet = CharSet.Unicode)]
        internal static extern bool UwfProtectVolume(string driveLetter);

        [DllImport(UwfControlDll, CharSet = CharSet.Unicode)]
        internal static extern bool UwfUnprotectVolume(string driveLetter);

        [DllImport(UwfControlDll, CharSet = CharSet.Unicode)]
        internal static extern bool UwfProtectAllVolumes();

        [DllImport(UwfControlDll, CharSet = CharSet.Unicode)]
        internal static extern bool UwfUnprotectAllVolumes();

        [DllImport(UwfControlDll, CharSet = CharSet.Unicode)]
        internal static extern bool UwfGetHorm();

        [DllImport(UwfControlDll, CharSet = CharSet.Unicode)]
        internal static extern bool UwfEnableHorm();

        [DllImport(UwfControlDll, CharSet = CharSet.Unicode)]
        internal static extern bool UwfDisableHorm();

        [DllImport(UwfControlDll, CharSet = CharSet.Unicode)]
        internal static extern bool UwfOptimizeSystem();

        [DllImport(UwfControlDll, CharSet = CharSet.Unicode)]
        internal static extern bool UwfRestartSystem();

        #endregion UWF control library
    }
}
