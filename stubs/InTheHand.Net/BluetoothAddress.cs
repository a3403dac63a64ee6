// Stand-in for 32feet.NET's Bluetooth API over a simulated radio: a device address of 6 bytes.
using System.Globalization;

namespace InTheHand.Net
{
	public class BluetoothAddress
	{
		private readonly ulong value;

		/// <summary>
		/// From 6 bytes, least significant first.
		/// </summary>
		public BluetoothAddress(byte[] address)
		{
			for (int i = 5; i >= 0; i--)
				value = (value << 8) | address[i];
		}

		/// <summary>
		/// From 12 hex digits, most significant first, as ToString prints them.
		/// </summary>
		internal static BluetoothAddress parse(string hex)
		{
			return new BluetoothAddress(ulong.Parse(hex, NumberStyles.HexNumber));
		}

		private BluetoothAddress(ulong value)
		{
			this.value = value;
		}

		public byte[] ToByteArrayLittleEndian()
		{
			var bytes = new byte[6];
			for (int i = 0; i < 6; i++)
				bytes[i] = (byte)(value >> (8 * i));
			return bytes;
		}

		public override string ToString()
		{
			return value.ToString("X12");
		}

		public override bool Equals(object obj)
		{
			return obj is BluetoothAddress other && other.value == value;
		}

		public override int GetHashCode()
		{
			return value.GetHashCode();
		}
	}
}
