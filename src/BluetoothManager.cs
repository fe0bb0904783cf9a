/*
 * Finds nearby Bluetooth devices in a repeating background loop and opens a firmware download
 * window for each device whose address matches. SearchTask calls Init, which builds the local
 * client, discovery component and lists from the primary radio, then starts an asynchronous
 * discovery. Progress events add each device to _searchList under a lock and send matching ones to
 * StartDownloadWindow on the main form's thread. The complete event copies _searchList into
 * DeviceList on that thread and clears _wait, and the loop then waits ten seconds before searching
 * again. Pairing and ConnectNew reuse the endpoint set in Init, so Init must run before them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace ZenriMex
{
    public class BluetoothManager
    {
        #region Variables
        private string _targetName = "DalneLor550 BOOT";

        /// <summary>
        /// Holds the devices from the latest completed discovery. It is rebuilt from _searchList
        /// each time a discovery completes.
        /// </summary>
        public BindingList<BluetoothDeviceInfo> DeviceList;

        private BluetoothClient _localClient;
        private BluetoothComponent _localComponent;
        private BluetoothEndPoint _localEndpoint;

        private BluetoothAddress _mac;
        /// <summary>
        /// Collects devices while a discovery runs. The library's event thread writes it and the
        /// form thread drains it, so both sides lock it.
        /// </summary>
        private List<BluetoothDeviceInfo> _searchList;
        /// <summary>
        /// True while a discovery is in progress. SearchTask sets it, and the completion task
        /// clears it on the form thread.
        /// </summary>
        private bool _wait;
        /// <summary>
        /// Devices that have already been offered a download window. Entries are only added here,
        /// so each device is offered once.
        /// </summary>
        public BindingList<BluetoothDeviceInfo> RunList;
        /// <summary>
        /// Open Downloader windows. Disposed ones are pruned before a new window is considered.
        /// </summary>
        private List<Downloader> _runningDownload = new List<Downloader>();
        #endregion

        #region Bluetooth에 연결된 장치 중 타겟 장치를 찾는다.
        private void SearchStart()
        {
            // Asks for up to 255 devices, including authenticated, remembered and unknown ones.
            // Results arrive through the progress and complete handlers that Init wires up.
            _localComponent.DiscoverDevicesAsync(255, true, true, true, true, null);
        }

        private void DiscoverDevicesCompleteTask()
        {
            // Cleared before refilling, so the list shows only the latest round and not an
            // accumulation of all rounds.
            DeviceList.Clear();
            lock (_searchList)
            {
                foreach (var d in _searchList)
                {
                    DeviceList.Add(d);
                }
                _searchList.Clear();
            }
            Program.mForm.GridUpdate();
            // Releases the SearchTask loop, which then sleeps 10 s and starts the next discovery.
            _wait = false;
        }

        private void component_DiscoverDevicesComplete(object sender, DiscoverDevicesEventArgs e)
        {
            // Invoke runs the copy on the main form's thread and blocks this event thread until it
            // finishes.
            Program.mForm.Invoke(new MethodInvoker(DiscoverDevicesCompleteTask));
        }

        /// <summary>
        /// Blocks the caller with Thread.Sleep, so it is meant to run off the UI thread; every form
        /// access goes through Invoke.
        /// </summary>
        public void SearchTask()
        {
            if (!Init())
            {
                MessageBox.Show("블루투스 장치를 찾지 못했습니다.\r\nPC에 블루투스 통신이 가능한지 확인하고 다시 시도하십시오.", "오류", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                // If no radio is found, the main form is closed through Invoke and no search is
                // started.
                Program.mForm.Invoke(new MethodInvoker(() => { Program.mForm.Close(); }));
                return;
            }

            _wait = true;
            SearchStart();

            // In simple mode the loop ends once a download window exists. For example, SimpleMode
            // true with one Downloader listed gives false || false, so the loop stops. Outside
            // simple mode it repeats indefinitely.
            while (!Program.mForm.SimpleMode || _runningDownload.Count == 0)
            {
                if (_wait)
                {
                    Thread.Sleep(100);
                    continue;
                }

                // A completed round is followed by a 10 s pause and then a new discovery.
                Thread.Sleep(10000);
                _wait = true;
                SearchStart();
            }
        }

        
        
        /// <summary>
        /// Returns false without touching any field when no primary radio is present. Each
        /// successful call replaces the component, the handlers and all three lists.
        /// </summary>
        public bool Init()
        {
            if (BluetoothRadio.PrimaryRadio == null) return false;
            _mac = BluetoothRadio.PrimaryRadio.LocalAddress;

            // This endpoint, bound to the local address and the serial port service, is reused by
            // every ConnectNew call.
            _localEndpoint = new BluetoothEndPoint(_mac, BluetoothService.SerialPort);
            _localClient = new BluetoothClient(_localEndpoint);
            _localComponent = new BluetoothComponent(_localClient);

            _localComponent.DiscoverDevicesProgress += component_DiscoverDevicesProgress;
            _localComponent.DiscoverDevicesComplete += component_DiscoverDevicesComplete;

            DeviceList = new BindingList<BluetoothDeviceInfo>();
            _searchList = new List<BluetoothDeviceInfo>();
            RunList = new BindingList<BluetoothDeviceInfo>();

            return true;
        }

        private void component_DiscoverDevicesProgress(object sender, DiscoverDevicesEventArgs e)
        {
            for (var i = 0; i < e.Devices.Length; i++)
            {
                // Every reported device goes into _searchList, whether it matches or not.
                lock (_searchList) _searchList.Add(e.Devices[i]);

                // Only devices whose address text contains this substring get a download window.
                if (e.Devices[i].DeviceAddress.ToString().Contains("001583"))
                {
                    if (!RunList.Contains(e.Devices[i]))
                    {
                        // The lambda reads the loop variable i. Invoke is synchronous, so it runs
                        // before i advances.
                        Program.mForm.Invoke(new MethodInvoker(() => { StartDownloadWindow(e.Devices[i]); }));
                    }
                }
            }
        }

        private void StartDownloadWindow(BluetoothDeviceInfo d)
        {
            // Iterates backwards, so RemoveAt does not shift entries that have not been checked
            // yet.
            for (int i = _runningDownload.Count - 1; i >= 0; i--)
            {
                if(_runningDownload[i].IsDisposed)
                    _runningDownload.RemoveAt(i);
            }

            // At most two downloads run at once. A match found while two are running is not added
            // to RunList, so it can be offered again on a later progress event.
            if (_runningDownload.Count < 2)
            {
                // The device is added before the confirmation, so answering No still prevents it
                // from being offered again.
                RunList.Add(d);
                if (Program.mForm.SimpleMode)
                {
                    if (MessageBox.Show("다음 장치에 FW 다운로드를 시작합니다.\r\n\r\n장치이름 : " + d.DeviceName + "\r\n장치주소 : " + d.DeviceAddress + "\r\n\r계속 하시겠습니까?", "확인", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) == DialogResult.No)
                    {
                        return;
                    }
                }

                var dl = new Downloader(d, Program.mForm.HexPath, Program.mForm.SimpleMode);
                // The first window goes at y 30. Otherwise the window goes at y 270, directly
                // below a 240-pixel-high window at 30.
                if(_runningDownload.Count == 0)
                    dl.SetBounds(640, 30, 480, 240);
                else
                    dl.SetBounds(640, 270, 480, 240);
                _runningDownload.Add(dl);
                dl.Show();
                Program.mForm.GridUpdate();
            }
        }

        /// <summary>
        /// 타겟 장치와 페어링이 되어 있지 않다면 페어링 을 시도한다
        /// </summary>
        /// <param name="device"></param>
        public bool Pairing(BluetoothDeviceInfo device)
        {
            var paired = false;
            // Asks only for authenticated devices, so a match means the device is already paired and
            // no PIN request is needed.
            var devices = _localClient.DiscoverDevices(255, true, false, false, false);
            // Only a device already in the authenticated list counts as paired.
            foreach (var d in devices)
            {
                if (!device.Equals(d)) continue;
                paired = true;
                break;
            }

            if (paired) return paired;

            // An unpaired device gets a pairing request with a fixed PIN, and the result of that
            // request is returned.
            return BluetoothSecurity.PairRequest(device.DeviceAddress, "1234");
        }

        /// <summary>
        /// bluetooth serial port service를 이용해서 블루투스 연결을 시도한다
        /// </summary>
        /// <param name="device"></param>
        public void Connect(BluetoothDeviceInfo device)
        {
            device.SetServiceState(BluetoothService.SerialPort, true);
        }

        public bool ConnectNew(BluetoothDeviceInfo device, out BluetoothClient localClient, out BluetoothComponent localComponent)
        {
            // Each call creates a separate client on the shared local endpoint, so each download
            // has its own connection. The out values are set even when the connect fails.
            localClient = new BluetoothClient(_localEndpoint);
            localComponent = new BluetoothComponent(localClient);
            localClient.SetPin("1234");

            try
            {
                // Any exception from Connect is swallowed, and the method returns false so the
                // caller can retry.
                localClient.Connect(device.DeviceAddress, BluetoothService.SerialPort);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        #endregion



        #region SerialPort 처리

        /// <summary>
        /// bluetooth serial port service가 종료된 후
        /// windows service에 등록된 COM Port 이름을 가져와서 이름을 반환한다.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public string GetComPortName(BluetoothDeviceInfo device)
        {
            // Queries WMI Win32_SerialPort instances and returns the DeviceID of the first one
            // whose PNPDeviceID contains the device's address text. Returns an empty string when
            // none matches.
            var retStr = "";
            var cls = new System.Management.ManagementClass("Win32_SerialPort");
            var collection = cls.GetInstances();

            var mac = device.DeviceAddress.ToString();
            foreach (System.Management.ManagementObject d in collection)
            {
                if (d["PNPDeviceID"].ToString().Contains(mac))
                {
                    retStr = d["DeviceID"].ToString();
                    // Each management object is disposed, including the matching one before the
                    // loop breaks.
                    d.Dispose();
                    break;
                }
                d.Dispose();
            }
            collection.Dispose();
            cls.Dispose();
            return retStr;
        }


        public void CreateSerialPort()
        {
        }

        public void GetSerialPort()
        {
        }
        #endregion
    }
}
