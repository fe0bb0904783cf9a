using System;
using System.Collections.Generic;
using System.IO;

namespace ZenriMex
{
    /// <summary>
    /// Builds the bootloader's commands and reads Intel HEX files. A command is framed by
    /// MakePacket and ends with the little-endian CRC-16 of the bytes before it.
    /// </summary>
    public class HexManager
    {
        /// <summary>
        /// CRC-16 over the first len bytes: polynomial 0x1021, initial value 0, most significant bit
        /// first, no final XOR. The CRC of ASCII "123456789" is 0x31C3.
        /// </summary>
        public static ushort CalculateCrc(byte[] data, uint len)
        {
            ushort crc = 0;
            for (uint i = 0; i < len; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// 0x01 starts the frame and 0x04 ends it. Each 0x01, 0x04 and 0x10 in the data is
        /// preceded by the 0x10 escape.
        /// </summary>
        public static byte[] MakePacket(byte[] data)
        {
            var packet = new List<byte> { 0x01 };
            foreach (byte b in data)
            {
                if (b == 0x01 || b == 0x04 || b == 0x10)
                    packet.Add(0x10);
                packet.Add(b);
            }
            packet.Add(0x04);
            return packet.ToArray();
        }

        /// <summary>
        /// Each pair of hex digits becomes one byte, stored from data[offset]. Returns how many bytes
        /// were stored.
        /// </summary>
        public uint ConvertAsciiToHex(char[] ascii, byte[] data, uint offset)
        {
            uint count = 0;
            for (int i = 0; i + 1 < ascii.Length; i += 2)
            {
                data[offset + count] = Convert.ToByte(new string(ascii, i, 2), 16);
                count++;
            }
            return count;
        }

        public byte[] SendBootVersion()
        {
            return Command(new List<byte> { 0x01 });
        }

        public byte[] SendEraseFlash()
        {
            return Command(new List<byte> { 0x02 });
        }

        public byte[] SendJumpToApp()
        {
            return Command(new List<byte> { 0x05 });
        }

        /// <summary>
        /// Asks the device for the CRC of its flash over the image's range: the start address and
        /// the length, 4 bytes little-endian each.
        /// </summary>
        public byte[] SendGetCrc(string path)
        {
            uint address;
            uint endAddress;
            VerifyFlash(out address, out endAddress, path);
            var tx = new List<byte> { 0x04 };
            AddLittleEndian(tx, address);
            AddLittleEndian(tx, endAddress - address);
            return Command(tx);
        }

        /// <summary>
        /// Reads the Intel HEX file. Data records (00) go to their full address, which extended
        /// segment (02) and extended linear (04) address records set; 01 ends the file. address is
        /// the lowest data address and endAddress one past the highest. Returns the CRC of the image
        /// between them, with the bytes no record wrote as 0xFF.
        /// </summary>
        public ushort VerifyFlash(out uint address, out uint endAddress, string path)
        {
            var image = new Dictionary<uint, byte>();
            uint upper = 0;
            address = uint.MaxValue;
            endAddress = 0;
            foreach (string line in File.ReadLines(path))
            {
                if (!line.StartsWith(":")) continue;
                var record = new byte[line.Length / 2];
                ConvertAsciiToHex(line.ToCharArray(1, line.Length - 1), record, 0);
                uint recordAddress = upper + (uint)((record[1] << 8) | record[2]);
                if (record[3] == 0x00)
                {
                    for (uint i = 0; i < record[0]; i++)
                        image[recordAddress + i] = record[4 + i];
                    address = Math.Min(address, recordAddress);
                    endAddress = Math.Max(endAddress, recordAddress + record[0]);
                }
                else if (record[3] == 0x01)
                    break;
                else if (record[3] == 0x02)
                    upper = (uint)((record[4] << 8) | record[5]) << 4;
                else if (record[3] == 0x04)
                    upper = (uint)((record[4] << 8) | record[5]) << 16;
            }
            if (endAddress < address) address = endAddress;

            var flash = new byte[endAddress - address];
            for (uint i = 0; i < flash.Length; i++)
            {
                byte b;
                flash[i] = image.TryGetValue(address + i, out b) ? b : (byte)0xFF;
            }
            return CalculateCrc(flash, (uint)flash.Length);
        }

        private static byte[] Command(List<byte> tx)
        {
            ushort crc = CalculateCrc(tx.ToArray(), (uint)tx.Count);
            tx.Add((byte)(crc & 0xFF));
            tx.Add((byte)(crc >> 8));
            return MakePacket(tx.ToArray());
        }

        private static void AddLittleEndian(List<byte> tx, uint value)
        {
            for (int shift = 0; shift < 32; shift += 8)
                tx.Add((byte)(value >> shift));
        }
    }
}
