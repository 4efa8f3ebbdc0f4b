using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Coruscant_FW_Update
{
    /// <summary>
    /// Wrapper for XLIAPApi.dll, all calls are stdcall.
    /// </summary>
    public static class XLIAPApi
    {
        /// <summary>
        /// Every import below is resolved from this DLL through the normal DLL search path, such as
        /// the executable's folder.
        /// </summary>
        private const string _dll = "XLIAPApi.dll";

        // ---------- demo/application ----------

        /// <summary>
        /// Scan all runtime devices.
        /// </summary>
        [DllImport(_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int ScanRunDevices();

        /// <summary>
        /// Copies the firmware string of device "idx" into "version".
        /// Caller provides a buffer of at least version_len elements.
        /// </summary>
        [DllImport(
            _dll,
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Ansi)]
        public static extern int GetDeviceFwVersion(
            int idx,
            [Out, MarshalAs(UnmanagedType.LPStr)]
            StringBuilder version,
            int version_len);
        // helper wrapper so callers don’t have to deal with SB’s quirks
        public static string GetFwVersion(int idx)
        {
            // Buffer capacity and version_len must stay equal. A nonzero return code is treated as
            // failure and turned into an exception.
            var sb = new StringBuilder(16);
            int rc = GetDeviceFwVersion(idx, sb, 16);
            if (rc != 0)
                throw new InvalidOperationException($"GetFwVersion err {rc}");
            return sb.ToString();
        }
        /// <summary>
        /// Puts device idx into IAP / pre-boot mode so firmware can be upgraded.
        /// </summary>
        [DllImport(_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int EnterIAPMode(int idx);

        /// <summary>
        /// Scan devices in pre-boot / IAP mode.
        /// </summary>
        [DllImport(_dll, CallingConvention = CallingConvention.StdCall)]
        public static extern int ScanIAPDevices();

        /// <summary>
        /// Progress callback passed to DeviceFwUpgrade().
        /// </summary>
        public delegate void ProgressCallback(int percent);

        /// <summary>
        /// Upgrade firmware of device "idx" with the given BIN file.
        /// cb may be null if you don’t need progress.
        /// </summary>
        [DllImport(
            _dll,
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Ansi)]
        public static extern int DeviceFwUpgrade(
            int idx,
            [MarshalAs(UnmanagedType.LPStr)]
            string fwFileName,
            ProgressCallback cb);
    }

}
