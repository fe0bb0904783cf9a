/*
 * Checks HexManager's CRC, packet framing and HEX flash verification.
 */
using System.IO;
using System.Text;
using Xunit;

namespace ZenriMex.Tests
{
    public class HexManagerTests
    {
        [Fact]
        public void CrcCoversTheFirstLenBytes()
        {
            // Length 9 excludes "xx"; 0x31C3 is the CRC-16/XMODEM check value of "123456789".
            Assert.Equal(0x31C3, HexManager.CalculateCrc(Encoding.ASCII.GetBytes("123456789xx"), 9));
        }

        [Fact]
        public void PacketEscapesFrameBytes()
        {
            // Data bytes 0x01, 0x04 and 0x10 each get a 0x10 prefix inside a 0x01…0x04 frame,
            // while 0x02 and 0x05 pass unchanged.
            Assert.Equal(new byte[] { 0x01, 0x10, 0x01, 0x02, 0x10, 0x04, 0x10, 0x10, 0x05, 0x04 },
                HexManager.MakePacket(new byte[] { 0x01, 0x02, 0x04, 0x10, 0x05 }));
        }

        [Fact]
        public void VerifyFlashPlacesRecordsAtFullAddressesAndFillsGaps()
        {
            var path = Path.GetTempFileName();
            // The type-04 record sets base 0x10000; data fills 0x10000–0x10003 and
            // 0x10008–0x10009, so endAddress 0x1000A is one past the last byte.
            File.WriteAllLines(path, new[] { ":020000040001F9", ":040000001122334452", ":02000800AABB91", ":00000001FF" });
            uint address;
            uint endAddress;
            Assert.Equal(0x661E, new HexManager().VerifyFlash(out address, out endAddress, path));
            Assert.Equal(0x10000u, address);
            Assert.Equal(0x1000Au, endAddress);
        }
    }
}
