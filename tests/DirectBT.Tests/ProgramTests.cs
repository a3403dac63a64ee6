/*
 * Runs the built program as a child process against a temporary neighbourhood file, then drives it
 * with framed byte commands and checks its replies, exit and printed log. Each test gets new
 * listeners, ports and file from the field initializers and constructor. Dispose then kills any
 * live process, stops both listeners and deletes the file. Standard output is copied one character
 * at a time into a shared builder, guarded by a lock for reading from the test thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DirectBT.Tests
{
	/// <summary>
	/// Starts the built program as the sdb tool does; the test is the tool, listening on the
	/// command port, and the first wearable's sdbd, listening on that device's port.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// Addresses are least significant byte first, so this one prints as 0011223344AA and
		/// matches the watch's line in the file.
		/// </summary>
		private static readonly byte[] watch = { 0xAA, 0x44, 0x33, 0x22, 0x11, 0x00 };
		private static readonly byte[] band = { 0xBB, 0x44, 0x33, 0x22, 0x11, 0x00 };

		private TcpListener tool = listen();
		/// <summary>
		/// Only the watch's line gets this port; the others get freed ports where nothing listens.
		/// </summary>
		private TcpListener device = listen();
		private int sdbPort = freePort();
		private string devices = Path.GetTempFileName();
		private StringBuilder output = new StringBuilder();
		private Process process;
		private Task reading;
		private NetworkStream command;

		public ProgramTests()
		{
			// The phone comes first, so a DISCOVER for it would come before the wearables'.
			File.WriteAllLines(devices, new[] {
				"0011223344CC 0x5A020C " + freePort() + " Phone",
				"0011223344AA 0x240704 " + port(device) + " Wrist Watch",
				"0011223344BB 0x240704 " + freePort() + " Fit Band" });
		}

		public void Dispose()
		{
			if (process != null && !process.HasExited)
				process.Kill();
			tool.Stop();
			device.Stop();
			File.Delete(devices);
		}

		private static TcpListener listen()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			return listener;
		}

		private static int port(TcpListener listener)
		{
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		/// <summary>
		/// Binds port 0 for an OS-chosen port, then releases it, so the port is free but
		/// unanswered.
		/// </summary>
		private static int freePort()
		{
			var listener = listen();
			int free = port(listener);
			listener.Stop();
			return free;
		}

		private static NetworkStream accept(TcpListener listener)
		{
			var accepted = listener.AcceptTcpClientAsync();
			Assert.True(accepted.Wait(20000), "nothing connected");
			// A 20 second read timeout makes a silent program fail the test instead of hanging it.
			accepted.Result.ReceiveTimeout = 20000;
			return accepted.Result.GetStream();
		}

		private static byte[] read(Stream stream, int count)
		{
			var bytes = new byte[count];
			stream.ReadExactly(bytes);
			return bytes;
		}

		private void start(bool bluetooth, params object[] args)
		{
			var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DirectBT.dll"));
			foreach (var arg in args)
				info.ArgumentList.Add(arg.ToString());
			// Clearing any inherited variable makes bluetooth false really mean no stack, which
			// the client constructor reports by throwing.
			info.Environment.Remove("BLUETOOTH_DEVICES");
			if (bluetooth)
				info.Environment["BLUETOOTH_DEVICES"] = devices;
			process = Process.Start(info);
			// Read by character: the program's log lines mostly lack a line end.
			reading = Task.Run(() =>
			{
				int c;
				// Read gives -1 once the program's output closes, which ends this task.
				while ((c = process.StandardOutput.Read()) >= 0)
					lock (output) output.Append((char)c);
			});
		}

		private string printed()
		{
			lock (output) return output.ToString();
		}

		private void startReady()
		{
			start(true, port(tool), sdbPort);
			command = accept(tool);
			// The first reply after connecting must be 0x02.
			Assert.Equal(0x02, next()[0][0]);
		}

		/// <summary>
		/// One reply from the program: its command byte, then its fields (DISCOVER has two, ERROR
		/// one, the others none).
		/// </summary>
		private List<byte[]> next()
		{
			var reply = new List<byte[]> { read(command, 1) };
			// For example a 0x04 reply reads 11 then "Wrist Watch", then 6 then the address bytes.
			int fields = reply[0][0] == 0x04 ? 2 : reply[0][0] == 0x07 ? 1 : 0;
			for (int i = 0; i < fields; i++)
				reply.Add(read(command, read(command, 1)[0]));
			return reply;
		}

		private void send(byte commandByte, params byte[][] fields)
		{
			// send(0x05, watch) writes 0x05, then 6, then the six address bytes.
			command.Write(new[] { commandByte }.Concat(fields.SelectMany(f => new[] { (byte)f.Length }.Concat(f))).ToArray());
		}

		private void assertEnds()
		{
			Assert.True(process.WaitForExit(20000), "still running");
			// Waiting for the reader makes sure printed() holds all output before it is checked.
			reading.Wait();
		}

		/// <summary>
		/// Connects to the watch, whose sdbd is this test, and sends hello from a client on SDB_PORT.
		/// </summary>
		private (NetworkStream sdbd, NetworkStream client) connectWatch()
		{
			startReady();
			send(0x05, watch);
			var launch = accept(device);
			// The first connection on the device port is closed with no data; the second is kept
			// as sdbd.
			Assert.Equal(0, launch.Read(new byte[1]));
			var sdbd = accept(device);
			Assert.Equal(0x06, next()[0][0]);
			var client = new TcpClient { ReceiveTimeout = 20000 };
			// The program listens on SDB_PORT and relays its client to the watch.
			client.Connect(IPAddress.Loopback, sdbPort);
			client.GetStream().Write("hello"u8);
			Assert.Equal("hello"u8.ToArray(), read(sdbd, 5));
			return (sdbd, client.GetStream());
		}

		[Fact]
		public void wrongArgumentCountPrintsUsage()
		{
			start(true, 1);
			assertEnds();
			Assert.Contains("Usage : DirectBT.exe [command port number] [sdb port number]", printed());
		}

		[Fact]
		public void withoutBluetoothSendsNotSupportAndEnds()
		{
			start(false, port(tool), sdbPort);
			command = accept(tool);
			Assert.Equal(0x01, next()[0][0]);
			assertEnds();
		}

		[Fact]
		public void scanDiscoversWearablesOnly()
		{
			startReady();
			send(0x03);
			var first = next();
			var second = next();
			// The phone, listed first, is absent; the wearables come in file order.
			Assert.Equal(new[] { new byte[] { 0x04 }, "Wrist Watch"u8.ToArray(), watch }, first);
			Assert.Equal(new[] { new byte[] { 0x04 }, "Fit Band"u8.ToArray(), band }, second);
		}

		[Fact]
		public void connectRelaysBothWays()
		{
			var (sdbd, client) = connectWatch();
			sdbd.Write("world"u8);
			Assert.Equal("world"u8.ToArray(), read(client, 5));
		}

		[Fact]
		public void deviceClosingEndsRelay()
		{
			var (sdbd, client) = connectWatch();
			sdbd.Close();
			assertEnds();
			Assert.Equal(0, client.Read(new byte[1]));
			// The log must show exactly one zero-byte write once the device side closes.
			Assert.Single(Regex.Matches(printed(), @"Write to Socket \(0\)"));
		}

		[Fact]
		public void connectWithoutSdbdSendsErrorAndEnds()
		{
			startReady();
			// Nothing listens on the band's port, so connecting throws SocketException, reported
			// in a 0x07 reply.
			send(0x05, band);
			var error = next();
			Assert.Equal(0x07, error[0][0]);
			Assert.StartsWith("System.Net.Sockets.SocketException", Encoding.UTF8.GetString(error[1]));
			assertEnds();
		}

		[Fact]
		public void connectOutOfRangeFailsPairingAndKeepsRunning()
		{
			startReady();
			// No device has this address, so pairing fails.
			send(0x05, new byte[] { 1, 2, 3, 4, 5, 6 });
			Assert.True(SpinWait.SpinUntil(() => printed().Contains("Pair failed"), 20000));
			Assert.False(process.HasExited);
			// The failure yields no reply on the command connection.
			Assert.False(command.DataAvailable);
		}

		[Fact]
		public void toolClosingCommandConnectionEnds()
		{
			startReady();
			command.Close();
			assertEnds();
			// Closing the connection must end the program without it logging an unknown command.
			Assert.DoesNotContain("Unknown command", printed());
		}

		[Fact]
		public void disconnectEnds()
		{
			startReady();
			send(0x08);
			assertEnds();
		}
	}
}
