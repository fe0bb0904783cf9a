/*
 * Flashes firmware from a hex file to one Bluetooth device over a serial port profile connection,
 * in a window that shows progress and a log. On load, DownloadWorker pairs and connects through
 * BluetoothManager, starts RxWorker to read the stream, then sends the boot version, erase, data,
 * CRC check and jump commands in turn. RxWorker passes bytes to ReceiveHandler; RecvPacket
 * unescapes each frame and checks its CRC, and HandleResponse sets _response, which DownloadWorker
 * polls in WaitForResponse. During writing, HandleResponse sends each next packet itself from the
 * receive thread. _response, _writeLineNum and _verifyFlashSuccess are shared between the two
 * worker threads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ZenriMex.Properties;

namespace ZenriMex
{
    public partial class Downloader : Form
    {
        private readonly InTheHand.Net.Sockets.BluetoothDeviceInfo _device;
        /// <summary>
        /// Framed write packets, each built from up to eleven lines of the hex file. It stays null
        /// until ReadHex runs after the erase step.
        /// </summary>
        private List<byte[]> _hexRecord;
        private HexManager _hm;
        /// <summary>
        /// Bytes received but not yet closed by a terminator. Only the RxWorker thread uses it.
        /// </summary>
        private readonly List<byte> _recvData = new List<byte>();
        /// <summary>
        /// Cleared before each command is sent and set by HandleResponse when the matching reply
        /// arrives.
        /// </summary>
        private bool _response;
        /// <summary>
        /// Index of the next packet to send. WaitForResponse watches it for changes to extend its
        /// timeout.
        /// </summary>
        private int _writeLineNum;
        private System.Net.Sockets.NetworkStream _bluetoothStream;
        private InTheHand.Net.Sockets.BluetoothClient _bluetoothClient;
        private DateTime _writeStartTime;
        /// <summary>
        /// Set by the 0x04 checksum reply before _response, so it is valid once that wait succeeds.
        /// </summary>
        private bool _verifyFlashSuccess;

        /// <summary>
        /// The download starts when the window loads, once it has the handle that the worker's Invoke
        /// calls need, so the window runs the whole flashing sequence as soon as it opens. hidePath
        /// hides the address and path panels.
        /// </summary>
        public Downloader(InTheHand.Net.Sockets.BluetoothDeviceInfo device, string hexPath, bool hidePath)
        {
            _device = device;
            InitializeComponent();
            textBoxMac.Text = _device.DeviceAddress.ToString();
            this.Text = Resources.Downloader_Downloader_펌웨어_업데이트___ + textBoxMac.Text;
            textBoxPath.Text = hexPath;
            
            if (hidePath)
            {
                panel2.Visible = false;
                panel4.Visible = false;
                panel3.Height = 26;
            }
        }

        private void Downloader_Load(object sender, EventArgs e)
        {
            DownloadWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Bytes build up until an unescaped 0x04 terminator, meaning one not preceded by a 0x10
        /// escape; a 0x10 that is itself escaped escapes nothing. Exactly one frame is handed to
        /// RecvPacket and removed from the buffer. Any bytes after it stay in the buffer for later
        /// calls.
        /// </summary>
        private void ReceiveHandler(byte[] res)
        {
            if (res == null) return;

            
            _recvData.AddRange(res);
            // For example, 10 04 04 is one frame of three bytes, because the first 04 follows an
            // escape. With 10 10 04, the second 10 resets befData to 0, so the 04 ends the frame.
            byte befData = 0;
            for (int i = 0; i < _recvData.Count; i++)
            {
                byte data = _recvData[i];
                if (befData != 0x10 && data == 0x04)
                {
                    var dataArray = new byte[i+1];
                    _recvData.CopyTo(0, dataArray, 0, i+1);
                    RecvPacket(dataArray, i+1);
                    _recvData.RemoveRange(0, i+1);
                    return;
                }
                befData = (befData == 0x10 && data == 0x10) ? (byte)0 : data;
            }
        }

        /// <summary>
        /// Decodes one frame. 0x10 escapes the byte after it, an unescaped 0x01 starts the frame,
        /// and an unescaped 0x04 ends it. The last two decoded bytes are a little-endian CRC over
        /// the bytes before them. For example, decoded 03 A1 B2 gives crc 0xB2A1, checked against
        /// the CRC of one byte.
        /// </summary>
        private void RecvPacket(byte[] raw, int size)
        {
            ArrayList decodingArray = new ArrayList();
            bool bTransformed = false;
            int rawIdx = 0;
            foreach (byte data in raw)
            { 
                if (data == 0x10)
                {
                    if(bTransformed)
                    {
                        decodingArray.Add(data);
                        bTransformed = false;
                    }
                    else
                        bTransformed = true;
                }
                else if (data == 0x01)
                {
                    if (bTransformed)
                    {
                        decodingArray.Add(data);
                        bTransformed = false;
                    }
                    else
                    {
                        // An unescaped start byte discards anything decoded before it.
                        decodingArray.Clear();
                    }
                }
                else if (data == 0x04)
                {
                    if (bTransformed)
                    {
                        decodingArray.Add(data);
                        bTransformed = false;
                    }
                    else if (decodingArray.Count >= 2)
                    {
                        ushort crc = Convert.ToUInt16(((byte)decodingArray[decodingArray.Count - 1]) << 8);
                        crc |= ((byte)decodingArray[decodingArray.Count - 2]);

                        byte[] decodedData = (byte[])decodingArray.ToArray(typeof(byte));

                        // On a CRC mismatch the frame is ignored, so the waiting step eventually
                        // times out. The array passed on still ends with the two CRC bytes.
                        if (HexManager.CalculateCrc(decodedData, Convert.ToUInt32(decodingArray.Count - 2)) == crc)
                        {
                            HandleResponse(decodedData);
                        }
                    }
                }
                else
                {
                    decodingArray.Add(data);
                }
                
                rawIdx++;
                // Called from ReceiveHandler, size equals raw.Length, so the whole frame is
                // processed.
                if(rawIdx >= size)
                    break;
            }
        }
        
        private void HandleResponse(byte[] rxData)
        {
            // Dispatches on the first decoded byte, a command code. Unknown codes are ignored and
            // leave _response unchanged.
            switch (rxData[0])
            {
                case 0x01:
                {
                    if (rxData.Length < 3) break;
                    int MajorVer = rxData[1];
                    int MinorVer = rxData[2];
                    this.Invoke(new MethodInvoker(()=> { listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + Resources.String1 + " " + MajorVer + "." + MinorVer); }));
                    _response = true;
                }
                    break;
                case 0x02:
                {
                    this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + Resources.String2); }));
                    _response = true;
                }
                    break;
                case 0x03:
                {
                    // Write acknowledgements send the next packet from this receive thread.
                    // _response is set only when no packets remain, which ends the single wait
                    // that covers the whole write.
                    if (!WriteFlash(_bluetoothStream))
                    {
                        _response = true;
                    }
                }
                    break;
                case 0x04:
                {
                    if (rxData.Length < 3) break;
                    // The device's checksum is little-endian in bytes 1 and 2. For example, 34 12
                    // gives 0x1234, which is compared with the value computed from the file.
                    ushort chkSum = Convert.ToUInt16(((rxData[2] << 8) & 0xFF00) |  (rxData[1] & 0xFF));
                    uint address;
                    uint endAddress;
                    if (chkSum == _hm.VerifyFlash(out address, out endAddress, textBoxPath.Text))
                    {
                        this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + Resources.String3); }));
                        _verifyFlashSuccess = true;
                    }
                    else
                    {
                        this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + Resources.String4); }));
                        _verifyFlashSuccess = false;
                    }
                    _response = true;
                }
                    break;
                case 0x05:
                {
                    _response = true;
                }
                    break;
            }
        }

        /// <summary>
        /// Runs the steps in order: connect, boot version, erase, write, verify and jump. Each step
        /// waits in WaitForResponse before the next starts, and the download stops when a step gets
        /// no reply. The progress bar's maximum is 1000.
        /// </summary>
        private void DownloadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + Resources.String5); }));

            Program.mForm.Bt.Pairing(_device);
			
			InTheHand.Net.Sockets.BluetoothClient bt = null;
			InTheHand.Net.Bluetooth.BluetoothComponent bc = null;
            bool result = false;
			// Up to three attempts with 5 s between them. The sleep also follows the last failure,
			// so three failures add 15 s on top of the connect attempts.
			for(int t = 0; t < 3; t++)
			{
				result = Program.mForm.Bt.ConnectNew(_device, out bt, out bc);
				if (result) break;
				Thread.Sleep(5000);
			}
			
            if (!result)
            {
                this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(Resources.String6); }));
                this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(Resources.String7); }));
                this.Invoke(new MethodInvoker(() => { listBox1.BackColor = Color.OrangeRed; }));
                return;
			}
            
			_bluetoothClient = bt;
			_bluetoothStream = bt.GetStream();
			// The short read timeout matters little, because RxWorker reads only when
			// DataAvailable is true.
			_bluetoothStream.ReadTimeout = 5;
			// The reader starts before any command is sent, so no reply arrives unread.
			RxWorker.RunWorkerAsync();
			Thread.Sleep(5000);
			
			_hm = new HexManager();

            // Check file
            if (!File.Exists(textBoxPath.Text))
            {
                this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(Resources.String8); }));
                this.Invoke(new MethodInvoker(() => { listBox1.BackColor = Color.OrangeRed; }));
                return;
            }

            this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + Resources.String9); }));
            this.Invoke(new MethodInvoker(() => { progressBar1.Value = 50; }));
            
            byte[] tx = _hm.SendBootVersion();
            // _response is cleared before the write, so a fast reply cannot be erased after it
            // sets the flag.
            _response = false;
            _bluetoothStream.Write(tx, 0, tx.Length);
            if (!WaitForResponse()) return;
            this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " +Resources.String10); }));
            this.Invoke(new MethodInvoker(() => { progressBar1.Value = 100; }));

            tx = _hm.SendEraseFlash();
            _response = false;
            _bluetoothStream.Write(tx, 0, tx.Length);
            if (!WaitForResponse()) return;

            // Packets are built only after a successful erase, using the HexManager created above.
            ReadHex();
            this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + Resources.String11); }));
            this.Invoke(new MethodInvoker(() => { progressBar1.Value = 200; }));

            _response = false;
            this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + Resources.String12); }));
            _writeLineNum = 0;
            _writeStartTime = DateTime.Now;
            // Sends only the first packet. Later packets are sent by HandleResponse, and this wait
            // returns after the last one is acknowledged or 3 s pass without progress.
            WriteFlash(_bluetoothStream);
            if (!WaitForResponse()) return;
            this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + Resources.String13); }));
            // 900 marks the end of the write range, 200 + 700.
            this.Invoke(new MethodInvoker(() => { progressBar1.Value = 900; }));
            
            tx = _hm.SendGetCrc(textBoxPath.Text);
            _response = false;
            _bluetoothStream.Write(tx, 0, tx.Length);
            if (!WaitForResponse()) return;

            if (_verifyFlashSuccess)
            {
                this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + Resources.String14); }));
                this.Invoke(new MethodInvoker(() => { progressBar1.Value = 1000; }));
                // The jump command is sent without waiting for a reply.
                tx = _hm.SendJumpToApp();
                _bluetoothStream.Write(tx, 0, tx.Length);
                this.Invoke(new MethodInvoker(() => { listBox1.BackColor = Color.PaleGreen; }));
            }
            else
            {
                this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + Resources.String15); }));
                this.Invoke(new MethodInvoker(() => { listBox1.BackColor = Color.OrangeRed; }));
            }

        }

        /// <summary>
        /// Waits at most 3 s for _response from the receive thread. While writing, each acknowledged
        /// packet sends the next one, which gets 3 s of its own. Without a reply the list shows the
        /// failure in red and false is returned.
        /// </summary>
        private bool WaitForResponse()
        {
            int timeout = 0;
            int writeLineNum = _writeLineNum;
            // 300 polls of 10 ms each make the 3 s limit.
            while (!_response && timeout < 300)
            {
                // The count restarts whenever another packet was sent since the previous 10 ms
                // poll.
                if (writeLineNum != _writeLineNum) timeout = 0;
                writeLineNum = _writeLineNum;
                timeout++;
                Thread.Sleep(10);
            }
            if (!_response)
            {
                this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + Resources.String15); }));
                this.Invoke(new MethodInvoker(() => { listBox1.BackColor = Color.OrangeRed; }));
            }
            return _response;
        }

        private void ReadHex()
        {
            // Each packet is 0x03, the decoded bytes of up to eleven lines and a little-endian CRC
            // over both, wrapped by MakePacket.
            _hexRecord = new List<byte[]>();

            using (var sr = new StreamReader(textBoxPath.Text))
            {
                sr.BaseStream.Seek(0x0, SeekOrigin.Begin);
                var data = new byte[1024];
                uint lenByte = 0;
                bool fEof = false;

                while (true)
                {
                    for (int i = 0; i < 11; i++)    //한번에 11라인씩 읽음.
                    {
                        string strLine = sr.ReadLine();
                        if (strLine == null)
                        {
                            fEof = true;
                            break;
                        }

                        // Drops the first character of each line. The decoded bytes are appended
                        // to data at offset lenByte, and the returned count advances lenByte.
                        lenByte += _hm.ConvertAsciiToHex(strLine.ToCharArray(1, strLine.Length - 1), data, lenByte);
                    }

                    var txBuffTmp = new ArrayList();

                    //Packet command
                    txBuffTmp.Add(Convert.ToByte(0x03)); //Command
                    for (int i = 0; i < lenByte; i++)
                    {
                        txBuffTmp.Add(data[i]);
                    }

                    var makeCrcBuff = (byte[])txBuffTmp.ToArray(typeof(byte));
                    ushort crc = HexManager.CalculateCrc(makeCrcBuff, Convert.ToUInt32(makeCrcBuff.Length));
                    txBuffTmp.Add(Convert.ToByte(crc & 0xFF));
                    txBuffTmp.Add(Convert.ToByte(crc >> 8));

                    _hexRecord.Add(HexManager.MakePacket((byte[])txBuffTmp.ToArray(typeof(byte))));

                    data = new byte[1024];
                    lenByte = 0;
                    // A partial last group still becomes a packet. If the line count is a multiple
                    // of 11, the final packet holds only the command byte and its CRC.
                    if (fEof) break;
                }
            }
        }

        /// <summary>
        /// Tx 한 라인씩 Tx하고 Return true.
        /// Tx할게 없으면 Return false.
        /// </summary>
        /// <param name="st"></param>
        /// <returns></returns>
        private bool WriteFlash(System.Net.Sockets.NetworkStream st)
        {
            if (_hexRecord.Count == _writeLineNum) return false;

            // Maps packets sent onto the 200 to 900 range. For example, 50 of 100 packets gives
            // 200 + 350 = 550.
            this.Invoke(new MethodInvoker(() => { progressBar1.Value = 200 + (700 * _writeLineNum / _hexRecord.Count); }));

            // Every 20 packets after the first, the last log entry is replaced so the progress
            // line updates in place. The estimate scales the elapsed time by total over sent: 20
            // of 200 packets in 10 s gives a finish 100 s after the start, about 90 s away.
            if (_writeLineNum % 20 == 0 && _writeLineNum != 0)
            {
                this.Invoke(new MethodInvoker(() => { listBox1.Items.RemoveAt(listBox1.Items.Count - 1); }));
                var estTime = _writeStartTime.AddSeconds((DateTime.Now.Subtract(_writeStartTime).TotalSeconds / _writeLineNum * _hexRecord.Count));
                var sTime = new TimeSpan(0, 0, (int)estTime.Subtract(DateTime.Now).TotalSeconds);
                this.Invoke(new MethodInvoker(() => { listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + Resources.String16 + " " + (100*_writeLineNum/_hexRecord.Count) + "%        " + Resources.String17 + " " + estTime.ToString("HH:mm:ss") + " (" + sTime.ToString() + ")"); }));
            }
            
            st.Write(_hexRecord[_writeLineNum], 0, _hexRecord[_writeLineNum].Length);
            // The index is incremented after the write, which lets WaitForResponse see progress
            // and restart its timeout.
            _writeLineNum++;
            return true;
        }

        /// <summary>
        /// Reads one byte at a time until the window closes. Each byte is passed to ReceiveHandler
        /// on this thread.
        /// </summary>
        private void RxWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var data = new byte[1];
            while (!RxWorker.CancellationPending)
            {
                // Polls with a 1 ms sleep instead of blocking in Read, so the cancellation check
                // runs often.
                if (_bluetoothStream.DataAvailable)
                {
                    if(_bluetoothStream.Read(data, 0, 1) > 0)
                        ReceiveHandler(data);
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
        }


        private void Downloader_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Cancellation ends the read loop at its next check. The stream and client are still
            // null if connecting failed, which the null checks allow for.
            RxWorker.CancelAsync();
            if (_bluetoothStream != null) _bluetoothStream.Close();
            if (_bluetoothClient != null) _bluetoothClient.Close();
        }
    }
}
