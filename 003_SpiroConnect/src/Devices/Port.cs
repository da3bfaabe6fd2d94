/*
 * Frames serial traffic with a device at 115200 baud, 8 data bits, no parity. Incoming bytes are
 * handed to the UI dispatcher and fed one at a time through a state machine. A framed packet is
 * SIG1, SIG2, a two-byte big-endian size counting the type byte, the type, the payload, and an XOR
 * checksum over type and payload. Single ACK or NACK bytes, and unframed six-byte samples when
 * live mode is on, are also reported through messageReceived. Every report passes the same rxData
 * buffer, which later bytes overwrite.
 */
using System;
using System.IO.Ports;
using LorveTor.Wpf.Threading;

namespace SpiroConnect.Devices
{
	public class Port
	{
		/// <summary>
		/// Caps both buffers. Received payloads over 500 bytes are dropped, and sendMessage needs
		/// len of at most 494 to fit its six framing bytes.
		/// </summary>
		private const int MAX_LEN = 500;
		private const byte SIG1 = 0xa5;
		private const byte SIG2 = 0x5a;
		/// <summary>
		/// Same values as DevicePacketType.ACK (251) and NACK (248).
		/// </summary>
		private const byte ACK = 0xfb;
		private const byte NACK = 0xf8;

		private enum State
		{
			IDLE,
			SIGNATURE,
			SIZE1,
			SIZE2,
			TYPE,
			DATA,
			CHECKSUM,
			LIVE
		}

		public struct PacketData
		{
			public Port port;
			public int len;
			public byte[] data;
			public byte type;
			public bool live;
		}

		public delegate void MessageReceived(PacketData p);

		public MessageReceived messageReceived;

		private State state = State.IDLE;
		private readonly byte[] rxData = new byte[MAX_LEN];
		private readonly byte[] txData = new byte[MAX_LEN];
		private int rxCount;
		private int rxLength;
		private byte rxType;
		private byte rxChecksum;
		/// <summary>
		/// False until the first onComms call, which discards everything buffered instead of
		/// parsing it.
		/// </summary>
		private bool hasBeenCleared;
		private bool expectLive;
		/// <summary>
		/// Set when SIG1 arrives inside live data, so a following SIG2 switches back to framed
		/// parsing at SIZE1.
		/// </summary>
		private bool sync;

		private readonly SerialPort myPort;

		public Port(string name)
		{
			myPort = new SerialPort(name, 115200, Parity.None, 8, StopBits.One)
			{
				Handshake = Handshake.RequestToSend,
				RtsEnable = false,
			};
			// SerialPort raises DataReceived on a worker thread; the handler only posts onComms to
			// the UI dispatcher.
			myPort.DataReceived += DataReceived;
		}


		private void clearPort()
		{
			try
			{
				if (myPort.IsOpen)
				{
					while (myPort.BytesToRead > 0)
						myPort.ReadExisting();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Opens the port if it is closed. Returns true when it ends up open and also on
		/// InvalidOperationException, and false for any other failure.
		/// </summary>
		public bool checkPort()
		{
			try
			{
				if (!myPort.IsOpen)
					myPort.Open();
				return true;
			}
			catch (InvalidOperationException)
			{
				return true;
			}
			catch (Exception)
			{
			}
			return false;
		}

		public void close()
		{
			try
			{
				if (myPort.IsOpen)
					myPort.Close();
			}
			catch
			{
			}
		}

		private delegate void PortEventCallback();


		private void DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			try
			{
				PortEventCallback d = onComms;
				// BeginInvoke returns at once. Several queued calls may run, and a later one can
				// find the buffer already drained.
				DispatcherHelper.UIDispatcher.BeginInvoke(d);
			}
			catch (Exception)
			{
			}
		}

		private void onComms()
		{
			if (hasBeenCleared)
			{
				try
				{
					if (myPort.IsOpen)
					{
						while (myPort.BytesToRead > 0)
						{
							handleByte((byte)myPort.ReadByte());
						}
					}
				}
				catch
				{
				}
			}
			else
			{
				try
				{
					if (myPort.IsOpen)
					{
						while (myPort.BytesToRead > 0)
							myPort.ReadByte();
					}
				}
				catch
				{
				}
				hasBeenCleared = true;
			}
		}

		private void handleByte(byte b)
		{
			switch (state)
			{
				case State.IDLE:
					handleIdle(b);
					break;
				case State.SIGNATURE:
					handleSignature(b);
					break;
				case State.SIZE1:
					handleSize1(b);
					break;
				case State.SIZE2:
					handleSize2(b);
					break;
				case State.TYPE:
					handleType(b);
					break;
				case State.DATA:
					handleData(b);
					break;
				case State.CHECKSUM:
					handleChecksum(b);
					break;
				case State.LIVE:
					handleLive(b);
					break;
			}
		}

		private void handleIdle(byte b)
		{

			if (b == SIG1)
			{
				state = State.SIGNATURE;
				return;
			}
			// ACK and NACK are reported with their type; len and data are not reset for them.
			if (b == ACK)
			{
				rxType = ACK;
				handleMessage();
				return;
			}
			if (b == NACK)
			{
				rxType = NACK;
				handleMessage();
				return;
			}


			// Unframed bytes start a live sample only in live mode; otherwise they are dropped.
			if (expectLive)
			{
				if (sync)
				{
					// With sync still set from live data, a SIG2 here completes a frame header.
					if (b == SIG2)
					{
						state = State.SIZE1;
						return;
					}
					sync = false;
				}
				rxData[0] = b;
				rxCount = 1;
				state = State.LIVE;
			}
		}

		private void handleSignature(byte b)
		{
			if (b == SIG2)
			{
				state = State.SIZE1;
				return;
			}
			// A repeated SIG1 keeps waiting for SIG2; any other byte restarts the search.
			if (b != SIG1)
				state = State.IDLE;
		}

		private void handleSize1(byte b)
		{
			rxLength = b;
			state = State.SIZE2;
		}

		private void handleSize2(byte b)
		{
			// The size counts the type byte, so bytes 0x00 0x07 give a payload of 6. A size of 0
			// gives -1, which goes straight to the checksum after the type.
			rxLength = rxLength * 256 + b - 1;
			if (rxLength > MAX_LEN)
			{
				state = State.IDLE;
				return;
			}
			rxCount = 0;
			state = State.TYPE;
		}

		private void handleType(byte b)
		{
			rxType = b;
			// The checksum is seeded with the type, matching sendMessage.
			rxChecksum = b;
			if (rxLength > 0)
				state = State.DATA;
			else
				state = State.CHECKSUM;
		}

		private void handleData(byte b)
		{
			rxData[rxCount++] = b;
			rxChecksum ^= b;
			if (rxCount >= rxLength)
				state = State.CHECKSUM;
		}

		private void handleChecksum(byte b)
		{
			if (b == rxChecksum)
			{
				// Only these three types are acknowledged, and the ACK goes out before the handler
				// runs. On a mismatch they get NACK, while other types are dropped without a
				// reply.
				if ((rxType == (byte)DevicePacketType.PKT_RESULTS) || (rxType == (byte)DevicePacketType.PKT_CAL_RESULTS) || (rxType == (byte)DevicePacketType.PKT_TABLET_UPLOAD))
					sendACK();
				state = State.IDLE;
				handleMessage();
				return;
			}
			if ((rxType == (byte)DevicePacketType.PKT_RESULTS) || rxType == (byte)DevicePacketType.PKT_CAL_RESULTS || rxType == (byte)DevicePacketType.PKT_TABLET_UPLOAD)
				sendNACK();
			state = State.IDLE;
		}

		private void handleLive(byte b)
		{
			if (!sync)
			{
				if (b == SIG1)
				{
					sync = true;
				}
			}
			else
			{
				if (b == SIG2)
				{
					// SIG1 followed by SIG2 abandons the partial sample and begins a framed
					// header.
					state = State.SIZE1;
					return;
				}
				if (b != SIG1)
					sync = false;
			}
			rxData[rxCount++] = b;
			// Six bytes, any SIG1 included, make one sample, reported with type 0 and live set.
			if (rxCount == 6)
			{
				if (messageReceived != null)
				{
					PacketData p = new PacketData
					{
						port = this,
						type = 0,
						len = 6,
						data = rxData,
						live = true
					};
					messageReceived(p);
				}
				state = State.IDLE;
			}
		}

		private void handleMessage()
		{
			if (messageReceived != null)
			{
				PacketData p = new PacketData
				{
					port = this,
					type = rxType,
					len = rxLength,
					data = rxData,
					live = false
				};
				messageReceived(p);
			}
		}

		/// <summary>
		/// Example: type 21 with payload 01 02 sends a5 5a 00 03 15 01 02 16, eight bytes. The size
		/// is len+1, and 0x15^0x01^0x02 = 0x16.
		/// </summary>
		public void sendMessage(byte type, int len, byte[] data)
		{
			byte checkSum = 0;

			txData[0] = SIG1;
			txData[1] = SIG2;
			txData[2] = (byte)((len + 1) >> 8);
			txData[3] = (byte)((len + 1) & 255);
			txData[4] = type;
			checkSum = type;
			for (int i = 0; i < len; i++)
			{
				txData[i + 5] = data[i];
				checkSum ^= data[i];
			}
			txData[len + 5] = checkSum;
			myPort.Write(txData, 0, len + 6);
		}

		public void sendACK()
		{
			txData[0] = ACK;
			myPort.Write(txData, 0, 1);
		}

		public void sendNACK()
		{
			txData[0] = NACK;
			myPort.Write(txData, 0, 1);
		}

		public void acceptLive(bool accept)
		{
			expectLive = accept;
		}

		public string getName()
		{
			return myPort.PortName;
		}

		public bool getIsOpen()
		{
			return myPort.IsOpen;
		}

		public void Open()
		{
			myPort.Open();
			// Discards whatever was buffered before Open. Exceptions from Open itself propagate to
			// the caller.
			clearPort();
		}
	}

}
