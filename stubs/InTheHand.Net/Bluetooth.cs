// Stand-in for 32feet.NET's Bluetooth API over a simulated radio: class of device, pairing and
// discovery of the devices that the neighbourhood file (BLUETOOTH_DEVICES) lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
	public class ClassOfDevice
	{
		public uint Value { get; }

		internal ClassOfDevice(uint value)
		{
			Value = value;
		}

		public override string ToString()
		{
			return Value.ToString("X");
		}
	}

	public static class BluetoothSecurity
	{
		private static readonly HashSet<BluetoothAddress> paired = new HashSet<BluetoothAddress>();

		/// <summary>
		/// Pairs with a device in the neighbourhood; false when no such device is in range.
		/// </summary>
		public static bool PairRequest(BluetoothAddress device, string pin)
		{
			if (BluetoothDeviceInfo.find(device) == null)
				return false;
			lock (paired)
				paired.Add(device);
			return true;
		}

		internal static bool isPaired(BluetoothAddress device)
		{
			lock (paired)
				return paired.Contains(device);
		}
	}

	public class DiscoverDevicesEventArgs : EventArgs
	{
		public BluetoothDeviceInfo[] Devices { get; }

		internal DiscoverDevicesEventArgs(BluetoothDeviceInfo[] devices)
		{
			Devices = devices;
		}
	}

	public class BluetoothComponent
	{
		public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesProgress;
		public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesComplete;

		public BluetoothComponent(BluetoothClient client)
		{
		}

		/// <summary>
		/// Reads the neighbourhood now, so a missing file throws here; the events follow on
		/// another thread. Paired devices are kept when authenticated is set, others when unknown is.
		/// </summary>
		public void DiscoverDevicesAsync(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly, object state)
		{
			var args = new DiscoverDevicesEventArgs(BluetoothDeviceInfo.neighbourhood()
				.Where(d => d.Authenticated ? authenticated : unknown).Take(maxDevices).ToArray());
			new Thread(() =>
			{
				DiscoverDevicesProgress?.Invoke(this, args);
				DiscoverDevicesComplete?.Invoke(this, args);
			}).Start();
		}
	}
}
