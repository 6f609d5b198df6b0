/*
 * Stands in for a radio behind CivCommand: each frame CivCommand sends arrives in Receive, which
 * records it, may echo it, and, if the frame is addressed to this radio or to 0x00, pushes an
 * answer back through AddReadData. Prefixes stored with Store act as memory: a known prefix with
 * no data is a read, with data a write.
 */
using System.Collections.Generic;
using System.Linq;
using TimeAdjustTool;

namespace TimeAdjustTool.Tests
{
    /// <summary>
    /// A small fake radio for the tests: it answers the CI-V frames that CivCommand sends.
    /// </summary>
    class FakeRadio
    {
        readonly CivCommand civ;
        readonly byte address;
        readonly byte id;
        readonly Dictionary<string, byte[]> memory = new Dictionary<string, byte[]>();

        /// <summary>Echo every frame before answering, as a radio on USB may.</summary>
        public bool Echo;
        /// <summary>Send replies in pieces of this many bytes.</summary>
        public int Split = 64;
        /// <summary>Refuse a time with seconds (NG).</summary>
        public bool RefuseSeconds;
        /// <summary>Bytes sent before each answer (noise, other frames).</summary>
        public byte[] Before = new byte[0];
        public readonly List<byte[]> Sent = new List<byte[]>();

        public FakeRadio(CivCommand civ, byte address, byte id)
        {
            this.civ = civ;
            this.address = address;
            this.id = id;
            // Replaces any earlier delegate, so only the last FakeRadio built on a CivCommand
            // receives its frames.
            civ.onSendDelegate = Receive;
        }

        public void Store(byte[] cmd, params byte[] data) => memory[Key(cmd)] = data;

        /// <summary>
        /// Keys are hex text, e.g. { 0x1A, 0x05 } becomes "1A 05", so byte prefixes compare as
        /// strings.
        /// </summary>
        static string Key(IEnumerable<byte> cmd) => string.Join(" ", cmd.Select(b => b.ToString("X2")));

        void Receive(byte[] frame)
        {
            Sent.Add(frame);
            if (Echo)
            {
                Reply(frame);
            }
            byte to = frame[2];
            if (to != address && to != 0x00)
            {
                return;
            }
            Reply(Before);
            // Drops the four header bytes and the final FD: FE FE A4 E0 1A 05 01 65 FD leaves 1A
            // 05 01 65.
            var body = frame.Skip(4).Take(frame.Length - 5).ToArray();
            if (body.Take(2).SequenceEqual(new byte[] { 0x19, 0x00 }))
            {
                Reply(Frame(0x19, 0x00, id));
                return;
            }
            // Loops over a copy of the keys, so the write to memory[cmd] below does not touch the
            // collection being enumerated.
            foreach (var cmd in memory.Keys.ToList())
            {
                int len = cmd.Split(' ').Length;
                if (Key(body.Take(len)) != cmd)
                {
                    continue;
                }
                var data = body.Skip(len).ToArray();
                if (data.Length == 0)
                {
                    Reply(Frame(body.Concat(memory[cmd]).ToArray()));
                    return;
                }
                // Only the data length is checked, so with RefuseSeconds any write of exactly
                // three bytes falls through to the 0xFA answer.
                if (RefuseSeconds && data.Length == 3)
                {
                    break;
                }
                memory[cmd] = data;
                Reply(Frame(0xFB));
                return;
            }
            Reply(Frame(0xFA));
        }

        byte[] Frame(params byte[] body) =>
            new byte[] { 0xFE, 0xFE, 0xE0, address }.Concat(body).Concat(new byte[] { 0xFD }).ToArray();

        void Reply(byte[] bytes)
        {
            // With Split 3, a seven-byte reply arrives as pieces of 3, 3 and 1 bytes.
            for (int i = 0; i < bytes.Length; i += Split)
            {
                civ.AddReadData(bytes.Skip(i).Take(Split).ToArray());
            }
        }
    }
}
