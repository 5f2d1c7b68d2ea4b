using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace TorveFen.Licensing
{
    /// <summary>Live board identity: the serial numbers of connected motion-controller boards,
    /// read WITHOUT opening the board, so it cannot disturb an existing connection.
    ///
    /// PnP (SetupAPI) enumeration is tried first; FTD2XX enumeration is the fallback. Both
    /// passes recover from their own failures; an empty list with &lt;paramref name="reason"/&gt;
    /// non-null means enumeration found nothing or itself failed.</summary>
    public static class BoardIdentity
    {
        // ---------------- FTDI / FTD2XX (fallback) ----------------
        private const uint FT_OK = 0;
        /// <summary>
        /// These DIGCF flags ask SetupAPI for present devices only, across all setup classes.
        /// </summary>
        private const uint DIGCF_PRESENT = 0x02;
        private const uint DIGCF_ALLCLASSES = 0x04;

        /// <summary>
        /// The layout mirrors the native FTD2XX node: fixed 16- and 64-byte ANSI buffers, so field
        /// order and sizes must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct FT_DEVICE_LIST_INFO_NODE
        {
            public uint Flags;
            public uint Type;
            public uint ID;
            public uint LocId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string SerialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string Description;
            public IntPtr ftHandle;
        }

        [DllImport("FTD2XX.dll")]
        private static extern uint FT_CreateDeviceInfoList(ref uint numDevs);
        [DllImport("FTD2XX.dll")]
        private static extern uint FT_GetDeviceInfoList(
            [In, Out] FT_DEVICE_LIST_INFO_NODE[] devs, ref uint numDevs);

        /// <summary>The serials of every connected board. PnP enumeration first; if it finds
        /// nothing, FTD2XX enumeration.</summary>
        /// <param name="reason">why nothing was found, or null when serials were found.</param>
        public static List<string> GetConnectedBoardSerials(out string reason)
        {
            string pnpReason;
            List<string> pnp = GetSerialsFromPnP(out pnpReason);
            // PnP serials win outright. FTD2XX is only consulted when PnP found nothing, whatever
            // the reason.
            if (pnp.Count > 0)
            {
                reason = null;
                return pnp;
            }

            string d2xxReason;
            List<string> d2xx = GetSerialsFromD2xx(out d2xxReason);
            // When FTD2XX succeeded with no boards, the PnP reason is kept because it says why
            // nothing was found. Otherwise the FTD2XX reason, null or not, is returned.
            if (d2xx.Count == 0 && d2xxReason == null)
            {
                // Neither path failed and neither found a board: report the PnP reason.
                reason = pnpReason;
            }
            else
            {
                reason = d2xxReason;
            }
            return d2xx;
        }

        /// <summary>FTD2XX enumeration of connected FTDI-enumerated KFLOP-family boards.
        /// Filters on name (KFLOP/KMotion/Dynomotion), not serial shape.</summary>
        private static List<string> GetSerialsFromD2xx(out string reason)
        {
            reason = null;
            List<string> found = new List<string>();
            try
            {
                uint n = 0;
                uint st = FT_CreateDeviceInfoList(ref n);
                if (st != FT_OK) { reason = "FT_CreateDeviceInfoList failed (status " + st + ")"; return found; }
                // Zero devices is a success with no reason, which lets the caller report the PnP
                // reason instead.
                if (n == 0) return found; // no FTDI devices at all — clean "not connected"

                FT_DEVICE_LIST_INFO_NODE[] nodes = new FT_DEVICE_LIST_INFO_NODE[n];
                // n is passed by reference and may be updated by the call, so the loop below uses
                // the value returned rather than the array length.
                st = FT_GetDeviceInfoList(nodes, ref n);
                if (st != FT_OK) { reason = "FT_GetDeviceInfoList failed (status " + st + ")"; return found; }

                for (int i = 0; i < n; i++)
                {
                    string desc = nodes[i].Description ?? "", sn = (nodes[i].SerialNumber ?? "").Trim();
                    // The description is the node gate, not the serial shape.
                    if (desc.IndexOf("KFLOP", StringComparison.OrdinalIgnoreCase) >= 0
                        || desc.IndexOf("KMotion", StringComparison.OrdinalIgnoreCase) >= 0
                        || desc.IndexOf("Dynomotion", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Serials that are empty after trimming are skipped, and a serial seen
                        // twice is added only once.
                        if (sn.Length > 0 && !found.Contains(sn)) found.Add(sn);
                    }
                }
                return found;
            }
            catch (DllNotFoundException)
            {
                reason = "FTD2XX.dll not present (FTDI driver not installed)";
                return found;
            }
            catch (EntryPointNotFoundException ex)
            {
                reason = "FTD2XX.dll entry point missing: " + ex.Message;
                return found;
            }
            catch (BadImageFormatException)
            {
                reason = "FTD2XX.dll wrong bitness for this process";
                return found;
            }
            catch (Exception ex)
            {
                reason = "FTDI enumeration failed: " + ex.GetType().Name + " " + ex.Message;
                return found;
            }
        }

        // ---------------- Win32 SetupAPI (PnP) ----------------
        private static readonly IntPtr INVALID_HANDLE = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, string enumerator,
            IntPtr hwndParent, uint flags);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr devInfoSet, uint index, ref SP_DEVINFO_DATA devInfo);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceIdW(IntPtr devInfoSet, ref SP_DEVINFO_DATA devInfo,
            StringBuilder instanceId, int size, out int required);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr devInfoSet);

        /// <summary>PnP enumeration of present devices under the "USB" enumerator (all classes).
        /// Parses each device-instance ID
        /// <c>USB\VID_XXXX&amp;PID_YYYY&amp;REV_ZZZZ\&lt;serial&gt;</c> via
        /// <see cref="TryParseUsbInstanceId"/> and keeps every instance that
        /// <see cref="IsDynomotion"/> accepts.
        /// Returns serials in enumeration order, de-duplicated.</summary>
        private static List<string> GetSerialsFromPnP(out string reason)
        {
            reason = null;
            List<string> found = new List<string>();
            IntPtr h = INVALID_HANDLE;
            try
            {
                h = SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero,
                                         DIGCF_PRESENT | DIGCF_ALLCLASSES);
                // Both -1 and zero are treated as failure, and the finally block guards its
                // cleanup with the same two tests.
                if (h == INVALID_HANDLE || h == IntPtr.Zero)
                {
                    reason = "SetupDiGetClassDevs failed (error " + Marshal.GetLastWin32Error() + ")";
                    return found;
                }
                SP_DEVINFO_DATA spd = new SP_DEVINFO_DATA();
                // SetupAPI requires cbSize to be set to the struct's size, which differs between
                // 32- and 64-bit processes, or enumeration fails.
                spd.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                StringBuilder sb = new StringBuilder(512);
                // The loop ends when SetupDiEnumDeviceInfo returns false past the last index.
                for (uint i = 0; SetupDiEnumDeviceInfo(h, i, ref spd); i++)
                {
                    // The buffer is reused across devices and cleared here. An ID too long for its
                    // capacity fails the call and that device is skipped.
                    sb.Length = 0;
                    int req;
                    if (!SetupDiGetDeviceInstanceIdW(h, ref spd, sb, sb.Capacity, out req)) continue;
                    string hardwareId, serial;
                    if (!TryParseUsbInstanceId(sb.ToString(), out hardwareId, out serial)) continue;
                    if (!IsDynomotion(hardwareId, serial)) continue;
                    if (!found.Contains(serial)) found.Add(serial);
                }
                // An empty result always carries a reason, even when enumeration itself succeeded.
                if (found.Count == 0) reason = "no Dynomotion USB device is present";
                return found;
            }
            catch (DllNotFoundException) { reason = "setupapi.dll unavailable"; return found; }
            catch (EntryPointNotFoundException ex) { reason = "setupapi entry point missing: " + ex.Message; return found; }
            catch (Exception ex) { reason = "device enumeration failed: " + ex.GetType().Name + " " + ex.Message; return found; }
            finally { try { if (h != INVALID_HANDLE && h != IntPtr.Zero) SetupDiDestroyDeviceInfoList(h); } catch { } }
        }

        /// <summary>Pure, testable parser for the USB device-instance ID shape
        ///     USB\VID_XXXX&amp;PID_YYYY&amp;REV_ZZZZ\&lt;serial&gt;
        /// Returns the middle segment as the hardware ID and the third segment as the serial —
        /// but only when that segment carries no "&amp;" of its own (a composite-child
        /// instance form is not a serial and is rejected here).</summary>
        public static bool TryParseUsbInstanceId(string instanceId, out string hardwareId, out string serial)
        {
            hardwareId = null; serial = null;
            if (string.IsNullOrEmpty(instanceId)) return false;
            string[] segs = instanceId.Split('\\');
            // Fewer than three backslash segments cannot hold a serial. Segments after the third
            // are ignored.
            if (segs.Length < 3) return false;
            string hw = segs[1].Trim(), ser = segs[2].Trim();
            if (hw.Length == 0 || ser.Length == 0) return false;
            // For example, "USB\VID_1&PID_2\5&1A2B&0&1" is rejected, while
            // "USB\VID_1&PID_2\ABC123" gives the serial "ABC123".
            if (ser.IndexOf('&') >= 0) return false; // composite-child instance, not a bare serial
            hardwareId = hw; serial = ser; return true;
        }

        /// <summary>True when the device's DeviceDesc or Mfg under
        /// HKLM\SYSTEM\CurrentControlSet\Enum\USB\&lt;hardwareId&gt;\&lt;serial&gt; names KFLOP,
        /// KMotion, Kogna or Dynomotion.</summary>
        private static bool IsDynomotion(string hardwareId, string serial)
        {
            try
            {
                // The registry path is built from the parsed segments. A missing key, or any read
                // error, counts as not a board.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    "SYSTEM\\CurrentControlSet\\Enum\\USB\\" + hardwareId + "\\" + serial))
                {
                    if (k == null) return false;
                    string desc = k.GetValue("DeviceDesc") as string ?? "";
                    string mfg = k.GetValue("Mfg") as string ?? "";
                    // DeviceDesc and Mfg are joined so a match in either one is enough.
                    string blob = desc + " " + mfg;
                    return blob.IndexOf("KFLOP", StringComparison.OrdinalIgnoreCase) >= 0
                        || blob.IndexOf("KMotion", StringComparison.OrdinalIgnoreCase) >= 0
                        || blob.IndexOf("Kogna", StringComparison.OrdinalIgnoreCase) >= 0
                        || blob.IndexOf("Dynomotion", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { return false; }
        }

        /// <summary>A board id at or above 0xFF000000 carries a Kogna serial in its low 24 bits;
        /// any other id yields no serial.</summary>
        public static bool TryDecodeKognaSerial(int boardId, out string serial)
        {
            // Casting to uint makes the top-byte test unsigned. As an int, these ids are negative.
            uint id = (uint)boardId;
            if (id >= 0xFF000000u)
            {
                // The low 24 bits, from 0 to 16,777,215, are used. For example, id 0xFF000123
                // gives "KOGNA-291".
                serial = "KOGNA-" + (id & 0x00FFFFFFu).ToString(CultureInfo.InvariantCulture);
                return true;
            }
            serial = null;
            return false;
        }
    }
}
