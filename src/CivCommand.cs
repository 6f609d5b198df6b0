/*
 * Sends CI-V frames to a radio and blocks the caller until a matching reply arrives or a time
 * limit passes. Request builds the frame, records what it is waiting for and passes the bytes to
 * onSendDelegate. Received bytes, possibly split across calls and arriving on another thread, go
 * to AddReadData, which cuts complete frames out of a buffer and hands each one to OnFrame.
 * OnFrame compares the frame with the recorded request and, on a match, stores the result and
 * wakes the waiter through Monitor on mLock. Only one request is tracked at a time, and Dispose
 * ends any wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace TimeAdjustTool
{
    /// <summary>
    /// CI-V のフレームを送受信する
    /// フレーム: FE FE [宛先] [送信元] [コマンド] [データ] FD
    /// </summary>
    public class CivCommand : IDisposable
    {
        private const byte PREAMBLE = 0xFE;
        private const byte END_OF_MESSAGE = 0xFD;
        private const byte OK_CODE = 0xFB;
        private const byte NG_CODE = 0xFA;
        private const byte COLLISION_CODE = 0xFC;

        /// <summary>
        /// ブロードキャストアドレス
        /// </summary>
        public const byte BROADCAST_ADDRESS = 0x00;

        /// <summary>
        /// コントローラー(PC)のアドレス
        /// </summary>
        public const byte CONTROLLER_ADDRESS = 0xE0;

        /// <summary>
        /// 応答待ちの基本時間(ms)
        /// </summary>
        private const int RESPONSE_WAIT = 500;

        /// <summary>
        /// 応答の結果
        /// </summary>
        public enum Response
        {
            Success,
            Failure,
            Timeout,
        }

        /// <summary>
        /// 応答データ
        /// </summary>
        public class ResponseData
        {
            /// <summary>
            /// 結果
            /// </summary>
            public Response Response { get; set; }

            /// <summary>
            /// 応答した無線機のアドレス(応答がなければ 0)
            /// </summary>
            public byte SenderAddress { get; set; }

            /// <summary>
            /// 応答のデータ(コマンドに続くバイト列)
            /// </summary>
            public byte[] Data { get; set; }

            /// <summary>
            /// Only Response is set here, so a Timeout result keeps SenderAddress 0 and Data null,
            /// and so does an FB or FA reply.
            /// </summary>
            public ResponseData(Response response)
            {
                Response = response;
            }
        }

        private readonly object mLock = new object();

        /// <summary>
        /// 受信中のバイト列
        /// </summary>
        private readonly List<byte> mReadBuffer = new List<byte>();

        /// <summary>
        /// 応答待ちの要求(宛先とコマンド)。待っていなければ null
        /// </summary>
        private byte mWaitAddress;
        /// <summary>
        /// A non-null mWaitCommand marks a pending request, mResult holds the first reply accepted
        /// for it, and mDisposed makes waits end at once.
        /// </summary>
        private byte[] mWaitCommand = null;
        private ResponseData mResult = null;
        private bool mDisposed = false;

        /// <summary>
        /// フレームを送信する
        /// </summary>
        public Action<byte[]> onSendDelegate = null;

        /// <summary>
        /// 設定・読み出しコマンドの宛先(無線機のアドレス)
        /// </summary>
        public byte destAddress = 0;

        /// <summary>
        /// 受信したデータを追加する。フレームが揃ったら応答として調べる
        /// </summary>
        /// <param name="data">受信データ(分割されていてもよい)</param>
        public void AddReadData(byte[] data)
        {
            lock (mLock)
            {
                mReadBuffer.AddRange(data);
                while (true)
                {
                    int start = IndexOfPreamble();
                    // With no FE FE pair in the buffer, all bytes are dropped except a trailing
                    // FE. For example, 01 02 FE keeps the FE so that an FE at the start of the
                    // next data completes a preamble.
                    if (start < 0)
                    {
                        // FE の1バイトは次のデータの先頭かもしれないので残す
                        mReadBuffer.RemoveRange(0, mReadBuffer.Count - ((mReadBuffer.LastOrDefault() == PREAMBLE) ? 1 : 0));
                        break;
                    }
                    // The search for FD starts at the preamble. If no FD is found yet, only the
                    // bytes before the preamble are discarded and the partial frame waits for more
                    // data.
                    int end = mReadBuffer.IndexOf(END_OF_MESSAGE, start);
                    if (end < 0)
                    {
                        mReadBuffer.RemoveRange(0, start);
                        break;
                    }

                    // 最後のプリアンブルの後から FD の前まで(FE はデータに現れない)
                    int body = mReadBuffer.LastIndexOf(PREAMBLE, end) + 1;
                    // The frame starts after the last FE before FD, which skips repeated preamble
                    // bytes. For example, FE FE E0 94 FB FD gives the frame E0 94 FB.
                    var frame = mReadBuffer.GetRange(body, end - body).ToArray();
                    // Everything up to and including FD is removed, and the loop goes on to
                    // extract any further frames in the same data.
                    mReadBuffer.RemoveRange(0, end + 1);
                    // OnFrame runs while mLock is held, which Monitor.PulseAll requires.
                    OnFrame(frame);
                }
            }
        }

        /// <summary>
        /// Returns the index of the first two consecutive FE bytes, or -1 if there are none; a
        /// single FE does not count.
        /// </summary>
        private int IndexOfPreamble()
        {
            for (int i = 0; i + 1 < mReadBuffer.Count; ++i)
            {
                if ((mReadBuffer[i] == PREAMBLE) && (mReadBuffer[i + 1] == PREAMBLE))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// 受信したフレーム(宛先から)が待っている応答か調べる
        /// </summary>
        private void OnFrame(byte[] frame)
        {
            // 宛先、送信元、コマンドが必要
            if ((mWaitCommand == null) || (mResult != null) || (frame.Length < 3))
            {
                // A frame is ignored when no request is pending, when a reply has already been
                // accepted (the first match wins), or when it is too short to hold destination,
                // sender and command.
                return;
            }
            // The preamble has been stripped, so byte 0 is the destination and byte 1 the sender.
            byte to = frame[0];
            byte from = frame[1];
            // エコー、衝突、他の機器宛は無視
            if ((to != CONTROLLER_ADDRESS) || (from == CONTROLLER_ADDRESS) || frame.Contains(COLLISION_CODE))
            {
                return;
            }
            // A request sent to the broadcast address accepts a reply from any radio; otherwise
            // only the addressed radio counts.
            if ((mWaitAddress != BROADCAST_ADDRESS) && (from != mWaitAddress))
            {
                return;
            }

            var body = frame.Skip(2).ToArray();
            ResponseData result;
            // A body of a single FB or FA acknowledges any command. Otherwise the body must start
            // with the requested command bytes, and the rest becomes Data: for request 19 00, a
            // body of 19 00 94 gives Data 94.
            if ((body.Length == 1) && (body[0] == OK_CODE))
            {
                result = new ResponseData(Response.Success);
            }
            else if ((body.Length == 1) && (body[0] == NG_CODE))
            {
                result = new ResponseData(Response.Failure);
            }
            else if ((body.Length >= mWaitCommand.Length) && body.Take(mWaitCommand.Length).SequenceEqual(mWaitCommand))
            {
                result = new ResponseData(Response.Success) { Data = body.Skip(mWaitCommand.Length).ToArray() };
            }
            else
            {
                // A frame that does not match leaves the request pending, so a later frame can
                // still answer it.
                return;
            }
            result.SenderAddress = from;
            mResult = result;
            Monitor.PulseAll(mLock);
        }

        /// <summary>
        /// コマンドを送信して応答を待つ
        /// </summary>
        /// <param name="address">宛先(00 はブロードキャスト)</param>
        /// <param name="command">コマンド</param>
        /// <param name="data">データ(読み出しは空)</param>
        /// <param name="extraWait">追加の待ち時間(ms)</param>
        /// <returns>応答。応答がなければ Timeout</returns>
        public ResponseData Request(byte address, byte[] command, byte[] data, int extraWait)
        {
            // For address 94, command 19 00 and no data, the frame is FE FE 94 E0 19 00 FD.
            var frame = new List<byte> { PREAMBLE, PREAMBLE, address, CONTROLLER_ADDRESS };
            frame.AddRange(command);
            frame.AddRange(data);
            frame.Add(END_OF_MESSAGE);

            lock (mLock)
            {
                // The pending state is recorded before sending so that a reply arriving during the
                // send is matched. mResult is cleared so a leftover reply is not returned.
                mWaitAddress = address;
                mWaitCommand = command;
                mResult = null;
            }

            // Sending happens outside the lock, so AddReadData can process incoming data
            // meanwhile.
            onSendDelegate?.Invoke(frame.ToArray());

            lock (mLock)
            {
                var stopwatch = Stopwatch.StartNew();
                while ((mResult == null) && !mDisposed)
                {
                    // The deadline is measured from the start, and Wait may return on any pulse,
                    // so the remaining time is worked out again on each pass. With extraWait 200
                    // the limit is 700 ms, and after 300 ms the next wait is at most 400 ms.
                    long remain = RESPONSE_WAIT + extraWait - stopwatch.ElapsedMilliseconds;
                    if (remain <= 0)
                    {
                        break;
                    }
                    Monitor.Wait(mLock, (int)remain);
                }
                var result = mResult ?? new ResponseData(Response.Timeout);
                // Clearing the pending state makes frames arriving from now on be ignored until
                // the next Request.
                mWaitCommand = null;
                mResult = null;
                return result;
            }
        }

        /// <summary>
        /// 応答待ちを終了する
        /// </summary>
        public void Dispose()
        {
            lock (mLock)
            {
                // Waiting loops see mDisposed and exit; later calls to Request still send but stop
                // waiting immediately.
                mDisposed = true;
                Monitor.PulseAll(mLock);
            }
        }
    }
}
