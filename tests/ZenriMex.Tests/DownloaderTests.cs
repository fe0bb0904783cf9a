/*
 * Runs the Downloader window against loopback TCP boards, which the Bluetooth stub reaches through
 * its device list. One test starts BootDevice.exe under mono, flashes a generated HEX file into
 * it, and expects a green list with the progress bar at 1000. Other tests use devices without a
 * port, a listener that never answers, a missing HEX file and boards that go silent, and expect an
 * OrangeRed list. A theory feeds reply frames one byte at a time into the private ReceiveHandler.
 * The windows' private fields are read through Field.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using InTheHand.Net.Sockets;
using ZenriMex.Properties;
using Xunit;

namespace ZenriMex.Tests
{
    public class DownloaderTests
    {
        [Fact]
        public void DownloadFlashesHexFileIntoBootDevice()
        {
            int port = FreePort();
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BootDevice.exe");
            using (var device = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    // BootDevice prints its listening line only after listener.Start, so reading
                    // that line first means the download can connect.
                    device.StandardOutput.ReadLine();
                    var hex = Path.GetTempFileName();
                    // The 04 record sets the upper address to 0x08000000. The 15 data records then
                    // fill 0x08000000 to 0x080000EF: record i holds the bytes i to i+15 at offset
                    // i*16. The 01 record ends the file.
                    File.WriteAllLines(hex, new[] { Record(0x04, 0, 0x08, 0x00) }
                        .Concat(Enumerable.Range(0, 15).Select(i => Record(0x00, i * 16, Enumerable.Range(i, 16).Select(b => (byte)b).ToArray())))
                        .Concat(new[] { Record(0x01, 0) }));

                    var dl = OpenAndWait(hex, "001583000010,DalneLor550 BOOT," + port)[0];

                    Assert.Equal(Color.PaleGreen, Field<ListBox>(dl, "listBox1").BackColor);
                    Assert.Equal(1000, Field<ProgressBar>(dl, "progressBar1").Value);
                    // BootDevice prints "disconnected" once the stream it serves ends or fails, so
                    // this task completes only after the window has dropped the connection.
                    var disconnected = Task.Run(() => { while (device.StandardOutput.ReadLine() != "disconnected") { } });
                    dl.Close();
                    // Both conditions must hold: the device side has closed, and the window's
                    // RxWorker is no longer busy.
                    Ui.PumpUntil(() => disconnected.IsCompleted && !Field<BackgroundWorker>(dl, "RxWorker").IsBusy, 10);
                }
                finally
                {
                    // BootDevice accepts connections in an endless loop and never exits by itself.
                    device.Kill();
                }
            }
        }

        [Fact]
        public void DownloadReportsFailedConnectionAndMissingHexFileInRed()
        {
            // This listener never accepts a connection, so the second device can connect but gets
            // no answer.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The first device's port field is empty, so the stub's Connect throws HostUnreachable
            // for it. Both windows get a HEX path that does not exist.
            var windows = OpenAndWait("/nonexistent.hex", "001583000020,DalneLor550 BOOT,", "001583000021,DalneLor550 BOOT," + port);
            listener.Stop();

            Assert.All(windows, w => Assert.Equal(Color.OrangeRed, Field<ListBox>(w, "listBox1").BackColor));
            // Skip(1) leaves the list's first line unchecked.
            Assert.Equal(new object[] { Resources.String6, Resources.String7 }, Field<ListBox>(windows[0], "listBox1").Items.Cast<object>().Skip(1));
            Assert.Equal(Resources.String8, Field<ListBox>(windows[1], "listBox1").Items.Cast<object>().Last());
            foreach (var w in windows)
                w.Close();
        }

        /// <summary>
        /// Boards that answer only their first requests, the boot version and the erase, then fall
        /// silent: each download stops in red after the step that waited, and one whose erase got no
        /// answer writes nothing.
        /// </summary>
        [Fact]
        public void DownloadStopsInRedWhenTheDeviceFallsSilent()
        {
            var hex = Path.GetTempFileName();
            File.WriteAllLines(hex, new[] { Record(0x00, 0, 1, 2, 3, 4), Record(0x01, 0) });
            var steps = new[] { Resources.String9, Resources.String10, Resources.String12 };
            // Device n gets a board that answers its first n requests: 0 means none, 1 means only
            // the boot version, and 2 means the version and the erase. Device n is paired with
            // steps[n].
            var windows = OpenAndWait(hex, steps.Select((s, n) => "00158300004" + n + ",DalneLor550 BOOT," + AnswersFirst(n)).ToArray());

            for (int n = 0; n < steps.Length; n++)
            {
                var items = Field<ListBox>(windows[n], "listBox1").Items.Cast<string>().ToList();
                Assert.Equal(Color.OrangeRed, Field<ListBox>(windows[n], "listBox1").BackColor);
                // The second-to-last line names the step that got no answer; the last line must
                // end with String15.
                Assert.EndsWith(steps[n], items[items.Count - 2]);
                Assert.EndsWith(Resources.String15, items.Last());
                windows[n].Close();
            }
        }

        /// <summary>
        /// Jump replies, handled without the window or the HEX file: [0x05, 0x10] ends with an
        /// escaped 0x10 before its CRC, and [0x05, 0x79] has the CRC 0x104B, so an escaped 0x10
        /// stands before the terminator.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x01, 0x05, 0x10, 0x10, 0xC4, 0xED, 0x04 })]
        [InlineData(new byte[] { 0x01, 0x05, 0x79, 0x4B, 0x10, 0x10, 0x04 })]
        public void RepliesWithEscapedEscapeAreHandedOn(byte[] frame)
        {
            Ui.DevicesInRange("001583000030,DalneLor550 BOOT,");
            using (var dl = new Downloader(new BluetoothClient(null).DiscoverDevices(1, true, true, true, false)[0], "", false))
            {
                // Each call passes one byte, so the handler must carry the frame's state from call
                // to call.
                var receive = typeof(Downloader).GetMethod("ReceiveHandler", BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (byte b in frame)
                    receive.Invoke(dl, new object[] { new[] { b } });
                Assert.True(Field<bool>(dl, "_response"));
            }
        }

        /// <summary>
        /// Opens a Downloader for each device in range the way BluetoothManager does, beside a main
        /// window whose manager is initialised, and waits until each list turns green or red.
        /// </summary>
        private static Downloader[] OpenAndWait(string hexPath, params string[] devicesInRange)
        {
            Ui.DevicesInRange(devicesInRange);
            Program.mForm = new MainForm();
            // OpenAndWait returns only if Init on the new main window's manager succeeds.
            Assert.True(Program.mForm.Bt.Init());
            // Asking for authenticated, remembered and unknown devices returns every device in
            // range, up to 255. The stub keeps them in its file's line order, and the tests index
            // windows by that order.
            var windows = new BluetoothClient(null).DiscoverDevices(255, true, true, true, false).Select(d => new Downloader(d, hexPath, false)).ToArray();
            foreach (var w in windows)
                w.Show();
            // Waits up to 60 for every list to settle at PaleGreen or OrangeRed.
            Ui.PumpUntil(() => windows.All(w => new[] { Color.PaleGreen, Color.OrangeRed }.Contains(Field<ListBox>(w, "listBox1").BackColor)), 60);
            return windows;
        }

        /// <summary>
        /// Listens on a loopback port for one board that answers its first requests in the order the
        /// download sends them, boot version 2.2 and then the erase, and reads on without answering.
        /// </summary>
        private static int AnswersFirst(int answers)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Replies are sent in request order: first the boot version 2.2, then a bare erase
            // acknowledgement.
            var replies = new[] { new byte[] { 0x01, 2, 2 }, new byte[] { 0x02 } };
            Task.Run(() =>
            {
                var stream = listener.AcceptTcpClient().GetStream();
                bool escaped = false;
                // With answers set to 0, the task accepts the connection and reads nothing.
                for (int request = 0; request < answers;)
                {
                    int b = stream.ReadByte();
                    // Only an unescaped 0x04 ends a request, so an escaped 0x04 inside the data
                    // does not trigger a reply.
                    if (!escaped && b == 0x04)
                    {
                        var reply = replies[request++];
                        // Replies are framed the same way as Command: the CRC goes little-endian
                        // after the payload, then MakePacket escapes and delimits the result.
                        ushort crc = HexManager.CalculateCrc(reply, (uint)reply.Length);
                        var packet = HexManager.MakePacket(reply.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray());
                        stream.Write(packet, 0, packet.Length);
                    }
                    // An unescaped 0x10 sets the flag, and the byte after it clears the flag. In
                    // the pair 10 10, the second 0x10 is data and does not start a new escape.
                    escaped = !escaped && b == 0x10;
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static T Field<T>(object o, string name)
        {
            // GetField returns null for an unknown name, so a misspelled field name fails here
            // with a NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and then released for
            // BootDevice.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Record(byte type, int address, params byte[] data)
        {
            // The record's bytes are the length, the high and low bytes of a 16-bit address, the
            // type, and then the data.
            var bytes = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, type }.Concat(data).ToList();
            // The checksum is the low byte of the negated sum. For Record(0x01, 0) the bytes 00 00
            // 00 01 sum to 1, giving FF, so the line is ":00000001FF". Record(0x04, 0, 0x08, 0x00)
            // sums to 0x0E, giving F2.
            bytes.Add((byte)-bytes.Sum(b => b));
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2")));
        }
    }
}
