// Stand-in for the BLE NFC reader (a device these machines lack): its firmware, which takes the app's
// frames [L, CMD, args..., X] and answers each by really reading and writing the tag file in its folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Plugin.BLE.Simulated
{
    public class SimulatedReader
    {
        public const string Name = "Ixsatro BLE NFC Reader";
        const string Firmware = "SIM-NFC FW 1.0";
        const int WorkTime = 20, DropTime = 500, NotificationSize = 20;
        readonly object gate = new object();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly List<byte> buffer = new List<byte>();
        readonly List<string> frames = new List<string>();
        long lastByte, due;
        byte[] pending;
        Action<byte[]> notify;
        Thread worker;

        public SimulatedReader(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; }

        public bool IsOn => !File.Exists(Path.Combine(Folder, "off"));

        string TagPath => Path.Combine(Folder, "tag");

        /// <summary>Every whole frame received so far, as hex such as "03 03 00 00".</summary>
        public IReadOnlyList<string> Frames
        {
            get { lock (gate) return frames.ToArray(); }
        }

        internal void Start(Action<byte[]> notify)
        {
            lock (gate)
            {
                this.notify = notify;
                buffer.Clear();
                pending = null;
                worker = new Thread(Run) { IsBackground = true, Name = "NFC reader" };
                worker.Start();
            }
        }

        internal void Stop()
        {
            lock (gate)
            {
                worker = null;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Takes written bytes; a frame is whole once L+1 bytes are in, and cancels the answer still being worked on.</summary>
        internal void Receive(byte[] bytes)
        {
            lock (gate)
            {
                long now = clock.ElapsedMilliseconds;
                if (buffer.Count > 0 && now - lastByte > DropTime)
                {
                    buffer.Clear();
                }
                buffer.AddRange(bytes);
                lastByte = now;
                while (buffer.Count > 0 && buffer.Count >= buffer[0] + 1)
                {
                    pending = buffer.Take(buffer[0] + 1).ToArray();
                    buffer.RemoveRange(0, pending.Length);
                    due = now + WorkTime;
                    frames.Add(BitConverter.ToString(pending).Replace("-", " "));
                }
                Monitor.PulseAll(gate);
            }
        }

        void Run()
        {
            Thread self = Thread.CurrentThread;
            while (true)
            {
                byte[] frame;
                Action<byte[]> send;
                lock (gate)
                {
                    while (pending == null || clock.ElapsedMilliseconds < due)
                    {
                        if (worker != self)
                        {
                            return;
                        }
                        Monitor.Wait(gate, 5);
                    }
                    frame = pending;
                    pending = null;
                    send = notify;
                }
                byte[] reply = Answer(frame);
                for (int i = 0; i < reply.Length; i += NotificationSize)
                {
                    send(reply.Skip(i).Take(NotificationSize).ToArray());
                }
            }
        }

        /// <summary>The reply to one whole frame, computed from the tag lying on the reader.</summary>
        public byte[] Answer(byte[] f)
        {
            byte cmd = f.Length > 1 ? f[1] : (byte)0;
            if (Xor(f, f.Length - 1) != f[f.Length - 1])
            {
                return Failure(cmd);
            }
            TagFile tag = File.Exists(TagPath) ? TagFile.Load(TagPath) : null;
            string kind = tag?.Kind;
            switch (cmd)
            {
                case 0x01:
                    return Reply(cmd, Encoding.ASCII.GetBytes(Firmware));
                case 0x02:
                    return Reply(cmd);
                case 0x03:
                    if (kind == "type2" || kind == "classic")
                    {
                        return Reply(cmd, tag.Atqa.Concat(tag.Sak).Concat(tag.Uid).ToArray());
                    }
                    break;
                case 0x0B:
                    if (kind == "iso15693")
                    {
                        return Reply(cmd, tag.Dsfid.Concat(tag.Uid).ToArray());
                    }
                    break;
                case 0x04:
                    if (kind == "type2" && f.Length == 4 && f[2] < tag.Units(4))
                    {
                        int pages = tag.Units(4);
                        return Reply(cmd, Enumerable.Range(0, 16).Select(i => tag.Memory[((f[2] + i / 4) % pages) * 4 + i % 4]).ToArray());
                    }
                    break;
                case 0x05:
                    if (kind == "type2" && f.Length == 8 && f[2] >= 2 && f[2] < tag.Units(4))
                    {
                        return tag.Write(TagPath, f[2] * 4, f, 3, 4, cmd);
                    }
                    break;
                case 0x07:
                    int sector = f.Length > 3 ? f[3] : 64;
                    if (kind == "classic" && (f.Length == 15 || f.Length == 18) && sector < 16 && tag.UidStarts(f, 10, f.Length - 11)
                        && tag.KeyFits(sector, f[2], f, 4))
                    {
                        return Reply(cmd, tag.Memory.Skip(sector * 64).Take(64).ToArray());
                    }
                    break;
                case 0x08:
                    if (kind == "classic" && f.Length == 31 && f[3] > 0 && f[3] < 64 && tag.UidStarts(f, 10, 4)
                        && tag.KeyFits(f[3] / 4, f[2], f, 4))
                    {
                        return tag.Write(TagPath, f[3] * 16, f, 14, 16, cmd);
                    }
                    break;
                case 0x0D:
                    if (kind == "iso15693" && f.Length == 13 && tag.UidStarts(f, 4, 8))
                    {
                        return Reply(cmd, tag.Memory.Take(Math.Min(f[3], tag.Units(4)) * 4).ToArray());
                    }
                    break;
                case 0x0E:
                    if (kind == "iso15693" && f.Length == 16 && f[2] < tag.Units(4) && tag.UidStarts(f, 3, 8))
                    {
                        return tag.Write(TagPath, f[2] * 4, f, 11, 4, cmd);
                    }
                    break;
            }
            return Failure(cmd);
        }

        internal static byte[] Reply(byte cmd, params byte[] data)
        {
            var frame = new List<byte> { (byte)(data.Length + 2), cmd };
            frame.AddRange(data);
            frame.Add(Xor(frame, frame.Count));
            return frame.ToArray();
        }

        internal static byte[] Failure(byte cmd)
        {
            return Reply((byte)(0xFF - cmd), 0x00, 0x00);
        }

        static byte Xor(IList<byte> bytes, int count)
        {
            byte x = 0;
            for (int i = 0; i < count; i++)
            {
                x ^= bytes[i];
            }
            return x;
        }
    }
}
