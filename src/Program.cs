/*
 * Bridges a local TCP client to a Bluetooth device, under the control of a tool connected on a
 * command port. Main connects to the command port, starts a thread that accepts one client on the
 * sdb port, and reports READY. Command messages then drive scanning, which reports matching
 * devices as DISCOVER messages, connecting to a device, and exiting. After a connect, bytes
 * received from the local client are written to the Bluetooth stream, and bytes read from the
 * stream are sent to the client. State lives in static fields shared by the callbacks, and a
 * closed connection on any channel ends the process through Environment.Exit.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;
using System.Text;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Linq;

namespace DirectBT
{
	internal class Program
	{
        private static List<string> items;
        private static BluetoothClient thisDevice;
        /// <summary>
        /// Device chosen by the latest CONNECT; pairDevice reads it, so connectDevice sets it
        /// before calling pairDevice.
        /// </summary>
        private static BluetoothDeviceInfo currInfo = null;
        private static Stream btStream;
        private static System.Net.Sockets.Socket clientSocket;
        /// <summary>
        /// Outgoing command messages are sent on this socket, from Main, the discovery handlers and
        /// connectDevice.
        /// </summary>
        private static System.Net.Sockets.Socket commandSock;
		private static int commandPortNum;
		private static int sdbPortNum;

        /// <summary>
        /// Each handler re-arms its own receive with the same delegate after handling a read. Each
        /// channel therefore keeps one pending receive and reuses one buffer.
        /// </summary>
        private static AsyncCallback socketReceiveHandler = new AsyncCallback(handleSocketDataReceive);
        private static AsyncCallback btReceiveHandler = new AsyncCallback(handleStreamDataReceive);
        private static AsyncCallback commandReceiveHandler = new AsyncCallback(handleCommandDataReceive);

        private static void Main(string[] args)
        {
            // check arguments
            if(args.Length != 2)
            {
                Console.Write("Usage : DirectBT.exe [command port number] [sdb port number]");
                return;
            }

			for (int i = 0; i < args.Length; i++)
				Console.Write("args[{0}] = {1}\r\n", i, args[i]);
			
			// int.Parse throws on a non-numeric argument, which ends the program before any
			// connection is made.
			commandPortNum = int.Parse(args[0]);
			sdbPortNum = int.Parse(args[1]);

			// localhost ip discovery
			var ipEntry = Dns.GetHostEntry("localhost");
			// Starts from the first resolved address and switches to the first IPv4 one, to match
			// the InterNetwork socket below; listenServerSocket repeats the same search.
			var ipAddress = ipEntry.AddressList[0];
			foreach (var ip in ipEntry.AddressList)
			{
				if(ip.AddressFamily == AddressFamily.InterNetwork)
				{
					ipAddress = ip;
					break;
				}
			}

			// Connect to client
			var endPoint = new IPEndPoint(ipAddress, commandPortNum);
			commandSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// Connecting before the Bluetooth check lets a missing Bluetooth stack be reported to
			// the tool as NOT_SUPPORT.
			commandSock.Connect(endPoint);
			Console.Write("Connected to " + commandPortNum);

			// try to make BluetoothClient object
			// in not supported bluetooth environment, PlatformNotSupportedException is thrown
			try
			{
				thisDevice = new BluetoothClient();
			}
			catch (System.PlatformNotSupportedException)
			{
				var cmd = new DirectBtCommand(commandSock);
				cmd.setCommand(DirectBtCommand.COMMAND_NOT_SUPPORT);
				cmd.write();
				Console.Write("Bluetooth is not supported in this PC");
				return;
			}
			catch(Exception e)
			{
				Console.Write(e.ToString());
				return;
			}

            // Each completed receive of up to 1024 bytes is parsed as one command message that
            // starts at its first byte.
            AsyncObject obj = new AsyncObject(1024);
            obj.WorkingSocket = commandSock;
            commandSock.BeginReceive(obj.Buffer, 0, obj.Buffer.Length, SocketFlags.None, commandReceiveHandler, obj);

			// Accept blocks, so listening runs on its own thread while Main goes on to send READY.
			startServerSocket();

            // send "ready" command
            var cmd2 = new DirectBtCommand(commandSock);
            cmd2.setCommand(DirectBtCommand.COMMAND_READY);
            cmd2.write();

			Console.Write("go to sleep");

			// Keeps the process alive while work continues on the callback threads and the
			// listener thread.
			Thread.Sleep(Timeout.Infinite);
		}


		private static bool pairDevice()
		{
			// A device that is already authenticated counts as paired without a request; otherwise
			// the result of the pairing request with a null PIN decides.
			if(!currInfo.Authenticated)
			{
				Console.Write("try to pair : " + currInfo.DeviceName);
				if (!BluetoothSecurity.PairRequest(currInfo.DeviceAddress, null))
				{
					return false;
				}
			}
			
			return true;
		}

		private static void startServerSocket()
		{
			Thread listenThread = new Thread(new ThreadStart(listenServerSocket));
			listenThread.Start();
		}

        /// <summary>
        /// Accepts exactly one client on the sdb port; the relay has a single clientSocket and no
        /// further Accept.
        /// </summary>
        private static void listenServerSocket()
        {
			// host ip discovery
			Console.Write("Try to listen server socket.. "+sdbPortNum);
			var ipEntry = Dns.GetHostEntry("localhost");
			var ipAddress = ipEntry.AddressList[0];
			foreach (var ip in ipEntry.AddressList)
			{
				if(ip.AddressFamily == AddressFamily.InterNetwork)
				{
					ipAddress = ip;
					break;
				}
			}

			// make ServerSocket
			var endPoint = new IPEndPoint(ipAddress, sdbPortNum);
			var serverSock = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				serverSock.Bind(endPoint);

				Console.Write("Waiting client...");

			    serverSock.Listen(10);
			    clientSocket = serverSock.Accept();
			    
                AsyncObject obj = new AsyncObject(4096);
                obj.WorkingSocket = clientSocket;
                // From here on, bytes from the client flow through handleSocketDataReceive.
                clientSocket.BeginReceive(obj.Buffer, 0, obj.Buffer.Length, SocketFlags.None, socketReceiveHandler, obj);
			}
			catch(Exception e)
			{
				Console.Write(e.ToString());
				return;
			}
        }


        private static void handleSocketDataReceive(IAsyncResult ar)
        {
            AsyncObject obj = (AsyncObject)ar.AsyncState;
            int bytesRead;
            try
            {
                bytesRead = obj.WorkingSocket.EndReceive(ar);
            }
            catch (SocketException e)
            {
                Console.Write(e.ToString());
                return;
            }

            // A zero-byte receive means the local client closed its end, which ends the whole
            // process.
            if (bytesRead == 0)
            {
                Console.Write("Write to BT : 0 bytes, exit!");
                thisDevice.Dispose();
                Environment.Exit(-1);
            }

            // The log shows at most the first 10 bytes as ASCII; for example, a 25-byte read logs
            // 10 characters.
            Console.Write("Write to BT (" + bytesRead + ") : " + Encoding.ASCII.GetString(obj.Buffer, 0, bytesRead).Substring(0, (bytesRead > 10) ? 10 : bytesRead));
            // btStream is assigned only in connectDevice, so data arriving before a device is
            // connected has nowhere to go and is dropped.
            if (btStream != null)
            {
                btStream.Write(obj.Buffer, 0, bytesRead);
                btStream.Flush();
            }

            // Re-armed only after the synchronous write, so the buffer contents are used before
            // the next receive overwrites them.
            obj.WorkingSocket.BeginReceive(obj.Buffer, 0, obj.Buffer.Length, SocketFlags.None, socketReceiveHandler, obj);
        }


        private static void handleStreamDataReceive(IAsyncResult ar)
        {
            AsyncObjectStream obj = (AsyncObjectStream) ar.AsyncState;
            int bytesRead = obj.WorkingStream.EndRead(ar);
            if (bytesRead != 0)
            {
                Console.Write("Write to Socket (" + bytesRead + ") : " + Encoding.ASCII.GetString(obj.Buffer, 0, bytesRead).Substring(0, (bytesRead > 10) ? 10 : bytesRead));
                // Send is synchronous, so the buffer is free again before BeginRead below reuses
                // it.
                clientSocket.Send(obj.Buffer, bytesRead, SocketFlags.None);
            }
            else
            {
                // A zero-byte read means the device closed its end, which ends the whole process.
                Console.Write("Write to Socket (0)");
                thisDevice.Dispose();
                Environment.Exit(-1);
            }
            obj.WorkingStream.BeginRead(obj.Buffer, 0, obj.Buffer.Length, btReceiveHandler, obj);
        }        


        private static void handleCommandDataReceive(IAsyncResult ar)
        {
            AsyncObject obj = (AsyncObject)ar.AsyncState;
            int bytesRead;

            try
            {
                bytesRead = obj.WorkingSocket.EndReceive(ar);
            }
            catch(SocketException e)
            {
                Console.Write(e.ToString());
                return;
            }

            // A zero-byte read means the tool closed the command connection, which ends the
            // whole process like a disconnect.
            if (bytesRead == 0)
                disconnectDevice();

            var cmd = new DirectBtCommand(obj.Buffer, bytesRead);
            cmd.dump();

            if (cmd.getCommand() == DirectBtCommand.COMMAND_SCAN)
            {
                startScan();
            }
            else if (cmd.getCommand() == DirectBtCommand.COMMAND_CONNECT)
            {
                // connectDevice receives the first length-prefixed field of the CONNECT payload as
                // the device address bytes.
                connectDevice(cmd.getData().First());
            }
            else if (cmd.getCommand() == DirectBtCommand.COMMAND_DISCONNECT)
            {
                disconnectDevice();
            }
            obj.WorkingSocket.BeginReceive(obj.Buffer, 0, obj.Buffer.Length, SocketFlags.None, commandReceiveHandler, obj);
        }


        private static void startScan()
		{
			items = new List<String>();

			// start to find devices
			Console.Write("Scan Start...");
			var cmpnt = new BluetoothComponent(thisDevice);
			cmpnt.DiscoverDevicesProgress += new EventHandler<DiscoverDevicesEventArgs>(bluetoothComponent_DiscoverDevicesProgress);
			cmpnt.DiscoverDevicesComplete += new EventHandler<DiscoverDevicesEventArgs>(bluetoothComponent_DiscoverDevicesComplete);
            try
            {
                // Asks for at most 20 devices, including authenticated, remembered and unknown
                // ones, with discoverableOnly off. Results arrive through the progress and
                // complete handlers.
                cmpnt.DiscoverDevicesAsync(20, true, true, true, false, thisDevice);
            }
            catch (Exception e)
            {
                // Only the first line of the exception text is logged and sent as the ERROR
                // payload, after which the process exits.
                Console.Write(e.ToString().Split('\r', '\n').FirstOrDefault());
                var cmd = new DirectBtCommand(commandSock);
                cmd.setCommand(DirectBtCommand.COMMAND_ERROR);
                cmd.addData(Encoding.UTF8.GetBytes(e.ToString().Split('\r', '\n').FirstOrDefault()));
                cmd.write();
                thisDevice.Dispose();
                Environment.Exit(-1);
            }
		}

		private static void bluetoothComponent_DiscoverDevicesProgress(object sender, DiscoverDevicesEventArgs e)
		{
			BluetoothDeviceInfo[] devices = e.Devices;
			Console.Write("discover progress..\r\n");
			for(int i = 0; i < devices.Length; i++)
			{
                Console.Write(devices[i].DeviceName + ", " + devices[i].DeviceAddress + "\r\n");
				// Reports only devices whose major device class (bits 8-12 of the class of device)
				// is wearable, 0x700; others are just logged.
				if((devices[i].ClassOfDevice.Value & 0x1F00) == 0x700)
				{
					Console.Write("CoD : " + devices[i].ClassOfDevice);
					var cmd = new DirectBtCommand(commandSock);
					cmd.setCommand(DirectBtCommand.COMMAND_DISCOVER);
					// A DISCOVER message carries two fields: the UTF-8 device name, then the
					// address bytes in little-endian order.
					cmd.addData(Encoding.UTF8.GetBytes(devices[i].DeviceName));
					cmd.addData(devices[i].DeviceAddress.ToByteArrayLittleEndian());
					cmd.write();
				}
			}
		}

		/// <summary>
		/// Completion is only logged; no message tells the tool that scanning has finished.
		/// </summary>
		private static void bluetoothComponent_DiscoverDevicesComplete(object sender, DiscoverDevicesEventArgs e)
		{
			Console.Write("discover complete\r\n");
			return;
		}


        /// <summary>
        /// Runs inside the command receive callback, so no further command is read until it
        /// returns, including its 3-second pause.
        /// </summary>
        private static void connectDevice(byte[] address)
        {
            BluetoothAddress ba = new BluetoothAddress(address);
            BluetoothDeviceInfo info = new BluetoothDeviceInfo(ba);
            Console.Write("address = " + ba.ToString() + "\r\n");

            currInfo = info;

            Console.Write("try to launch sdbd");
			Guid sdbServiceClass = new Guid("39E9AE15-62E4-4529-9019-8A2C07A27051");

			// pair device and connect to sdbd
			if(pairDevice())
			{
				try
				{
					// The first connection, to this service class, is opened and closed at once; a
					// failure is reported as ERROR and the process exits.
					thisDevice.Connect(info.DeviceAddress, sdbServiceClass);
					thisDevice.Close();
				}
				catch(Exception e)
				{
					// if no sdbd, close bluetooth connection
					var cmd = new DirectBtCommand(commandSock);
					cmd.setCommand(DirectBtCommand.COMMAND_ERROR);
					cmd.addData(Encoding.UTF8.GetBytes(e.ToString().Split('\r', '\n').FirstOrDefault()));
					cmd.write();
					thisDevice.Dispose();
					Environment.Exit(-1);
				}
			}
            else
            {
                // A failed pairing returns with only a log line; the tool gets neither ERROR nor
                // CONNECTED.
                Console.Write("Pair failed");
                return;
            }

            // Waits 3000 ms after the first connection before connecting to the data service
            // class.
            Thread.Sleep(3000);

            Console.Write("connect to sdbd");

            var serviceClass = new Guid("b6a09fda-886e-45ad-9c36-5050db58c8ff");
            try
            {
                // Close disposed the client, so the data connection takes a new one.
                thisDevice = new BluetoothClient();
                thisDevice.Connect(info.DeviceAddress, serviceClass);
            }
            catch(Exception e)
            {
                var cmd = new DirectBtCommand(commandSock);
                cmd.setCommand(DirectBtCommand.COMMAND_ERROR);
                cmd.addData(Encoding.UTF8.GetBytes(e.ToString().Split('\r', '\n').FirstOrDefault()));
                cmd.write();
                thisDevice.Dispose();
                Environment.Exit(-1);
            }

            Console.Write("sdb connected");
            

            // start btStream read loop
            btStream = thisDevice.GetStream();
            // Timeout.Infinite keeps a timeout from ending the read loop.
            btStream.ReadTimeout = Timeout.Infinite;
            AsyncObjectStream obj = new AsyncObjectStream(4096);
            obj.WorkingStream = btStream;
            btStream.BeginRead(obj.Buffer, 0, obj.Buffer.Length, btReceiveHandler, obj);
            
            Console.Write("send connected");
            // CONNECTED is sent only after the read loop has been started.
            var cmd2 = new DirectBtCommand(commandSock);
            cmd2.setCommand(DirectBtCommand.COMMAND_CONNECTED);
            cmd2.write();
        }


        /// <summary>
        /// Called for DISCOVERy-unrelated DISCONNECT commands and for a closed command connection;
        /// it never returns.
        /// </summary>
        private static void disconnectDevice()
        {
            Console.Write("start disconnect");
            thisDevice.Dispose();
            Environment.Exit(-1);            
        }
	}


    /// <summary>
    /// State passed through BeginReceive, so the callback has both the socket to end and re-arm and
    /// the buffer that was filled.
    /// </summary>
    public class AsyncObject
    {
        public byte[] Buffer;
        public Socket WorkingSocket;

        public AsyncObject(int bufferSize)
        {
            this.Buffer = new byte[bufferSize];
        }
    }

    /// <summary>
    /// Stream counterpart of AsyncObject, used by the Bluetooth read loop.
    /// </summary>
    public class AsyncObjectStream
    {
        public byte[] Buffer;
        public Stream WorkingStream;

        public AsyncObjectStream(int bufferSize)
        {
            this.Buffer = new byte[bufferSize];
        }
    }
}
