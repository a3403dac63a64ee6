// Stand-in for 32feet.NET's Bluetooth API over a simulated radio: the devices of the neighbourhood
// file that BLUETOOTH_DEVICES names, one a line as `ADDRESS CLASS PORT NAME`, and connections to
// them, made over TCP to the loopback port where each device's services answer.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Sockets
{
	public class BluetoothDeviceInfo
	{
		public BluetoothAddress DeviceAddress { get; }
		public string DeviceName { get; }
		public ClassOfDevice ClassOfDevice { get; }
		internal int Port { get; }

		public bool Authenticated
		{
			get { return BluetoothSecurity.isPaired(DeviceAddress); }
		}

		/// <summary>
		/// A device out of range keeps its address as its name, with class 0.
		/// </summary>
		public BluetoothDeviceInfo(BluetoothAddress address)
		{
			var known = find(address);
			DeviceAddress = address;
			DeviceName = known?.DeviceName ?? address.ToString();
			ClassOfDevice = known?.ClassOfDevice ?? new ClassOfDevice(0);
			Port = known?.Port ?? 0;
		}

		private BluetoothDeviceInfo(string line)
		{
			var fields = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
			DeviceAddress = BluetoothAddress.parse(fields[0]);
			ClassOfDevice = new ClassOfDevice(Convert.ToUInt32(fields[1], 16));
			Port = int.Parse(fields[2]);
			DeviceName = fields[3];
		}

		internal static BluetoothDeviceInfo[] neighbourhood()
		{
			return File.ReadAllLines(Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES"))
				.Where(line => line.Trim() != "").Select(line => new BluetoothDeviceInfo(line)).ToArray();
		}

		internal static BluetoothDeviceInfo find(BluetoothAddress address)
		{
			return neighbourhood().FirstOrDefault(d => d.DeviceAddress.Equals(address));
		}
	}

	public class BluetoothClient : IDisposable
	{
		private TcpClient connection;
		private bool closed;

		/// <summary>
		/// Without BLUETOOTH_DEVICES this PC has no Bluetooth stack.
		/// </summary>
		public BluetoothClient()
		{
			if (Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES") == null)
				throw new PlatformNotSupportedException("No Bluetooth stack: BLUETOOTH_DEVICES is not set");
		}

		/// <summary>
		/// Every service of a device answers on its one port; a device out of range, or a port
		/// where nothing listens, throws SocketException. A closed client can't connect again.
		/// </summary>
		public void Connect(BluetoothAddress address, Guid service)
		{
			ObjectDisposedException.ThrowIf(closed, this);
			var device = BluetoothDeviceInfo.find(address);
			if (device == null)
				throw new SocketException((int)SocketError.HostNotFound);
			connection = new TcpClient();
			connection.Connect(IPAddress.Loopback, device.Port);
		}

		public NetworkStream GetStream()
		{
			return connection.GetStream();
		}

		public void Close()
		{
			connection?.Close();
			connection = null;
			closed = true;
		}

		public void Dispose()
		{
			Close();
		}
	}
}
