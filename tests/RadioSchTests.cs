/*
 * Writes made-up USB serial devices into HKEY_LOCAL_MACHINE, runs RadioSch.GetUsbDevice, and
 * checks how ports are grouped under each radio's serial; the finally block removes each key and
 * value the test added, and the test needs write access to those registry paths.
 */
using System.Linq;
using Microsoft.Win32;
using TimeAdjustTool;
using Xunit;

namespace TimeAdjustTool.Tests
{
    public class RadioSchTests
    {
        const string Usb = @"SYSTEM\CurrentControlSet\Enum\USB\";
        const string SerialComm = @"HARDWARE\DEVICEMAP\SERIALCOMM";
        static readonly string[] VidPids = { "VID_10C4&PID_EA60", "VID_7E57&PID_0002", "VID_7E57&PID_0002&MI_00", "VID_7E57&PID_0002&MI_02" };

        /// <summary>
        /// PortName under Device Parameters gives the instance its port; only a present port also
        /// gets a SERIALCOMM value, which the test relies on to tell present ports from absent
        /// ones.
        /// </summary>
        static void AddPort(string instance, string port, bool present)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Usb + instance + @"\Device Parameters"))
            {
                key.SetValue("PortName", port);
            }
            if (present)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(SerialComm))
                {
                    key.SetValue(@"\Device\Test" + port, port);
                }
            }
        }

        [Fact]
        public void ListsPresentPortsUnderTheRadiosSerialWithSpaces()
        {
            AddPort(@"VID_10C4&PID_EA60\IC-7300_02012345_A", "COM91", true);
            // This parent entry has only a ParentIdPrefix; the MI_00 and MI_02 instances below
            // start with that prefix, and the test expects both of their ports under the parent's
            // serial, with underscores shown as spaces.
            using (var key = Registry.LocalMachine.CreateSubKey(Usb + @"VID_7E57&PID_0002\IC-705_12345678"))
            {
                key.SetValue("ParentIdPrefix", "7&2b4ec6d&0");
            }
            AddPort(@"VID_7E57&PID_0002&MI_00\7&2b4ec6d&0&0000", "COM92", true);
            AddPort(@"VID_7E57&PID_0002&MI_02\7&2b4ec6d&0&0002", "COM93", true);
            // COM94 gets no SERIALCOMM value, so it must be left out of the result.
            AddPort(@"VID_10C4&PID_EA60\IC-9700_12001234", "COM94", false);
            try
            {
                RadioSch.GetUsbDevice(out var info);

                // Mono's registry keeps key names in lower case; Windows keeps their case.
                var single = Assert.Single(info, d => d.comData.Any(p => p.portNumber == 91));
                var port = Assert.Single(single.comData);
                Assert.Equal("IC-7300 02012345 A", port.serial.ToUpperInvariant());

                var composite = Assert.Single(info, d => d.comData.Any(p => p.portNumber == 92));
                Assert.Equal(new[] { 92, 93 }, composite.comData.Select(p => p.portNumber).OrderBy(n => n));
                Assert.All(composite.comData, p => Assert.Equal("IC-705 12345678", p.serial.ToUpperInvariant()));

                Assert.DoesNotContain(info.SelectMany(d => d.comData), p => p.portNumber == 94);
            }
            finally
            {
                foreach (var vidPid in VidPids)
                {
                    // Passing false keeps DeleteSubKeyTree from throwing when a key is missing.
                    Registry.LocalMachine.DeleteSubKeyTree(Usb + vidPid, false);
                }
                using (var key = Registry.LocalMachine.OpenSubKey(SerialComm, true))
                {
                    // COM94 is not listed because it never got a SERIALCOMM value.
                    foreach (var port in new[] { "COM91", "COM92", "COM93" })
                    {
                        key.DeleteValue(@"\Device\Test" + port, false);
                    }
                }
            }
        }
    }
}
