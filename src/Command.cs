/*
 * Provides model-ID, date and time commands for a radio on top of CivCommand, using command bytes
 * taken from a Model. Values are sent as one packed BCD byte for every two decimal digits through
 * Set, and replies are unpacked with FromBcd. Set and get calls go to civCommand.destAddress.
 * GetModelInfo takes an explicit address, so it can also be sent to the broadcast address.
 */
using System;

namespace TimeAdjustTool
{
    /// <summary>
    /// 無線機への CI-V コマンド
    /// </summary>
    public static class Command
    {
        /// <summary>
        /// 機種IDの読み出しコマンド
        /// </summary>
        private static readonly byte[] CMD_READ_ID = { 0x19, 0x00 };

        /// <summary>
        /// 読み出した日付
        /// </summary>
        public class ResponseDate
        {
            public int year;
            public int month;
            public int day;
        }

        /// <summary>
        /// 読み出した時刻
        /// </summary>
        public class ResponseTime
        {
            public int hour;
            public int minute;
            public int second;
        }

        /// <summary>
        /// 機種IDを読み出す。応答した無線機のアドレスが SenderAddress に入る
        /// </summary>
        /// <param name="civCommand">CI-V 送受信</param>
        /// <param name="address">宛先(00 はブロードキャスト)</param>
        /// <param name="extraWait">追加の待ち時間(ms)</param>
        public static CivCommand.ResponseData GetModelInfo(CivCommand civCommand, byte address, int extraWait)
        {
            // Empty data makes this a read; the SenderAddress of the reply tells which radio
            // answered.
            return civCommand.Request(address, CMD_READ_ID, new byte[0], extraWait);
        }

        /// <summary>
        /// 日付を設定する(年4桁、月、日)
        /// </summary>
        public static CivCommand.Response SetDate(CivCommand civCommand, Model model, DateTime date, int extraWait)
        {
            // The year is split into its first and last two digits. For example, 2024-03-15 gives
            // 20, 24, 3 and 15, which are sent as the bytes 20 24 03 15.
            return Set(civCommand, model.CmdDate, extraWait, date.Year / 100, date.Year % 100, date.Month, date.Day);
        }

        /// <summary>
        /// 時刻を設定する(時、分、秒)
        /// </summary>
        public static CivCommand.Response SetTimeHMS(CivCommand civCommand, Model model, DateTime time, int extraWait)
        {
            return Set(civCommand, model.CmdTime, extraWait, time.Hour, time.Minute, time.Second);
        }

        /// <summary>
        /// 時刻を設定する(時、分)
        /// </summary>
        public static CivCommand.Response SetTimeHM(CivCommand civCommand, Model model, DateTime time, int extraWait)
        {
            // Only hour and minute are sent, for models whose time command takes two bytes.
            return Set(civCommand, model.CmdTime, extraWait, time.Hour, time.Minute);
        }

        /// <summary>
        /// 日付を読み出す。失敗した場合 date は null
        /// </summary>
        public static CivCommand.Response GetDate(CivCommand civCommand, Model model, out ResponseDate date, int extraWait)
        {
            var ret = civCommand.Request(civCommand.destAddress, model.CmdDate, new byte[0], extraWait);
            date = null;
            // A Success that carries fewer than four data bytes, such as a bare FB acknowledgement
            // with null Data, still returns Success but leaves date null.
            if ((ret.Response == CivCommand.Response.Success) && (ret.Data?.Length >= 4))
            {
                date = new ResponseDate
                {
                    year = FromBcd(ret.Data[0]) * 100 + FromBcd(ret.Data[1]),
                    month = FromBcd(ret.Data[2]),
                    day = FromBcd(ret.Data[3]),
                };
            }
            return ret.Response;
        }

        /// <summary>
        /// 時刻を読み出す。秒がない応答は 0 秒。失敗した場合 time は null
        /// </summary>
        public static CivCommand.Response GetTime(CivCommand civCommand, Model model, out ResponseTime time, int extraWait)
        {
            var ret = civCommand.Request(civCommand.destAddress, model.CmdTime, new byte[0], extraWait);
            time = null;
            // At least hour and minute are needed; when a third byte is present it is read as
            // seconds.
            if ((ret.Response == CivCommand.Response.Success) && (ret.Data?.Length >= 2))
            {
                time = new ResponseTime
                {
                    hour = FromBcd(ret.Data[0]),
                    minute = FromBcd(ret.Data[1]),
                    second = (ret.Data.Length >= 3) ? FromBcd(ret.Data[2]) : 0,
                };
            }
            return ret.Response;
        }

        /// <summary>
        /// 値を BCD にして設定コマンドを送る
        /// </summary>
        private static CivCommand.Response Set(CivCommand civCommand, byte[] cmd, int extraWait, params int[] values)
        {
            var data = new byte[values.Length];
            for (int i = 0; i < values.Length; ++i)
            {
                // Each value is packed as tens digit in the high nibble and units in the low
                // nibble, so 59 becomes 0x59; only values from 0 to 99 fit.
                data[i] = (byte)(((values[i] / 10) << 4) | (values[i] % 10));
            }
            // Only the Response is returned; any data in the reply to a set command is dropped.
            return civCommand.Request(civCommand.destAddress, cmd, data, extraWait).Response;
        }

        private static int FromBcd(byte bcd)
        {
            // Decodes the high nibble as tens and the low nibble as units, so 0x59 gives 5 * 10 +
            // 9 = 59.
            return (bcd >> 4) * 10 + (bcd & 0x0F);
        }
    }
}
