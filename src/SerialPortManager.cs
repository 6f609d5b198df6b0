/*
 * Opens a COM port at 8 data bits, no parity, one stop bit and no handshake, sends bytes with
 * RequestWrite and passes each batch of received bytes to onReadDelegate. Every access to mPort
 * happens under mLock. A failed read, write or baud-rate change sets mError, which makes IsOpen
 * report false even though the port object remains. Dispose detaches the port under the lock and
 * closes it outside the lock.
 */
using System;
using System.IO.Ports;

namespace TimeAdjustTool
{
    /// <summary>
    /// COM ポートの送受信
    /// </summary>
    public class SerialPortManager : IDisposable
    {
        private readonly object mLock = new object();
        private SerialPort mPort;

        /// <summary>
        /// 読み込み・書き込みに失敗した(無線機が外された)
        /// </summary>
        private bool mError = false;

        /// <summary>
        /// 受信したデータを渡す
        /// </summary>
        public Action<byte[]> onReadDelegate = null;

        /// <summary>
        /// COM ポートを開く
        /// </summary>
        /// <param name="port">COM ポート番号</param>
        /// <param name="baudRate">ボーレート</param>
        /// <returns>開けた場合 true</returns>
        public bool Open(int port, int baudRate)
        {
            lock (mLock)
            {
                try
                {
                    // If construction or Open throws, for example because the port is missing or
                    // in use, Open returns false and leaves mPort unchanged.
                    var serialPort = new SerialPort("COM" + port, baudRate, Parity.None, 8, StopBits.One)
                    {
                        Handshake = Handshake.None,
                    };
                    serialPort.DataReceived += DataReceived;
                    serialPort.Open();
                    mPort = serialPort;
                    // mError is cleared so that a port opened after an earlier failure reports
                    // open again.
                    mError = false;
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// ポートが開いているか
        /// </summary>
        public bool IsOpen()
        {
            lock (mLock)
            {
                // mError is included so that a port that has failed counts as closed even while
                // SerialPort still reports it open.
                return (mPort != null) && mPort.IsOpen && !mError;
            }
        }

        /// <summary>
        /// ボーレートを変更する
        /// </summary>
        public void SetBaudRate(int baudRate)
        {
            lock (mLock)
            {
                try
                {
                    if (mPort != null)
                    {
                        mPort.BaudRate = baudRate;
                    }
                }
                catch (Exception)
                {
                    mError = true;
                }
            }
        }

        /// <summary>
        /// 現在のボーレートを取得する
        /// </summary>
        public int GetBaudRate()
        {
            lock (mLock)
            {
                // Returns 0 when no port has been opened or after Dispose.
                return mPort?.BaudRate ?? 0;
            }
        }

        /// <summary>
        /// データを送信する
        /// </summary>
        public void RequestWrite(byte[] data)
        {
            lock (mLock)
            {
                try
                {
                    // Without a port the write is skipped without raising any error.
                    mPort?.Write(data, 0, data.Length);
                }
                catch (Exception)
                {
                    mError = true;
                }
            }
        }

        /// <summary>
        /// Runs on the thread on which SerialPort raises its events; returns without doing anything
        /// once Dispose has cleared mPort.
        /// </summary>
        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] data = null;
            lock (mLock)
            {
                try
                {
                    if ((mPort == null) || !mPort.IsOpen)
                    {
                        return;
                    }
                    int count = mPort.BytesToRead;
                    if (count > 0)
                    {
                        data = new byte[count];
                        // Read may return fewer bytes than requested, so the array is trimmed to
                        // the number actually read.
                        Array.Resize(ref data, mPort.Read(data, 0, count));
                    }
                }
                catch (Exception)
                {
                    mError = true;
                    return;
                }
            }
            // The delegate is called after mLock is released, so handler work does not block sends
            // or Dispose.
            if (data != null)
            {
                onReadDelegate?.Invoke(data);
            }
        }

        /// <summary>
        /// COM ポートを閉じる
        /// </summary>
        public void Dispose()
        {
            SerialPort port;
            lock (mLock)
            {
                port = mPort;
                // Clearing mPort first makes later writes, baud-rate changes and DataReceived
                // calls do nothing.
                mPort = null;
            }
            try
            {
                // Errors while closing are ignored, because the port is already detached.
                port?.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
