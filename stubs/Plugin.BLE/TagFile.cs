// Stand-in for the tag lying on the simulated NFC reader: one tag a text file ("kind", "uid", "atqa", "sak",
// "dsfid" lines, then "memory" and every hex byte of the tag's memory; '#' starts a comment).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Plugin.BLE.Simulated
{
    public class TagFile
    {
        readonly List<string> header = new List<string>();

        public string Kind { get; private set; }
        public byte[] Uid { get; private set; } = new byte[0];
        public byte[] Atqa { get; private set; } = new byte[0];
        public byte[] Sak { get; private set; } = new byte[0];
        public byte[] Dsfid { get; private set; } = new byte[0];
        public byte[] Memory { get; private set; } = new byte[0];

        public static TagFile Load(string path)
        {
            var tag = new TagFile();
            var memory = new List<byte>();
            bool inMemory = false;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] words = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (inMemory)
                {
                    memory.AddRange(words.Select(w => Convert.ToByte(w, 16)));
                    continue;
                }
                tag.header.Add(line);
                if (words.Length == 0)
                {
                    continue;
                }
                byte[] bytes() => words.Skip(1).Select(w => Convert.ToByte(w, 16)).ToArray();
                switch (words[0])
                {
                    case "kind": tag.Kind = words[1]; break;
                    case "uid": tag.Uid = bytes(); break;
                    case "atqa": tag.Atqa = bytes(); break;
                    case "sak": tag.Sak = bytes(); break;
                    case "dsfid": tag.Dsfid = bytes(); break;
                    case "memory": inMemory = true; break;
                }
            }
            tag.Memory = memory.ToArray();
            return tag;
        }

        /// <summary>How many pages or blocks of the given size the memory holds.</summary>
        public int Units(int size)
        {
            return Memory.Length / size;
        }

        public bool UidStarts(byte[] frame, int offset, int count)
        {
            return count <= Uid.Length && frame.Skip(offset).Take(count).SequenceEqual(Uid.Take(count));
        }

        /// <summary>MIFARE: key type 00 is checked against the sector trailer's bytes 0-5 (key A), 01 against bytes 10-15 (key B).</summary>
        public bool KeyFits(int sector, byte keyType, byte[] frame, int offset)
        {
            int trailer = sector * 64 + 48 + (keyType == 0 ? 0 : 10);
            return keyType <= 1 && frame.Skip(offset).Take(6).SequenceEqual(Memory.Skip(trailer).Take(6));
        }

        /// <summary>Writes count bytes of the frame into memory at address, saves the file and gives the success reply.</summary>
        public byte[] Write(string path, int address, byte[] frame, int offset, int count, byte cmd)
        {
            Array.Copy(frame, offset, Memory, address, count);
            int row = Kind == "classic" ? 16 : 4;
            var text = new StringBuilder();
            header.ForEach(line => text.Append(line).Append('\n'));
            for (int i = 0; i < Memory.Length; i += row)
            {
                text.Append(BitConverter.ToString(Memory, i, row).Replace("-", " ")).Append('\n');
            }
            File.WriteAllText(path, text.ToString());
            return SimulatedReader.Reply(cmd);
        }
    }
}
