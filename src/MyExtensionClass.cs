/*
 * Converts hex text to bytes and converts a DateTime to a whole number of milliseconds.
 */
using System;
using System.Globalization;

namespace TimeAdjustTool
{
    /// <summary>
    /// 拡張メソッドと変換の共通処理
    /// </summary>
    public static class MyExtensionClass
    {
        /// <summary>
        /// 16進文字列を2桁ずつバイト列に変換する。16進でない文字列は FormatException
        /// </summary>
        /// <param name="hex">16進文字列("A4" など)</param>
        /// <returns>バイト列</returns>
        public static byte[] ToBytesFromHexString(string hex)
        {
            // An odd length is rejected before parsing. "A4B" throws, while "A4B0" gives two
            // bytes.
            if (hex.Length % 2 != 0)
            {
                throw new FormatException(hex);
            }
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; ++i)
            {
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            }
            return bytes;
        }

        /// <summary>
        /// 時刻をミリ秒単位で取得する
        /// </summary>
        /// <param name="dt">時刻</param>
        /// <returns>ミリ秒</returns>
        public static long GetTicksMilliseconds(this DateTime dt)
        {
            // Ticks are 100 ns units, which is 10,000 per millisecond. The division truncates, and
            // the count runs from year 1 rather than from any epoch.
            return dt.Ticks / TimeSpan.TicksPerMillisecond;
        }
    }
}
