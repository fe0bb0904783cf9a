// Stand-in for the 32feet.NET library (assembly InTheHand.Net.Personal) and the Bluetooth radio.
// The real library is not served by NuGet and its stacks are Windows-only. Only the members that
// ZenriMex calls are here. The environment variable BLUETOOTH_DEVICES points it at this machine:
// unset, there is no radio; set, it names a text file of the devices in range, one a line,
// "ADDRESS,NAME,PORT" (12 hex digits; the loopback TCP port where that device's stand-in listens,
// empty for a device that accepts no connection). The file is read at each discovery.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly ulong _value;

        internal BluetoothAddress(ulong value)
        {
            _value = value;
        }

        internal static BluetoothAddress Parse(string hex)
        {
            return new BluetoothAddress(ulong.Parse(hex.Trim(), NumberStyles.HexNumber));
        }

        public override string ToString()
        {
            return _value.ToString("X12");
        }

        public override bool Equals(object obj)
        {
            return obj is BluetoothAddress other && other._value == _value;
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }
    }

    public class BluetoothEndPoint
    {
        /// <summary>The stand-in has one radio, so the local end point selects nothing.</summary>
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public class BluetoothRadio
    {
        /// <summary>Null when BLUETOOTH_DEVICES is unset: this machine has no radio.</summary>
        public static BluetoothRadio PrimaryRadio =>
            Environment.GetEnvironmentVariable(DevicesInRange.Variable) == null ? null : new BluetoothRadio();

        public BluetoothAddress LocalAddress => new BluetoothAddress(0);
    }

    public static class BluetoothService
    {
        /// <summary>The Serial Port Profile's service class.</summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public static class BluetoothSecurity
    {
        /// <summary>Pairs a device in range, whatever the PIN; false for an address not in range.</summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            if (DevicesInRange.Find(device) == null) return false;
            lock (DevicesInRange.Paired) DevicesInRange.Paired.Add(device);
            return true;
        }
    }

    public class DiscoverDevicesEventArgs : EventArgs
    {
        public DiscoverDevicesEventArgs(BluetoothDeviceInfo[] devices)
        {
            Devices = devices;
        }

        public BluetoothDeviceInfo[] Devices { get; }
    }

    public class BluetoothComponent
    {
        private readonly BluetoothClient _client;

        public BluetoothComponent(BluetoothClient client)
        {
            _client = client;
        }

        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesProgress;
        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesComplete;

        /// <summary>Raises DiscoverDevicesProgress with the devices found, then DiscoverDevicesComplete, from a worker thread.</summary>
        public void DiscoverDevicesAsync(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly, object state)
        {
            Task.Run(() =>
            {
                var found = new DiscoverDevicesEventArgs(_client.DiscoverDevices(maxDevices, authenticated, remembered, unknown, discoverableOnly));
                DiscoverDevicesProgress?.Invoke(this, found);
                DiscoverDevicesComplete?.Invoke(this, found);
            });
        }
    }

    internal static class DevicesInRange
    {
        internal const string Variable = "BLUETOOTH_DEVICES";
        internal static readonly HashSet<BluetoothAddress> Paired = new HashSet<BluetoothAddress>();

        internal static List<BluetoothDeviceInfo> Read()
        {
            var path = Environment.GetEnvironmentVariable(Variable);
            var devices = new List<BluetoothDeviceInfo>();
            if (path == null || !File.Exists(path)) return devices;
            foreach (var line in File.ReadAllLines(path))
            {
                var fields = line.Split(',');
                if (fields.Length < 3) continue;
                var port = fields[2].Trim();
                devices.Add(new BluetoothDeviceInfo(BluetoothAddress.Parse(fields[0]), fields[1].Trim(), port.Length == 0 ? 0 : int.Parse(port)));
            }
            return devices;
        }

        internal static BluetoothDeviceInfo Find(BluetoothAddress address)
        {
            return Read().FirstOrDefault(d => d.DeviceAddress.Equals(address));
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(BluetoothAddress address, string name, int port)
        {
            DeviceAddress = address;
            DeviceName = name;
            Port = port;
        }

        public BluetoothAddress DeviceAddress { get; }
        public string DeviceName { get; }
        internal int Port { get; }

        internal bool Remembered
        {
            get { lock (DevicesInRange.Paired) return DevicesInRange.Paired.Contains(DeviceAddress); }
        }

        /// <summary>No virtual COM port is made here; the stand-in connects through BluetoothClient only.</summary>
        public void SetServiceState(Guid service, bool state)
        {
        }

        public override bool Equals(object obj)
        {
            return obj is BluetoothDeviceInfo other && other.DeviceAddress.Equals(DeviceAddress);
        }

        public override int GetHashCode()
        {
            return DeviceAddress.GetHashCode();
        }
    }

    public class BluetoothClient
    {
        private TcpClient _connection;

        public BluetoothClient(BluetoothEndPoint localEndPoint)
        {
        }

        /// <summary>The devices in range, paired ones when authenticated or remembered is asked for, the others when unknown is.</summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly)
        {
            return DevicesInRange.Read().Where(d => d.Remembered ? authenticated || remembered : unknown).Take(maxDevices).ToArray();
        }

        /// <summary>The stand-in's devices take any PIN.</summary>
        public void SetPin(string pin)
        {
        }

        /// <summary>Opens a TCP connection to the device's port on 127.0.0.1; throws when that fails.</summary>
        public void Connect(BluetoothAddress address, Guid service)
        {
            var device = DevicesInRange.Find(address);
            if (device == null || device.Port == 0) throw new SocketException((int)SocketError.HostUnreachable);
            var connection = new TcpClient();
            connection.Connect(IPAddress.Loopback, device.Port);
            _connection = connection;
        }

        public NetworkStream GetStream()
        {
            return _connection.GetStream();
        }

        public void Close()
        {
            if (_connection != null) _connection.Close();
        }
    }
}
