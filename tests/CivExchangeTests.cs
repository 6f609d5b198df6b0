/*
 * Exercises the CI-V exchange without hardware: each test builds a CivCommand, lets a FakeRadio
 * take over its send delegate, then calls the static Command methods and checks both the Response
 * they return and the exact frames the fake recorded in Sent. The IC705 model supplies the date
 * and time command prefixes, which tests seed into the fake with Store before reading or writing
 * them. The last test opens only a SerialPortManager.
 */
using System;
using System.Linq;
using TimeAdjustTool;
using Xunit;

namespace TimeAdjustTool.Tests
{
    public class CivExchangeTests
    {
        // IC-705 as MainWindow.DefaultSettings writes it to model.xml.
        static readonly Model IC705 = new Model
        {
            Name = "IC-705",
            RadioId = 0xA4,
            SerialReg = "^IC-705\\s+((\\d+\\sA)|\\d+)$",
            BaudRateList = new int[] { 115200 },
            CmdDate = new byte[] { 0x1A, 0x05, 0x01, 0x65 },
            CmdTime = new byte[] { 0x1A, 0x05, 0x01, 0x66 },
        };

        /// <summary>
        /// Splits on single spaces and parses each piece as hex, so "FE FD" gives { 0xFE, 0xFD }.
        /// </summary>
        static byte[] Hex(string s) => s.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray();

        [Fact]
        public void BroadcastSearchFindsTheRadioPastEchoNoiseAndSplitReply()
        {
            using (var civ = new CivCommand())
            {
                var radio = new FakeRadio(civ, 0xA4, 0xA4)
                {
                    Echo = true,
                    Split = 3,
                    // stray bytes, a collision, and a transceive frame to all
                    Before = Hex("12 FD FE FE FC FC FC FD FE FE 00 A4 00 00 50 14 45 01 FD"),
                };

                // FakeRadio answers frames sent to 0x00 as well as to its own address, so the
                // reply must be picked out from the echo, the Before bytes and delivery in 3-byte
                // pieces.
                var ret = Command.GetModelInfo(civ, 0x00, 0);

                Assert.Equal(CivCommand.Response.Success, ret.Response);
                Assert.Equal(0xA4, ret.SenderAddress);
                // A single frame in Sent shows that the noise caused no resend.
                Assert.Equal(Hex("FE FE 00 E0 19 00 FD"), radio.Sent.Single());
            }
        }

        [Fact]
        public void AddressThatNobodyHasTimesOut()
        {
            using (var civ = new CivCommand())
            {
                // The fake only echoes frames sent to 0x70 and never answers them.
                new FakeRadio(civ, 0xA4, 0xA4) { Echo = true };

                var ret = Command.GetModelInfo(civ, 0x70, 0);

                Assert.Equal(CivCommand.Response.Timeout, ret.Response);
                Assert.Equal(0, ret.SenderAddress);
            }
        }

        [Fact]
        public void DateAndTimeAreSentAsBcdAndReadBack()
        {
            using (var civ = new CivCommand { destAddress = 0xA4 })
            {
                var radio = new FakeRadio(civ, 0xA4, 0xA4) { Echo = true };
                radio.Store(IC705.CmdDate, 0x20, 0x00, 0x01, 0x01);
                radio.Store(IC705.CmdTime, 0x00, 0x00);
                var now = new DateTime(2026, 12, 13, 9, 5, 7);

                Assert.Equal(CivCommand.Response.Success, Command.SetDate(civ, IC705, now, 0));
                // The date goes out as BCD after the IC705 CmdDate prefix: 2026 becomes the two
                // bytes 20 26, month 12 becomes 12 and day 13 becomes 13.
                Assert.Equal(Hex("FE FE A4 E0 1A 05 01 65 20 26 12 13 FD"), radio.Sent.Last());
                Assert.Equal(CivCommand.Response.Success, Command.SetTimeHMS(civ, IC705, now, 0));
                Assert.Equal(Hex("FE FE A4 E0 1A 05 01 66 09 05 07 FD"), radio.Sent.Last());

                Assert.Equal(CivCommand.Response.Success, Command.GetDate(civ, IC705, out var date, 0));
                // A read sends only the prefix; the fake answers with that prefix followed by the
                // bytes the earlier SetDate stored.
                Assert.Equal(Hex("FE FE A4 E0 1A 05 01 65 FD"), radio.Sent.Last());
                Assert.Equal((2026, 12, 13), (date.year, date.month, date.day));
                Assert.Equal(CivCommand.Response.Success, Command.GetTime(civ, IC705, out var time, 0));
                Assert.Equal((9, 5, 7), (time.hour, time.minute, time.second));
            }
        }

        [Fact]
        public void RadioThatRefusesSecondsTakesHourAndMinute()
        {
            using (var civ = new CivCommand { destAddress = 0xA4 })
            {
                var radio = new FakeRadio(civ, 0xA4, 0xA4) { RefuseSeconds = true };
                radio.Store(IC705.CmdTime, 0x00, 0x00);
                var now = new DateTime(2026, 12, 13, 9, 5, 7);

                // The three data bytes 09 05 07 make the refusing fake answer 0xFA, which comes
                // back as Failure.
                Assert.Equal(CivCommand.Response.Failure, Command.SetTimeHMS(civ, IC705, now, 0));
                Assert.Equal(CivCommand.Response.Success, Command.SetTimeHM(civ, IC705, now, 0));
                Assert.Equal(Hex("FE FE A4 E0 1A 05 01 66 09 05 FD"), radio.Sent.Last());

                Assert.Equal(CivCommand.Response.Success, Command.GetTime(civ, IC705, out var time, 0));
                // Only 09 05 were stored by SetTimeHM, so the seconds read back as 0.
                Assert.Equal((9, 5, 0), (time.hour, time.minute, time.second));
                // this radio knows no date command: NG, and no date
                Assert.Equal(CivCommand.Response.Failure, Command.GetDate(civ, IC705, out var date, 0));
                Assert.Null(date);
            }
        }

        [Fact]
        public void PortThatDoesNotExistDoesNotOpen()
        {
            using (var port = new SerialPortManager())
            {
                Assert.False(port.Open(250, 115200));
                Assert.False(port.IsOpen());
            }
        }
    }
}
