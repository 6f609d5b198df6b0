using System.Linq;
using Microsoft.Win32;
using TimeAdjustTool;
using Xunit;

namespace TimeAdjustTool.Tests
{
    public class RadioSchTests
    {
        const string Usb = @"SYSTEM\CurrentControlSet\Enum\USB\VID_7E57&PID_0001";
        const string SerialComm = @"HARDWARE\DEVICEMAP\SERIALCOMM";

        [Fact]
        public void ListsOnlyTheRadiosWhosePortIsPresent()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Usb + @"\IC-705 12345678\Device Parameters"))
            {
                key.SetValue("PortName", "COM91");
            }
            using (var key = Registry.LocalMachine.CreateSubKey(Usb + @"\IC-7300 02001234\Device Parameters"))
            {
                key.SetValue("PortName", "COM92");
            }
            using (var key = Registry.LocalMachine.CreateSubKey(SerialComm))
            {
                key.SetValue(@"\Device\TestSerial91", "COM91");
            }
            try
            {
                RadioSch.GetUsbDevice(out var info);

                // Mono's registry keeps key names in lower case; Windows keeps their case.
                var ports = info.SelectMany(d => d.comData).ToList();
                var port = Assert.Single(ports, p => p.serial.ToUpperInvariant() == "IC-705 12345678");
                Assert.Equal(91, port.portNumber);
                Assert.DoesNotContain(ports, p => p.serial.ToUpperInvariant() == "IC-7300 02001234");
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Usb, false);
                using (var key = Registry.LocalMachine.OpenSubKey(SerialComm, true))
                {
                    key.DeleteValue(@"\Device\TestSerial91", false);
                }
            }
        }
    }
}
