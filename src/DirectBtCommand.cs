/*
 * Encodes and decodes the messages exchanged with the tool on the command port. Each message is
 * one command byte followed by zero or more fields, and each field is a length byte followed by
 * that many bytes. The buffer constructors parse an incoming message. The socket constructor
 * starts an outgoing one, which is filled with setCommand and addData and then sent by write.
 */
using System.Net.Sockets;
using System.Collections.Generic;
using System;

namespace DirectBT
{
	class DirectBtCommand
	{
		/// <summary>
		/// Command codes carried in the first byte of every message; the same values are compared
		/// on receipt and written on send.
		/// </summary>
		public static byte COMMAND_NOT_SUPPORT = 0x1;
		public static byte COMMAND_READY = 0x2;
		public static byte COMMAND_SCAN = 0x03;
		public static byte COMMAND_DISCOVER = 0x04;
		public static byte COMMAND_CONNECT = 0x05;
		public static byte COMMAND_CONNECTED = 0x06;
		public static byte COMMAND_ERROR = 0x07;
		public static byte COMMAND_DISCONNECT = 0x08;

		private byte command;
		/// <summary>
		/// Set only by the socket constructor, and write sends on it.
		/// </summary>
		private System.Net.Sockets.Socket socket;

		public DirectBtCommand(byte[] buf) : this(buf, buf.Length)
		{
		}

		/// <summary>
		/// Payload fields in order, stored without their length prefixes; write adds the prefixes
		/// back.
		/// </summary>
		private List<byte[]> data = new List<byte[]>();

		/// <summary>
		/// Only a CONNECT message has its payload split into fields; for any other command the
		/// bytes after the first are ignored and data stays empty. For example, {0x05, 0x02, 0xAA,
		/// 0xBB} yields one field {0xAA, 0xBB}, and index moves from 1 to 4, which ends the loop.
		/// </summary>
		public DirectBtCommand(byte[] buf, int len)
		{
			command = buf[0];
            if (len > 1)
            {
                int index = 1;
                if (command == COMMAND_CONNECT)
                {
                    while (index < len)
                    {
                        byte[] tmp = new byte[buf[index]];
                        Buffer.BlockCopy(buf, index + 1, tmp, 0, buf[index]);
                        data.Add(tmp);
                        index += buf[index] + 1;
                    }
                }
            }
		}

		public DirectBtCommand(Socket socket)
		{
			this.socket = socket;
		}

		public int getCommand()
		{
			return command;
		}

		public void setCommand(byte command)
		{
			this.command = command;
		} 

		public void dump()
		{
			if (command == COMMAND_SCAN)
				Console.Write("COMMAND_SCAN");
			else if (command == COMMAND_CONNECT)
				Console.Write("COMMAND_CONNECT");
			else if (command == COMMAND_DISCONNECT)
				Console.Write("COMMAND_DISCONNECT");
			else
				Console.Write("Unknown command");
		}

        public void write()
        {
            byte[] returnMessage;
            if (data.Count == 0)
            {
                returnMessage = new byte[1];
                returnMessage[0] = command;
            }
            else
            {
                // For example, fields of 2 and 6 bytes need 3 + 7 = 10 bytes, so the message is 11
                // bytes long, with the command at 0 and the length prefixes at 1 and 4.
                int dataLength = 0;
                int index;


                // calculate total buffer size
                foreach (byte[] o in data)
                    dataLength += o.Length + 1; 

                index = 0;
                returnMessage = new byte[1 + dataLength];

                // write command
                returnMessage[0] = command; index++; 

                // write datas
                foreach (byte[] o in data)
                {
                    returnMessage[index] = (byte)o.Length;
                    Buffer.BlockCopy(o, 0, returnMessage, index + 1, o.Length);
                    index += o.Length + 1;
                }              
            }

            // Send errors are only logged, so callers carry on as if the message went out.
            try
            {
                socket.Send(returnMessage);
            }
            catch (Exception e)
            {
                Console.Write(e.ToString());
            }
        }

        public void addData(byte[] data)
        {
            this.data.Add(data);
        }

        public List<byte[]> getData()
        {
            return data;
        }
	}
}
