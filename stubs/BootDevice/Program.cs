// Stand-in for a DalneLor550 board in boot mode, a device that can't be had here. Started as
// "mono BootDevice.exe PORT", it listens on 127.0.0.1:PORT, serves one connection after another and
// answers the bootloader commands with frames of its own making: 0x01 starts a frame, 0x04 ends it,
// 0x10 escapes the next byte, and the last two bytes are the CRC-16 (polynomial 0x1021, initial
// value 0) little-endian. A frame whose CRC is wrong is dropped. It prints a line for each command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace BootDevice
{
    static class Program
    {
        private const byte MajorVersion = 2;
        private const byte MinorVersion = 2;

        // Erased flash reads 0xFF, so only the bytes written are kept.
        private static readonly Dictionary<uint, byte> Flash = new Dictionary<uint, byte>();
        private static uint _upperAddress;

        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("boot mode, listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("connected");
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (IOException)
                    {
                    }
                    Console.WriteLine("disconnected");
                }
            }
        }

        private static void Serve(Stream stream)
        {
            var frame = new List<byte>();
            bool escaped = false;
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (escaped)
                {
                    frame.Add((byte)b);
                    escaped = false;
                }
                else if (b == 0x10)
                    escaped = true;
                else if (b == 0x01)
                    frame.Clear();
                else if (b == 0x04)
                {
                    Handle(frame.ToArray(), stream);
                    frame.Clear();
                }
                else
                    frame.Add((byte)b);
            }
        }

        private static void Handle(byte[] frame, Stream stream)
        {
            int length = frame.Length - 2;
            if (length < 1 || Crc(frame, length) != (frame[length] | frame[length + 1] << 8))
            {
                Console.WriteLine("dropped a frame with a wrong CRC");
                return;
            }
            switch (frame[0])
            {
                case 0x01:
                    Console.WriteLine("boot version " + MajorVersion + "." + MinorVersion);
                    Reply(stream, 0x01, MajorVersion, MinorVersion);
                    break;
                case 0x02:
                    Flash.Clear();
                    _upperAddress = 0;
                    Console.WriteLine("flash erased");
                    Reply(stream, 0x02);
                    break;
                case 0x03:
                    Console.WriteLine("wrote " + Write(frame, length) + " records");
                    Reply(stream, 0x03);
                    break;
                case 0x04:
                    uint address = LittleEndian(frame, 1);
                    uint end = address + LittleEndian(frame, 5);
                    var image = new byte[end - address];
                    for (uint i = 0; i < image.Length; i++)
                    {
                        byte value;
                        image[i] = Flash.TryGetValue(address + i, out value) ? value : (byte)0xFF;
                    }
                    int crc = Crc(image, image.Length);
                    Console.WriteLine("CRC of {0:X8}-{1:X8}: {2:X4}", address, end, crc);
                    Reply(stream, 0x04, (byte)crc, (byte)(crc >> 8));
                    break;
                case 0x05:
                    Console.WriteLine("jumping to the application");
                    Reply(stream, 0x05);
                    break;
            }
        }

        /// <summary>Binary Intel HEX records: length, address (big-endian), type, data, checksum.</summary>
        private static int Write(byte[] frame, int length)
        {
            int count = 0;
            for (int i = 1; i < length; i += frame[i] + 5)
            {
                count++;
                int type = frame[i + 3];
                if (type == 0x00)
                {
                    uint address = _upperAddress + (uint)(frame[i + 1] << 8 | frame[i + 2]);
                    for (int k = 0; k < frame[i]; k++)
                        Flash[address + (uint)k] = frame[i + 4 + k];
                }
                else if (type == 0x01)
                    break;
                else if (type == 0x02 || type == 0x04)
                    _upperAddress = (uint)(frame[i + 4] << 8 | frame[i + 5]) << (type == 0x02 ? 4 : 16);
            }
            return count;
        }

        private static void Reply(Stream stream, params byte[] payload)
        {
            int crc = Crc(payload, payload.Length);
            var data = new List<byte>(payload) { (byte)crc, (byte)(crc >> 8) };
            var frame = new List<byte> { 0x01 };
            foreach (byte b in data)
            {
                if (b == 0x01 || b == 0x04 || b == 0x10)
                    frame.Add(0x10);
                frame.Add(b);
            }
            frame.Add(0x04);
            stream.Write(frame.ToArray(), 0, frame.Count);
        }

        private static int Crc(byte[] data, int count)
        {
            int crc = 0;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i] << 8;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return crc;
        }

        private static uint LittleEndian(byte[] data, int index)
        {
            return (uint)(data[index] | data[index + 1] << 8 | data[index + 2] << 16 | data[index + 3] << 24);
        }
    }
}
