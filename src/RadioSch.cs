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
        /// USB デバイス(VID&amp;PID)ごとの情報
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
                    if (comm.GetValue(name) is string port)
                    {
                        presentPorts.Add(port);
                    }
                }
            }

            // USB デバイスのインスタンス名がシリアル番号、Device Parameters の PortName が COMn
            using (var usb = OpenKey(Registry.LocalMachine, USB_ENUM_KEY))
            {
                if (usb == null)
                {
                    return;
                }
                foreach (var vidPid in usb.GetSubKeyNames())
                {
                    var device = new UsbDevice();
                    using (var vidPidKey = OpenKey(usb, vidPid))
                    {
                        foreach (var serial in vidPidKey?.GetSubKeyNames() ?? new string[0])
                        {
                            using (var param = OpenKey(vidPidKey, serial + @"\Device Parameters"))
                            {
                                var portName = param?.GetValue("PortName") as string;
                                if ((portName != null) && presentPorts.Contains(portName)
                                    && portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                                    && int.TryParse(portName.Substring(3), out int portNumber))
                                {
                                    device.comData.Add(new ComData { serial = serial, portNumber = portNumber });
                                }
                            }
                        }
                    }
                    if (device.comData.Count > 0)
                    {
                        info.Add(device);
                    }
                }
            }
        }

        /// <summary>
        /// キーを開く。存在しない・読めない場合は null
        /// </summary>
        private static RegistryKey OpenKey(RegistryKey parent, string name)
        {
            try
            {
                return parent.OpenSubKey(name);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
