/*
 * Finds USB serial ports that are present now and groups them by the serial number of their USB
 * device. GetUsbDevice first collects the active port names from the SERIALCOMM device map. It
 * then walks each instance under Enum\USB and keeps those whose Device Parameters PortName is
 * active and of the form COMn. GetSerial takes the serial from the instance name or, for an
 * interface of a composite device, from the parent instance whose ParentIdPrefix matches. OpenKey
 * turns a missing or unreadable key into null, so such entries are just skipped.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace TimeAdjustTool
{
    /// <summary>
    /// USB シリアルポートの無線機を検索する
    /// </summary>
    public static class RadioSch
    {
        /// <summary>
        /// USB デバイス(無線機)ごとの情報
        /// </summary>
        public class UsbDevice
        {
            /// <summary>
            /// 接続中のシリアルポート
            /// </summary>
            public List<ComData> comData = new List<ComData>();
        }

        /// <summary>
        /// シリアルポートの情報
        /// </summary>
        public class ComData
        {
            /// <summary>
            /// USB デバイスのシリアル番号("IC-705 12345678" など)
            /// </summary>
            public string serial;

            /// <summary>
            /// COM ポート番号
            /// </summary>
            public int portNumber;
        }

        private const string USB_ENUM_KEY = @"SYSTEM\CurrentControlSet\Enum\USB";
        private const string SERIALCOMM_KEY = @"HARDWARE\DEVICEMAP\SERIALCOMM";

        /// <summary>
        /// 接続中の USB シリアルポートを取得する
        /// </summary>
        /// <param name="info">USB デバイスの一覧(見つからなければ空)</param>
        public static void GetUsbDevice(out List<UsbDevice> info)
        {
            // info is never null; it stays empty when either root key cannot be opened.
            info = new List<UsbDevice>();

            // 現在存在するポート
            var presentPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var comm = OpenKey(Registry.LocalMachine, SERIALCOMM_KEY))
            {
                if (comm == null)
                {
                    return;
                }
                foreach (var name in comm.GetValueNames())
                {
                    // Values that are not strings are skipped, and the set ignores case, so "com3"
                    // matches "COM3".
                    if (comm.GetValue(name) is string port)
                    {
                        presentPorts.Add(port);
                    }
                }
            }

            // USB デバイスのインスタンス名がシリアル番号(空白は '_' になる)、Device Parameters の PortName が COMn。
            // 複合デバイスのポートは VID&PID&MI_nn の下にあり、シリアル番号は親デバイスにある
            var devices = new Dictionary<string, UsbDevice>(StringComparer.OrdinalIgnoreCase);
            using (var usb = OpenKey(Registry.LocalMachine, USB_ENUM_KEY))
            {
                if (usb == null)
                {
                    return;
                }
                foreach (var vidPid in usb.GetSubKeyNames())
                {
                    using (var vidPidKey = OpenKey(usb, vidPid))
                    {
                        // A vendor/product key that cannot be opened contributes no instances.
                        foreach (var instance in vidPidKey?.GetSubKeyNames() ?? new string[0])
                        {
                            using (var param = OpenKey(vidPidKey, instance + @"\Device Parameters"))
                            {
                                var portName = param?.GetValue("PortName") as string;
                                // A port is kept only if it is also listed in SERIALCOMM and its
                                // number parses: "COM12" gives 12, while a name such as "COMx" is
                                // skipped.
                                if ((portName != null) && presentPorts.Contains(portName)
                                    && portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                                    && int.TryParse(portName.Substring(3), out int portNumber)
                                    && (GetSerial(usb, vidPid, instance) is string serial))
                                {
                                    // 同じ無線機のポートは 1 つの UsbDevice にまとめる
                                    if (!devices.TryGetValue(serial, out var device))
                                    {
                                        device = new UsbDevice();
                                        devices.Add(serial, device);
                                        info.Add(device);
                                    }
                                    // A radio that exposes several ports gets one ComData per
                                    // port, each carrying the same serial.
                                    device.comData.Add(new ComData { serial = serial, portNumber = portNumber });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ポートのインスタンス名から USB デバイスのシリアル番号を求める。見つからなければ null
        /// </summary>
        private static string GetSerial(RegistryKey usb, string vidPid, string instance)
        {
            // For a key such as VID_xxxx&PID_yyyy&MI_00, the parent key is VID_xxxx&PID_yyyy; a
            // key without "&MI_" is treated as a plain device.
            var mi = vidPid.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase);
            if (mi < 0)
            {
                // The underscores in the instance name are turned back into spaces, so ABC_123
                // gives ABC 123.
                return instance.Replace('_', ' ');
            }

            // 複合デバイスのインターフェース: インスタンス名は親デバイスの ParentIdPrefix で始まる
            using (var parent = OpenKey(usb, vidPid.Substring(0, mi)))
            {
                foreach (var serial in parent?.GetSubKeyNames() ?? new string[0])
                {
                    using (var serialKey = OpenKey(parent, serial))
                    {
                        if ((serialKey?.GetValue("ParentIdPrefix") is string prefix)
                            && instance.StartsWith(prefix + "&", StringComparison.OrdinalIgnoreCase))
                        {
                            return serial.Replace('_', ' ');
                        }
                    }
                }
            }
            // With no matching parent the result is null, and the caller skips the port.
            return null;
        }

        /// <summary>
        /// キーを開く。存在しない・読めない場合は null
        /// </summary>
        private static RegistryKey OpenKey(RegistryKey parent, string name)
        {
            try
            {
                // OpenSubKey gives null for a missing key, and exceptions such as denied access
                // are turned into null as well.
                return parent.OpenSubKey(name);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
