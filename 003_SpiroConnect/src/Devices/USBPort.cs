/*
 * Drives a USB serial link, through the FTDI D2XX library, to a Bluetooth dongle and through it to
 * a measuring unit. Open sets up the port and starts a 5 ms Windows Forms timer. Each tick drains
 * the receive queue and routes every byte to one of two places. While DongleConfigMode is 0, bytes
 * go to a framed-packet parser (SIG1, SIG2, 16-bit length, type, data, XOR checksum, plus a
 * six-byte live-sample mode) that raises messageReceived. Otherwise they go to a line handler for
 * the dongle's text command mode, which first reads back the dongle's settings and, if any differ,
 * writes them, reboots the dongle and validates again. Progress, results and the dongle MAC are
 * exchanged through Device.Instance, and other methods rewrite the FTDI EEPROM serial number or
 * CBUS3 function and toggle CBUS3 to hold the module before configuration.
 */
using System;
using System.ComponentModel;
using System.Resources;
using System.Windows.Forms;
using FTD2XX_NET;
using SpiroConnect;
using SpiroConnect.Common;
using LorveTor.Common.Logging;
using LorveTor.WindowsForms;

namespace SpiroConnect.Devices
{
    /// <summary>
    /// One instance owns one FTDI handle plus all receive, transmit and dongle-configuration state;
    /// nothing here takes a lock, and the receive path runs from Windows Forms timer ticks, so on
    /// the UI thread.
    /// </summary>
    public class UsbPort
    {
        #region Bluetooth Dongle Configuration
        /// <summary>
        /// Steps of the dongle command-mode dialogue, shared by the write pass and the read-back
        /// pass of handleCommandModeMessage; each state waits for the reply to the command just
        /// sent and then for the next "CMD&gt; " prompt.
        /// </summary>
        private enum DongleConfigState
        {
			CMD_REQUESTED,
			CMD_WAITING,
			CMD_QUIET,
			CMD_GETVER,
			CMD_SETCLASS1,
			CMD_SETCLASS2,
			CMD_SETBTMODE,
			CMD_SETOPMODE,
			CMD_SETPIN,
			CMD_CLRADD,
			CMD_SETROLE,
			CMD_SETSERVNAME,
			CMD_SETFRIENDLYNAME,
			CMD_SETTIMERS,
			CMD_SETMAC,
			CMD_SETEE,
			CMD_CLRSTORED,
			CMD_GETDONGMAC,
			CMD_BACKUP,
			CMD_REBOOT,
			CMD_RESTORE,
			CMD_COMPLETE
		}

		/// <summary>
		/// CMD_WAITING makes handleCommandModeMessage ignore every line until SendCommandModePacket
		/// moves it to CMD_REQUESTED.
		/// </summary>
		private DongleConfigState configState = DongleConfigState.CMD_WAITING;

        /// <summary>
        /// Selects the pass in handleCommandModeMessage: COMMAND_MODE writes settings,
        /// COMMAND_MODE_VALIDATE reads them back and counts mismatches.
        /// </summary>
        private enum ValidateState
        {
            NOT_FOUND,
            COMMAND_MODE,
            COMMAND_MODE_VALIDATE
        }
        /// <summary>
        /// Starts in the read-back pass, so a dongle that already holds the expected settings is
        /// not rewritten.
        /// </summary>
        private ValidateState _state = ValidateState.COMMAND_MODE_VALIDATE;
        /// <summary>
        /// Collects every line the dongle sends in reply to V during read-back; its RN4677 or
        /// RN4678 prefix picks the timer and EEPROM commands in both passes, and it is cleared only
        /// when a run ends.
        /// </summary>
        public string ModuleFW = "";
        private bool firstRead = true;

		#endregion

		#region other vars

		// data and sizing
		private const int MAX_LEN = 4000;
		/// <summary>
		/// Holds the data bytes of the frame being parsed or the six bytes of a live sample;
		/// PacketData hands this array out by reference.
		/// </summary>
		private readonly byte[] rxData = new byte[MAX_LEN];
		/// <summary>
		/// Scratch buffer for outgoing frames and ACK/NACK bytes, reused on every send.
		/// </summary>
		private readonly byte[] txData = new byte[MAX_LEN];

		// unique bytes which begin protocol message
		private const byte SIG1 = 0xA5;
		private const byte SIG2 = 0x5A;
		/// <summary>
		/// ACK and NACK travel as single bytes outside any frame; handleIdle reports them as
		/// messages of that type.
		/// </summary>
		private const byte ACK = 0xFB;
		private const byte NACK = 0xF8;

		// port methods
		private readonly FTDI myPort;
		/// <summary>
		/// Set by acceptLive; while true, bytes arriving in IDLE that do not start a frame are read
		/// as live samples instead of text or ACK/NACK.
		/// </summary>
		private bool expectLive;
		/// <summary>
		/// A plain delegate field, not an event: one subscriber receives every parsed frame and
		/// every accepted live sample.
		/// </summary>
		public MessageReceived messageReceived;

		// receive message state
		private byte rxChecksum;
		/// <summary>
		/// Bytes stored so far in rxData for the current frame or live sample.
		/// </summary>
		private int rxCount;
		/// <summary>
		/// Data length expected for the current frame, already without the type byte.
		/// </summary>
		private int rxLength;
		private byte rxType;
		/// <summary>
		/// Current step of the frame parser driven by handleByte.
		/// </summary>
		private State state;
		/// <summary>
		/// True after a SIG1 byte in live mode, so a following SIG2 can switch to frame parsing.
		/// </summary>
		private bool sync;

		// port state info
		private int msSinceLastRx = 0;

		// reply timer
		private Timer rxtimer;

		#endregion

		/// <summary>
		/// Creates the FTDI handle only; the device is opened later by Open or checkPort.
		/// </summary>
		public UsbPort(String name, ILogger logger)
		{
			myPort = new FTDI();
			_logger = logger;
		}

		public void Open(string name)
		{
			FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR; // Assume it failed

			// Each round resets, opens by serial number and applies 115200 baud, 8N1, RTS/CTS flow
			// control and a 500 ms read timeout; the loop ends once status, which holds the result
			// of the latest call, is FT_OK.
			while (status != FTDI.FT_STATUS.FT_OK)
			{
				// Attempt to open the named USB port
				ResetPort();
				status = myPort.OpenBySerialNumber(name);

				status = myPort.SetBaudRate(115200);
				status = myPort.SetDataCharacteristics(
					FTDI.FT_DATA_BITS.FT_BITS_8,
					FTDI.FT_STOP_BITS.FT_STOP_BITS_1,
					FTDI.FT_PARITY.FT_PARITY_NONE);
				status = myPort.SetFlowControl(
					FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS,
					0x11, // XON character
					0x13); // XOFF character
				status = myPort.SetTimeouts(500, 0);
			}

			// start polling for rx chars
			rxtimer = new Timer {Interval = 5};
			rxtimer.Tick += rxtimerOnTick;
			// Bytes queued before polling starts are purged so the parsers begin from an empty
			// stream.
			clearPort();
			rxtimer.Start();
		}

		public void ResetPort()
		{
			myPort.ResetPort();
		}

		/// <summary>
		/// Writes a fixed EEPROM serial number chosen by chip family from the description: a
		/// description containing "232" is treated as FT232R and gets "SpiroDo1", exactly "FT230X
		/// Basic UART" gets "SpiroDo2". Returns false when a read or write reports a status other
		/// than FT_OK; any other description changes nothing and returns true.
		/// </summary>
		public bool SetDongleName()
		{
			bool good = true;
			FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

			if (getDescription().Contains("232"))
			{
				_logger.Log(getDescription());

				FTDI.FT232R_EEPROM_STRUCTURE ft232Structure = new FTDI.FT232R_EEPROM_STRUCTURE();
				try
				{
					ftStatus = myPort.ReadFT232REEPROM(ft232Structure);
				}
				catch (FTDI.FT_EXCEPTION)
				{
					_logger.Log("Exception thrown when calling ReadFT232REEPROM");
				}

				if (ftStatus != FTDI.FT_STATUS.FT_OK)
				{
					good = false;
				}
				else
				{
					ft232Structure.SerialNumber = "SpiroDo1";

					try
					{
						ftStatus = myPort.WriteFT232REEPROM(ft232Structure);
					}
					catch (FTDI.FT_EXCEPTION)
					{
						_logger.Log("Exception thrown when calling WriteFT232REEPROM");
					}

					if (ftStatus != FTDI.FT_STATUS.FT_OK)
					{
						good = false;
					}
					else
					{
						_logger.Log("SpiroDo1 name written");
					}
				}
			}
			else if (getDescription() == "FT230X Basic UART")
			{
				_logger.Log("FT230X Basic UART");

				FTDI.FT_XSERIES_EEPROM_STRUCTURE ftStructX = new FTDI.FT_XSERIES_EEPROM_STRUCTURE();
				try
				{
					ftStatus = myPort.ReadXSeriesEEPROM(ftStructX);
				}
				catch (FTDI.FT_EXCEPTION)
				{
					_logger.Log("Exception thrown when calling ReadXSeriesEEPROM");
				}

				if (ftStatus != FTDI.FT_STATUS.FT_OK)
				{
					good = false;
				}
				else
				{
					ftStructX.SerialNumber = "SpiroDo2";

					try
					{
						ftStatus = myPort.WriteXSeriesEEPROM(ftStructX);
					}
					catch (FTDI.FT_EXCEPTION)
					{
						_logger.Log("Exception thrown when calling WriteXSeriesEEPROM");
					}

					if (ftStatus != FTDI.FT_STATUS.FT_OK)
					{
						good = false;
						_logger.Log("Write failed, see below:");
						_logger.Log(ftStatus.ToString());
					}
					else
					{
						_logger.Log("SpiroDo2 name written");
					}
				}
			}

			return good;
		}

		/// <summary>
		/// Overwrites the EEPROM user area, sized by EEUserAreaSize, then cycles the port; nothing
		/// happens when the size query fails.
		/// </summary>
		public void deleteDongleEE()
		{
			uint actualBytes = 0;

			FTDI.FT_STATUS retStat = myPort.EEUserAreaSize(ref actualBytes);

			if (retStat == FTDI.FT_STATUS.FT_OK)
			{
				// A new byte array is all zeros, so writing it clears the whole area.
				byte[] data = new byte[actualBytes];

				try
				{
					myPort.EEWriteUserArea(data);
					_logger.Log("Dongle EEPROM erased");
				}
				catch (FTDI.FT_EXCEPTION)
				{
					_logger.Log("Exception thrown when calling EEReadUserArea");
				}

				myPort.CyclePort();
			}
		}

		/// <summary>
		/// Prepares the Bluetooth module for configuration through the FT230X CBUS3 pin. If CBUS3
		/// is already GPIO it is driven low and true is returned; UnResetBtModule releases it
		/// later. If it is SLEEP#, the EEPROM is rewritten to make it GPIO, the command-mode
		/// dialogue starts at once, and false is returned. A failed EEPROM read gives false; any
		/// other CBUS3 function changes nothing and gives true.
		/// </summary>
		public bool ResetBtModule()
		{
			bool result = true;
			FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

			FTDI.FT_XSERIES_EEPROM_STRUCTURE ftStructX = new FTDI.FT_XSERIES_EEPROM_STRUCTURE();
			try
			{
				ftStatus = myPort.ReadXSeriesEEPROM(ftStructX);
			}
			catch (FTDI.FT_EXCEPTION)
			{
				_logger.Log("Exception thrown when calling ReadXSeriesEEPROM");
			}

			if (ftStatus != FTDI.FT_STATUS.FT_OK)
			{
				result = false;
			}
			else
			{
				Device.Instance.ConfiguringDongle(1);
				Device.Instance.ConfiguringDongle(2);
				Device.Instance.ConfiguringDongleProgress(2);

				if (ftStructX.Cbus3 == 8)  // GPIO
				{
					_logger.Log("CBUS3 is GPIO, setting LOW");

					// In CBUS bit-bang mode (0x20) the mask's upper nibble sets pin directions and
					// its lower nibble the levels; 0xF7 makes all four CBUS pins outputs with
					// CBUS3 low and the other three high.
					myPort.SetBitMode(0xF7, 0x20);
				}
				else if (ftStructX.Cbus3 == 5)  // SLEEP#
				{
					Device.Instance.ConfiguringDongle(4);
					result = false;
					_logger.Log("CBUS3 is SLEEP#, reconfiguring FTDI and checking BT settings");

					// The structure read above is written back whole, so only these three fields
					// change in the EEPROM.
					ftStructX.Cbus3 = 8;  // GPIO
					ftStructX.ACDriveCurrent = 0x10;
					ftStructX.PullDownEnable = true;

					checkDongleConfig = 1;

                    //Give the FTDI a chance to set CBUS3
                    System.Threading.Thread.Sleep(250);
                    Device.Instance.ConfiguringDongleProgress(5);

					try
					{
						ftStatus = myPort.WriteXSeriesEEPROM(ftStructX);
					}
					catch (FTDI.FT_EXCEPTION)
					{
						_logger.Log("Exception thrown when calling WriteXSeriesEEPROM");
					}

					if (ftStatus == FTDI.FT_STATUS.FT_OK)
					{
						Device.Instance.ConfiguringDongle(3);
						_logger.Log("FTDI reconfiguration success, now check dongle config");
                        Device.Instance.ConfiguringDongleProgress(8);

						//
						//  Check if a unit is already connected.
						//	If it is, disconnect it
						//
						uint bytesAvailable = 0;
						// Bytes already waiting in the receive queue are taken to mean a unit is
						// linked through the dongle.
						if ((myPort.GetRxBytesAvailable(ref bytesAvailable) == FTDI.FT_STATUS.FT_OK) && (bytesAvailable != 0))
						{
							UnitAlreadyConnected = true;
						}

						// With a unit linked, mode 2 makes handleByteDongleConfig wait for
						// %DISCONNECT% or %REBOOT% before sending $$$; otherwise command mode is
						// requested now and the port is cycled once validation succeeds.
						if (UnitAlreadyConnected)
						{
							_logger.Log("first disconnect unit");
							DongleConfigMode = 2;
							SendKillUnitPacket();
						}
						else
						{
							SendCommandModePacket();
							ResetPortAfterConfig = true;
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Releases the module after ResetBtModule: CBUS3 becomes an input, then mode 0x00 leaves
		/// bit-bang mode. DongleConfigMode 2 routes incoming bytes to the command-mode handler, and
		/// zeroing msSinceLastRx means $$$ is sent anyway after 3000 ms of silence.
		/// </summary>
		public void UnResetBtModule()
		{
			FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

			try
			{
				_logger.Log("Set CBUS3 as input");
				ftStatus = myPort.SetBitMode(0x00, 0x20);
			}
			catch (FTDI.FT_EXCEPTION)
			{
				_logger.Log("Exception thrown when calling SetBitMode");
			}

			if (ftStatus == FTDI.FT_STATUS.FT_OK)
			{
				try
				{
					_logger.Log("Set bit mode off");
					ftStatus = myPort.SetBitMode(0x00, 0x00);
				}
				catch (FTDI.FT_EXCEPTION)
				{
					_logger.Log("Exception thrown when calling SetBitMode");
				}
			}

			DongleConfigMode = 2;
			_logger.Log("FORCE begin dongle config check");
            Device.Instance.ConfiguringDongleProgress(10);

			trap = 1;
			msSinceLastRx = 0;
		}

		// scans for available ports
		// results returned in portnames
		public String[,] GetPortNames()
		{
			var numDevices = new UInt32();

			myPort.GetNumberOfDevices(ref numDevices);

			String[,] ports;
			// Column 0 holds the serial number that Open takes, column 1 the description; with no
			// devices the result is a 0-by-2 array.
			ports = new String[numDevices, 2];
			if (numDevices > 0)
			{
				var deviceList = new FTDI.FT_DEVICE_INFO_NODE[numDevices];
				myPort.GetDeviceList(deviceList);

				for (int i = 0; i < numDevices; i++)
				{
					ports[i, 0] = deviceList[i].SerialNumber.ToString();
					ports[i, 1] = deviceList[i].Description.ToString();
				}
			}
			return (ports);
		}

		// purge this port's buffers, if it is open
		private void clearPort()
		{
			try
			{
				if (myPort.IsOpen)
				{
					// Mask 3 combines the receive (1) and transmit (2) purge flags, so both driver
					// queues are emptied; exceptions are swallowed so this works in any port
					// state.
					myPort.Purge(3);
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Opens the named port if needed and returns true; since Open retries until setup
		/// succeeds, the call returns only after that or after Open throws.
		/// InvalidOperationException also counts as success; any other exception is logged and
		/// gives false.
		/// </summary>
		public bool checkPort(String name)
		{
			try
			{
				if (!myPort.IsOpen)
				{
					Open(name);
				}
				return true;
			}
			catch (InvalidOperationException)
			{
				// Norm when port exists but already in use
				return true;
			}
			catch (Exception e)
			{
				_logger.Log(e.Message);
			}
            return false;
        }

		//  Return port to closed state 
		//  (mostly useful when switches USB ports)
		public void close()
		{
			// Besides closing the handle, this resets the shared dongle MAC to "0" and the config
			// level to byte.MaxValue, and removes the polling timer so no later tick reads the
			// closed handle; a closed port is left alone and exceptions are swallowed.
			try
			{
				if (myPort.IsOpen)
				{
					myPort.Close();
					_logger.Log("Port " + getName() + " closed");

					Device.Instance.assumedDongleMac = "0";
					Device.Instance.DongleConfigLevel = byte.MaxValue;
					rxtimer.Stop();
					rxtimer.Tick -= rxtimerOnTick;
					rxtimer.Dispose();
				}
			}
			catch
			{ }
		}

		// **************************    TIMER & PROTOCOL HANDLING   ************************************ //

		public struct PacketData
		{
			/// <summary>
			/// data refers to the shared rxData buffer, not a copy; len is the data length, and
			/// live marks a six-byte live sample, which always has type 0.
			/// </summary>
			public Byte[] data;
			public int len;
			public bool live;
			public Byte type;
		}

		/// <summary>
		/// Called synchronously from the timer tick, while the rest of the received chunk is still
		/// waiting to be parsed.
		/// </summary>
		public delegate void MessageReceived(PacketData p);

		private delegate void PortEventCallback();

		/// <summary>
		/// IDLE waits for SIG1, SIGNATURE expects SIG2, SIZE1 and SIZE2 give a big-endian length,
		/// then TYPE, DATA and CHECKSUM follow; LIVE collects a six-byte live sample.
		/// </summary>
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

		// Handle the arrival of a character from hte serial port
        
		private void handleByte(byte b)
		{
			switch (state)
			{
				case State.IDLE:
					handleIdle(b); break;
				case State.SIGNATURE:
					handleSignature(b); break;
				case State.SIZE1:
					handleSize1(b); break;
				case State.SIZE2:
					handleSize2(b); break;
				case State.TYPE:
					handleType(b); break;
				case State.DATA:
					handleData(b); break;
				case State.CHECKSUM:
					handleChecksum(b); break;
				case State.LIVE:
					handleLive(b); break;
			}

			// The reboot watch sees every protocol byte, whatever state the parser is in.
			doRebootCheck(b);
		}

		/// <summary>
		/// Sliding window of the last 20 received bytes, oldest at index 0.
		/// </summary>
		private byte[] last_20_bytes = new byte[20];

		private void doRebootCheck(byte b)
		{
			// bit of Offensive programming here...
			// we will search through the last 20 characters seen on comms on the fly
			// to determine if a %REBOOT% has occurred.   On finding one 
			// a check is made to determine if the preceding characters are those
			// of an expected reboot condition.   

			// This logic requires that 20 bytes + 8 bytes into the last_20_bytes[] array
			// otherwise it will search into events that happened "pre-reboot"

			for (byte i = 0; i < 19; i++)
			{
				// Shift left by one so index 19 always holds the newest byte.
				last_20_bytes[i] = last_20_bytes[i + 1];
			}
			last_20_bytes[19] = b;

			// "%REBOOT%" must fill indices 12 to 19, the last eight bytes; indices 6 to 11 are the
			// six bytes just before it.
			if (last_20_bytes[12] == '%' && last_20_bytes[13] == 'R' && last_20_bytes[14] == 'E' && last_20_bytes[15] == 'B' && last_20_bytes[16] == 'O' &&
				last_20_bytes[17] == 'O' && last_20_bytes[18] == 'T' && last_20_bytes[19] == '%')
			{
				// we found one
				// expected to be preceded by "ting" cr lf

				if (last_20_bytes[6] != 't' || last_20_bytes[7] != 'i' || last_20_bytes[8] != 'n' || last_20_bytes[9] != 'g' ||
					last_20_bytes[10] != 0x0D || last_20_bytes[11] != 0x0A)
				{
					_logger.Log("!UNEXPECTED %REBOOT% DETECTED!");
				
				}
			}
		}

		//
		//  Bluetooth Config Handler	
		//


		private byte DongleConfigMode = 0;

		private byte checkDongleConfig;

		/// <summary>
		/// Mismatches and ERR replies counted during one pass; zeroed when a pass starts and
		/// checked after the final %REBOOT%.
		/// </summary>
		private int validationErrors;

		/// <summary>
		/// Write passes in the current run; 0 means the dongle has only been read back, which
		/// decides between retrying and giving up and between the two success reports.
		/// </summary>
		private int configAttempted;

		/// <summary>
		/// Set when command mode started without a linked unit; makes a successful validation cycle
		/// the port once.
		/// </summary>
		private bool ResetPortAfterConfig;

		/// <summary>
		/// Set when bytes were pending during ResetBtModule; decides between SendKillUnitPacket and
		/// an immediate $$$.
		/// </summary>
		private bool UnitAlreadyConnected;

		private const int DONGLE_MESSAGE_NUM = 0xA;
		/// <summary>
		/// Ring of ten buffers for plain text arriving in IDLE; each finished line is logged, its
		/// slot emptied, and the index advances, wrapping from 9 to 0.
		/// </summary>
		private string[] DongleMessages = new string[] { "", "", "", "", "", "", "", "", "", "" };
		private int CurrentDongleMessageNumber;
		/// <summary>
		/// True while a text line is partly collected; a SIG1 arriving then logs the partial line.
		/// </summary>
		private bool DongleMessageBeingReceived;

		private const int DMAX_LEN = 100;
		/// <summary>
		/// Line buffer for command-mode replies; at most 99 bytes are stored so a terminating zero
		/// always fits.
		/// </summary>
		private readonly byte[] DrxData = new byte[DMAX_LEN];
		/// <summary>
		/// Outgoing command text plus CR; the string must fit in 99 bytes.
		/// </summary>
		private readonly byte[] DtxData = new byte[DMAX_LEN];
		private int DrxCount;
		private readonly ILogger _logger;
 
		//
		// For testing
		//
		private int trap;

		// index of next macaddr line to be read or written
		static byte nxtLine = 0;

		/// <summary>
		/// Stops the timer while working and restarts it at the end, so the next 5 ms interval
		/// counts from the end of this tick; all queued bytes are read in one call.
		/// </summary>
		private void rxtimerOnTick(Object sender, EventArgs eventArgs)
		{
			uint bytesAvailable = 0;
			uint bytesRead = 0;
			rxtimer.Stop();
			if ((myPort.GetRxBytesAvailable(ref bytesAvailable) == FTDI.FT_STATUS.FT_OK) && (bytesAvailable != 0))
			{
				msSinceLastRx = 0;   // Data has arrived so reset msec since last arrival

				// we have received a char
				var c = new byte[bytesAvailable];
				myPort.Read(c, bytesAvailable, ref bytesRead);

				if (trap == 1)
				{
					trap = 0;
				}

				// DongleConfigMode 0 sends bytes to the frame parser; 1 (command mode requested)
				// and 2 (waiting for the dongle to drop its link or reboot) send them to the
				// command-mode line handler.
				if (DongleConfigMode == 0)
				{
					// pass it to the protocol handler
					for (int i = 0; i < bytesRead; i++)
					{
						handleByte(c[i]);
					}
				}
				else
				{
					// dongle handshake handler
					for (int i = 0; i < bytesRead; i++)
					{
						handleByteDongleConfig(c[i]);
					}
				}
			}
			else
			{
				// No data received so update msec since last data arrived
				msSinceLastRx += 5;
			}

			// take action if necessary during dongle config ...
			if ((msSinceLastRx == 5000) && (DongleConfigMode > 0))
			{
                _logger.Log("no response to command mode");

                Device.Instance.ConfiguringDongle(11);
			}
			else if ((msSinceLastRx == 3000) && (DongleConfigMode > 0))
			{
				SendCommandModePacket();
				_logger.Log("CMD packet sent");
			}

			rxtimer.Start();
		}

		/// <summary>
		/// Sends the first numToWrite bytes of wrData; every send path in this class ends here.
		/// </summary>
		public void Write(byte[] wrData, uint numToWrite)
		{
			uint bytesWritten = 0;

			myPort.Write(wrData, numToWrite, ref bytesWritten);
		}

		/// <summary>
		/// Purges the driver queues and drops any partial command-mode line.
		/// </summary>
		private void clearPortBuffers()
		{
			clearPort();
			DrxCount = 0;
		}

		// Convert a zero terminated ASCII buffer to a string
		private static String GetString(byte[] bytes)
		{
			String text = new System.Text.ASCIIEncoding().GetString(bytes);
			// The whole buffer is decoded and cut at the first zero byte, so the caller must place
			// a zero after the data; without one IndexOf returns -1 and Substring throws.
			int end = text.IndexOf('\0');
			return text.Substring(0, end);
		}

		private static byte[] GetBytes(String str)
		{
			return new System.Text.ASCIIEncoding().GetBytes(str);
		}

		// Handle a byte arriving while the dongle is being configured
		private void handleByteDongleConfig(byte b)
		{
			// keep room for the terminating zero; drop an over-long line
			if (DrxCount >= DMAX_LEN - 1)
			{
				DrxCount = 0;
			}

			DrxData[DrxCount++] = b;

			// command mode prompt
			if ((DrxCount >= 5) && (DrxData[DrxCount - 5] == 'C') && (DrxData[DrxCount - 4] == 'M') &&
				(DrxData[DrxCount - 3] == 'D') && (DrxData[DrxCount - 2] == '>') && (DrxData[DrxCount - 1] == ' '))
			{
				DrxCount = 0;
				handleCommandModeMessage("CMD> ");
				Device.Instance.FTDIexists = true;
			}

			// drop an empty protocol packet
			if ((DrxCount >= 6) && (DrxData[DrxCount - 6] == SIG1) && (DrxData[DrxCount - 5] == SIG2) &&
				(DrxData[DrxCount - 4] == 0) && (DrxData[DrxCount - 3] == 1) && (DrxData[DrxCount - 2] == 0) && (DrxData[DrxCount - 1] == 0))
			{
				DrxCount -= 6;
			}

			// A line ends with LF and keeps its CR LF, which is why handleCommandModeMessage
			// compares against strings such as "AOK\r\n".
			if (b == '\n')
			{
				// complete line received
				DrxData[DrxCount] = 0;
				String msg = GetString(DrxData);
				DrxCount = 0;

				// %DISCONNECT% in mode 2 means the unit has dropped, and command mode is requested
				// after 100 ms; in any other mode the line is discarded.
				if (msg.StartsWith("%DISCONNECT%"))
				{
					if (DongleConfigMode == 2)
					{
						DongleConfigMode = 1;
						System.Threading.Thread.Sleep(100);
						SendCommandModePacket();
					}
				}
				else
				{
					handleCommandModeMessage(msg);
				}
			}
			else if ((DrxCount >= 8) && (DrxData[DrxCount - 8] == '%') && (DrxData[DrxCount - 7] == 'R') &&
				(DrxData[DrxCount - 6] == 'E') && (DrxData[DrxCount - 5] == 'B') && (DrxData[DrxCount - 4] == 'O') &&
				(DrxData[DrxCount - 3] == 'O') && (DrxData[DrxCount - 2] == 'T') && (DrxData[DrxCount - 1] == '%'))
			{
				DrxCount = 0;

				if (DongleConfigMode == 2)
				{
					DongleConfigMode = 1;
					System.Threading.Thread.Sleep(100);
					SendCommandModePacket();
				}
				else
				{
					handleCommandModeMessage("%REBOOT%\r\n");
				}
			}
		}

		// Send a string followed by a carriage return
		public void sendStringCR(String indata)
		{
			byte[] bytes = GetBytes(indata);
			int len = bytes.Length;
			int i;

			for (i = 0; i < len; i++)
			{
				DtxData[i] = bytes[i];
			}
			// The CR ends the command for the dongle; each send first waits 50 ms on the calling
			// thread.
			DtxData[i] = 13;	// cr

			System.Threading.Thread.Sleep(50);
			Write(DtxData, (uint)(len + 1));
			_logger.Log(indata);
		}

		// Send a string as it is
		public void sendString(String indata)
		{
			// Same as sendStringCR but with no CR and no logging.
			byte[] bytes = GetBytes(indata);
			int len = bytes.Length;

			for (int i = 0; i < len; i++)
			{
				DtxData[i] = bytes[i];
			}

			System.Threading.Thread.Sleep(50);
			Write(DtxData, (uint)len);
		}

		// Put the dongle into command mode
		public void SendCommandModePacket()
		{
			// Setting CMD_REQUESTED means the next "CMD> " starts whichever pass _state selects.
			sendStringCR("$$$");
			DongleConfigMode = 1;
			_logger.Log("$$$");
			configState = DongleConfigState.CMD_REQUESTED;
		}

		// Ask the connected unit to disconnect
		public void SendKillUnitPacket()
		{
			// With len 0 the frame is SIG1 SIG2 00 01, the type, and a checksum equal to the type:
			// six bytes in all.
			sendMessage((byte)DevicePacketType.PKT_KILL, 0, new byte[] { 1 });
			_logger.Log("Kill Unit sent");
		}

        private void msgTrap(String msg)
        {
        }

        private void incrementValidationErrors()
        {
            validationErrors++;
        }

        /// <summary>
        /// Advances the command-mode dialogue by one received line: replies are checked or counted,
        /// and the next "CMD&gt; " prompt sends the following command and moves configState on. The
        /// write pass sends Q,1, SC, SD, SG, SM, SP, S?, SS, SN, the module-specific timer and
        /// EEPROM writes, then R,1. After that reboot, the read-back pass sends the matching get
        /// commands, counts replies that differ, reads the dongle MAC, reboots again and decides
        /// the outcome.
        /// </summary>
        void handleCommandModeMessage(String msgGot)
        {
            _logger.Log("got '" + msgGot + "'");

            if (_state == ValidateState.COMMAND_MODE) // Write config and verify
            {
                switch (configState)
                {
                    case DongleConfigState.CMD_WAITING:
                        break;

                    case DongleConfigState.CMD_REQUESTED:
                        if (msgGot.CompareTo("CMD> ") == 0)
                        {
                            Device.Instance.ConfiguringDongle(7);

                            _logger.Log("Configuring dongle...");

                            Device.Instance.ConfiguringDongleProgress(12);

							configAttempted++;
							validationErrors = 0;
							
							sendStringCR("Q,1");
							configState = DongleConfigState.CMD_QUIET;
						}
						break;

					case DongleConfigState.CMD_QUIET:
						if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("SC,0002");	// set class of device
							configState = DongleConfigState.CMD_SETCLASS1;
                            Device.Instance.ConfiguringDongleProgress(16);
                        }
						break;

					case DongleConfigState.CMD_SETCLASS1:
						// AOK needs no action and ERR is counted, but the pass moves on at the
						// prompt either way; validationErrors is zeroed again when read-back
						// starts, so these counts do not decide the outcome.
						if (msgGot.CompareTo("AOK\r\n") == 0)
						{
						}
						else if (msgGot.CompareTo("ERR\r\n") == 0)
						{
							incrementValidationErrors();
						}
						else if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("SD,0900");	// alt class of device
							configState = DongleConfigState.CMD_SETCLASS2;	// go to next state
							Device.Instance.ConfiguringDongleProgress(20);
						}
						break;

					case DongleConfigState.CMD_SETCLASS2:
						if (msgGot.CompareTo("AOK\r\n") == 0)
						{
						}
						else if (msgGot.CompareTo("ERR\r\n") == 0)
						{
							incrementValidationErrors();
						}
						else if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("SG,2");	// set BT mode
							configState = DongleConfigState.CMD_SETBTMODE;	// go to next state
							Device.Instance.ConfiguringDongleProgress(24);
						}
						break;

					case DongleConfigState.CMD_SETBTMODE:
						if (msgGot.CompareTo("AOK\r\n") == 0)
						{
						}
						else if (msgGot.CompareTo("ERR\r\n") == 0)
						{
							incrementValidationErrors();
						}
						else if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("SM,0");	// operation mode normal
							configState = DongleConfigState.CMD_SETOPMODE;	// go to next state
							Device.Instance.ConfiguringDongleProgress(26);
						}
						break;

					case DongleConfigState.CMD_SETOPMODE:
						if (msgGot.CompareTo("AOK\r\n") == 0)
						{
						}
						else if (msgGot.CompareTo("ERR\r\n") == 0)
						{
							incrementValidationErrors();
						}
						else if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("SP,1503");	// set pin
							configState = DongleConfigState.CMD_SETPIN;	// go to next state
							Device.Instance.ConfiguringDongleProgress(30);
						}
						break;

					case DongleConfigState.CMD_SETPIN:
						if (msgGot.CompareTo("AOK\r\n") == 0)
						{
						}
						else if (msgGot.CompareTo("ERR\r\n") == 0)
						{
							incrementValidationErrors();
						}
						else if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("S?,0");	// set role (0=slave)
							configState = DongleConfigState.CMD_SETROLE;	// go to next state
							Device.Instance.ConfiguringDongleProgress(34);
						}
						break;

					case DongleConfigState.CMD_SETROLE:
						if (msgGot.CompareTo("AOK\r\n") == 0)
						{
						}
						else if (msgGot.CompareTo("ERR\r\n") == 0)
						{
							incrementValidationErrors();
						}
						else if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("SS,SpiroDong");	// set server name
							configState = DongleConfigState.CMD_SETSERVNAME;	// go to next state
							Device.Instance.ConfiguringDongleProgress(38);
						}
						break;

					case DongleConfigState.CMD_SETSERVNAME:
						if (msgGot.CompareTo("AOK\r\n") == 0)
						{
						}
						else if (msgGot.CompareTo("ERR\r\n") == 0)
						{
							incrementValidationErrors();
						}
						else if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("SN,SpiroDongle");	// set friendly name
							configState = DongleConfigState.CMD_SETFRIENDLYNAME;	// go to next state
							Device.Instance.ConfiguringDongleProgress(42);
						}
						break;

					case DongleConfigState.CMD_SETFRIENDLYNAME:
						if (msgGot.CompareTo("AOK\r\n") == 0)
						{
						}
						else if (msgGot.CompareTo("ERR\r\n") == 0)
						{
							incrementValidationErrors();
						}
						else if (msgGot.CompareTo("CMD> ") == 0)
						{
							// slowest connect must be < 500mS d0 for rn677
							// slowest connect must be <    1 d88 for rn678
							if (ModuleFW.StartsWith("RN4677"))
							{
								sendStringCR("S:,00B6,01\r");	// slowest connect must be < 500mS
								configState = DongleConfigState.CMD_SETEE;	// go to next state
							}
							else if (ModuleFW.StartsWith("RN4678"))
							{
								sendStringCR("SQ,1088");	// short timers, no sniff
								configState = DongleConfigState.CMD_SETTIMERS;	// go to next state
							}
							Device.Instance.ConfiguringDongleProgress(46);
						}
						break;

					case DongleConfigState.CMD_SETTIMERS:
						if (msgGot.CompareTo("AOK\r\n") == 0)
						{
						}
						else if (msgGot.CompareTo("ERR\r\n") == 0)
						{
							incrementValidationErrors();
						}
						else if (msgGot.CompareTo("CMD> ") == 0)
						{
							// assumedDongleMac must hold at least 12 characters or Substring
							// throws; its six pairs are sent in reverse order, so "001122334455"
							// becomes "554433221100".
							string MacAddr2 = Device.Instance.assumedDongleMac.Substring(0, 2);
							string MacAddr1 = Device.Instance.assumedDongleMac.Substring(2, 2);
							string MacAddr0 = Device.Instance.assumedDongleMac.Substring(4, 2);
							string MacAddr5 = Device.Instance.assumedDongleMac.Substring(6, 2);
							string MacAddr4 = Device.Instance.assumedDongleMac.Substring(8, 2);
							String MacAddr3 = Device.Instance.assumedDongleMac.Substring(10, 2);
							string macs = "S:,0000," + MacAddr3 + MacAddr4 + MacAddr5 + MacAddr0 + MacAddr1 + MacAddr2;

							sendStringCR(macs);
							configState = DongleConfigState.CMD_SETMAC;
							Device.Instance.ConfiguringDongleProgress(47);
						}
						break;

					case DongleConfigState.CMD_SETMAC:
						if (msgGot.CompareTo("AOK\r\n") == 0)
						{
						}
						else if (msgGot.CompareTo("ERR\r\n") == 0)
						{
							incrementValidationErrors();
						}
						else if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("S:,01BD,FFFF");
							configState = DongleConfigState.CMD_SETEE;	// go to next state
							Device.Instance.ConfiguringDongleProgress(48);
						}
						break;

					case DongleConfigState.CMD_SETEE:
						if (msgGot.CompareTo("AOK\r\n") == 0)
						{
						}
						else if (msgGot.CompareTo("ERR\r\n") == 0)
						{
							incrementValidationErrors();
						}
						else if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("R,1");	// reboot
							configState = DongleConfigState.CMD_REBOOT;	// go to next state
							Device.Instance.ConfiguringDongleProgress(52);
						}
						break;

					// This %REBOOT% ends the write pass; read-back restarts from CMD_REQUESTED
					// with a fresh $$$ after the buffers are purged.
					case DongleConfigState.CMD_REBOOT:
						if (msgGot.CompareTo("%REBOOT%\r\n") == 0)
						{
							Device.Instance.ConfiguringDongle(8);

							_logger.Log("Verifying changes....");
							_state = ValidateState.COMMAND_MODE_VALIDATE;
							configState = DongleConfigState.CMD_REQUESTED;   // restore init state
							clearPortBuffers();
							SendCommandModePacket();
						}
						break;

					default:
						break;

				}

				return;
			}

			if (_state == ValidateState.COMMAND_MODE_VALIDATE) // check config
			{
				switch (configState)
				{
					case DongleConfigState.CMD_WAITING:
						break;

					case DongleConfigState.CMD_REQUESTED:
						if (msgGot.CompareTo("CMD> ") == 0)
						{
							Device.Instance.ConfiguringDongle(5);

							_logger.Log("Checking dongle configuration");
							validationErrors = 0;
							sendStringCR("Q,1");
							configState = DongleConfigState.CMD_QUIET;
							Device.Instance.ConfiguringDongleProgress(56);
						}
						break;

					case DongleConfigState.CMD_QUIET:
						if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("V");
							configState = DongleConfigState.CMD_GETVER;		// frimware ver ?
							Device.Instance.ConfiguringDongleProgress(60);
						}
						break;

					// Every line before the prompt is appended to ModuleFW, CR LF included, so the
					// version text may span several lines.
					case DongleConfigState.CMD_GETVER:
						if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("GC");
							configState = DongleConfigState.CMD_SETCLASS1;	// go to next state
							Device.Instance.ConfiguringDongleProgress(64);
						}
						else
							ModuleFW += msgGot;		// save firmware ver ?
						break;

					case DongleConfigState.CMD_SETCLASS1:
						if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("GD");
							configState = DongleConfigState.CMD_SETCLASS2;	// go to next state
							Device.Instance.ConfiguringDongleProgress(68);
						}
						else if (msgGot.CompareTo("0002\r\n") != 0)
						{
							incrementValidationErrors();
						}
						_logger.Log(msgGot);
						break;

					case DongleConfigState.CMD_SETCLASS2:
						if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("GG");
							configState = DongleConfigState.CMD_SETBTMODE;	// go to next state
							Device.Instance.ConfiguringDongleProgress(72);
						}
						else if (msgGot.CompareTo("0900\r\n") != 0)
						{
							incrementValidationErrors();
						}
						_logger.Log(msgGot);
						break;

					case DongleConfigState.CMD_SETBTMODE:
						if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("GM");
							configState = DongleConfigState.CMD_SETOPMODE;	// go to next state
							Device.Instance.ConfiguringDongleProgress(76);
						}
						else if (msgGot.CompareTo("2\r\n") != 0)
						{
							incrementValidationErrors();
						}
						_logger.Log(msgGot);
						break;

					case DongleConfigState.CMD_SETOPMODE:
						if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("GP");
							configState = DongleConfigState.CMD_SETPIN;	// go to next state
							Device.Instance.ConfiguringDongleProgress(80);
						}
						else if (msgGot.CompareTo("0\r\n") != 0)
						{
							incrementValidationErrors();
						}
						_logger.Log(msgGot);
						break;

					case DongleConfigState.CMD_SETPIN:
						if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("GS");
							configState = DongleConfigState.CMD_SETSERVNAME;	// go to next state
							Device.Instance.ConfiguringDongleProgress(84);
						}
						else if (msgGot.CompareTo("1503\r\n") != 0)
						{
							incrementValidationErrors();
						}
						_logger.Log(msgGot);
						break;

					case DongleConfigState.CMD_SETSERVNAME:
						if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("G?");
							configState = DongleConfigState.CMD_SETROLE;	// go to next state
							Device.Instance.ConfiguringDongleProgress(88);
						}
						else if (msgGot.CompareTo("SpiroDong\r\n") != 0)
						{
							incrementValidationErrors();
						}
						_logger.Log(msgGot);
						break;

					case DongleConfigState.CMD_SETROLE:
						// Role reply "0" passes, "1" counts as an error, and any other line is
						// ignored.
						if (msgGot.CompareTo("0\r\n") == 0)
						{
						}
						else if (msgGot.CompareTo("1\r\n") == 0)
						{
							incrementValidationErrors();
						}
						else if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("GN");
							configState = DongleConfigState.CMD_SETFRIENDLYNAME;	// go to next state
							Device.Instance.ConfiguringDongleProgress(92);
						}
						break;

					case DongleConfigState.CMD_SETFRIENDLYNAME:
						if (msgGot.CompareTo("CMD> ") == 0)
						{
							// slowest connect must be < 500mS d0 for rn677
							// slowest connect must be <    1 d88 for rn678
							if (ModuleFW.StartsWith("RN4677"))
							{
								sendStringCR("G:,00B6,01\r");	// slowest connect must be < 500mS
								configState = DongleConfigState.CMD_SETEE;	// go to next state
							}
							else if (ModuleFW.StartsWith("RN4678"))
							{
								sendStringCR("G:,01BD,02");
								configState = DongleConfigState.CMD_SETTIMERS;	// go to next state
							}
							Device.Instance.ConfiguringDongleProgress(94);
						}
						else if (msgGot.StartsWith("SpiroDongle") == false)
						{
							incrementValidationErrors();
						}
						_logger.Log(msgGot);
						break;
                    // Reached only on the RN4678 path: the reply to G:,01BD,02 is checked against
                    // FFFF, then GQ is sent, and the next state checks its reply against 1088.
                    case DongleConfigState.CMD_SETTIMERS:
                        if (msgGot.CompareTo("CMD> ") == 0)
                        {
                            if (ModuleFW.StartsWith("RN4678"))
                            {
                                sendStringCR("GQ");
                            }
                            configState = DongleConfigState.CMD_SETEE;  // go to next state
                            Device.Instance.ConfiguringDongleProgress(96);
                        }
                        else if (msgGot.CompareTo("FFFF\r\n") != 0)
                        {
                            incrementValidationErrors();
                        }
                        _logger.Log(msgGot);
                        break;

                    // The last timer or EEPROM reply is checked by module type: 01 for RN4677,
                    // 1088 for RN4678, nothing for any other module.
                    case DongleConfigState.CMD_SETEE:
						if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("Q,1");
							configState = DongleConfigState.CMD_CLRSTORED;	// go to next state
							Device.Instance.ConfiguringDongleProgress(97);
						}
						else if (ModuleFW.StartsWith("RN4677"))
						{
							if (msgGot.CompareTo("01\r\n") != 0)
							{
								incrementValidationErrors();
							}
						}
						else if (ModuleFW.StartsWith("RN4678"))
						{
							if (msgGot.CompareTo("1088\r\n") != 0)
							{
								incrementValidationErrors();
							}
						}
						_logger.Log(msgGot);
						break;

					// The reply to this second Q,1 is only logged; GB then asks for the dongle's
					// own address.
					case DongleConfigState.CMD_CLRSTORED:
						if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("GB");
							configState = DongleConfigState.CMD_GETDONGMAC;	// go to next state
							Device.Instance.ConfiguringDongleProgress(98);
						}
						_logger.Log(msgGot);
						break;

                    case DongleConfigState.CMD_GETDONGMAC:
						if (msgGot.CompareTo("CMD> ") == 0)
						{
							sendStringCR("R,1");	// final reboot
							configState = DongleConfigState.CMD_REBOOT;	// go to next state
							Device.Instance.ConfiguringDongleProgress(99);
						}
						else
						{
							// The first 12 characters of the reply are taken as the dongle MAC,
							// and a shorter reply makes Substring throw.
							string NewDongMACAddr = msgGot.Substring(0, 12);
							// With no stored MAC ("0") and UnitNotConnecting set, a MAC is sought
							// from LastSN: a 12-character LastSN is used directly; otherwise
							// LastSN is read as an integer (0 if it does not parse) and, from 2028
							// up, looked up in snmac.csv.
							if (Device.Instance.assumedDongleMac == "0")
							{
								_logger.Log("we don't have MAC address from dongle EEPROM");

								if (Device.Instance.UnitNotConnecting)
								{
									if (Device.Instance.LastSN.Length == 12)
									{
										Device.Instance.assumedDongleMac = Device.Instance.LastSN;
										_logger.Log("using typed in MAC " + Device.Instance.assumedDongleMac);
										incrementValidationErrors();
									}
									else
									{
										int SNuser = 0;
										try
										{
											SNuser = Convert.ToInt32(Device.Instance.LastSN);
										}
										catch
										{
											SNuser = 0;
										}
										if (SNuser >= 2028)
										{
											bool found = false;
											string TempDongMac = "";
											// snmac.csv is opened relative to the working
											// directory and read as one "serial,MAC" pair per line
											// until the first match; a first field that is not an
											// integer makes Convert.ToInt32 throw.
											if (System.IO.File.Exists("snmac.csv"))
											{
												using (System.IO.StreamReader file = new System.IO.StreamReader(@"snmac.csv"))
												{
													while (file.Peek() >= 0 && !found)
													{
														string[] words;
														words = file.ReadLine().Split(',');
														if (Convert.ToInt32(words[0]) == SNuser)
														{
															TempDongMac = words[1];
															found = true;
														}
													}
												}
											}

											if (found)
											{
												if (Device.Instance.assumedDongleMac == "0")
												{
													_logger.Log("snmac lookup: " + SNuser + " MAC: "+TempDongMac);
													Device.Instance.assumedDongleMac = TempDongMac;
												}
												if (TempDongMac.CompareTo(NewDongMACAddr) == 0)
												{
													incrementValidationErrors();
												}
												else
												{
													incrementValidationErrors();
												}
											}
											else
											{
												_logger.Log("snmac lookup was unsuccesful");
											}
										}
									}
								}
							}
						}

						_logger.Log(msgGot);
						break;

					case DongleConfigState.CMD_REBOOT:
						// After the final reboot: errors on a first run (configAttempted 0) switch
						// to the write pass; errors after a write report failure and stop; no
						// errors report success, told apart as already-correct or newly
						// configured. Both ending paths set DongleConfigMode to 0 so bytes go back
						// to the frame parser.
						if (msgGot.CompareTo("%REBOOT%\r\n") == 0)
						{
							if (validationErrors > 0)
							{
								if (configAttempted == 0) // first time - try again
								{
									_logger.Log("Validated with errors");
									_state = ValidateState.COMMAND_MODE;
									configState = DongleConfigState.CMD_REQUESTED;	// restore init state
									clearPortBuffers();
									SendCommandModePacket();
								}
								else
								{
									// Cleared only on the ending paths; the retry path keeps it
									// because the write pass needs the module type.
									ModuleFW = "";

									Device.Instance.ConfiguringDongle(11);

									_logger.Log("Validated with errors");
									configState = DongleConfigState.CMD_COMPLETE;	// restore init state
									DongleConfigMode = 0;  // set protocol exchange mode
									clearPortBuffers();
									configAttempted = 0;
								}
							}
							else
							{
								if (configAttempted == 0)
								{
									Device.Instance.ConfiguringDongle(10);

									_logger.Log("SUCCESS: Dongle config already correct.");
								}
								else
								{
									Device.Instance.ConfiguringDongle(9);

									_logger.Log("SUCCESS: Dongle has been configured.");
								}

								_logger.Log("Validated with 0 errors");
								Device.Instance.ConfiguringDongleProgress(100);
								ModuleFW = "";
								configAttempted = 0;
								_state = ValidateState.COMMAND_MODE_VALIDATE;
								configState = DongleConfigState.CMD_COMPLETE;	// restore init state
								DongleConfigMode = 0;  // display all traffic in "main" window
								// The port is cycled only when ResetBtModule started this run
								// without a linked unit.
								if (ResetPortAfterConfig)
								{
									ResetPortAfterConfig = false;
									myPort.CyclePort();
								}
							}
						}
						break;
				}

				return;
			}
		}

		/// <summary>
		/// Builds a read command for the next 16-byte block, so nxtLine 3 gives "G:,0030,10\n";
		/// nxtLine is static, shared with nextWriteCmd and all instances, and wraps from 255 to 0.
		/// </summary>
		String nextReadCmd()
		{
			String format_string = "G:,{0:X4},10\n";
			byte n = nxtLine++;
			return String.Format(format_string, n * 16);
		}

		/// <summary>
		/// Uses the same counter: with nxtLine 0 and line "AB" it returns "S:,0000,AB\n" and
		/// advances to 1.
		/// </summary>
		String nextWriteCmd(String thisline)
		{
			String format_string = "S:,{0:X4},{1}\n";
			byte n = nxtLine++;
			return String.Format(format_string, n * 16, thisline);
		}

		// Handle a byte arriving to an idle channel
		private void handleIdle(byte b)
		{
			// SIG1 starts a frame in every mode; a half-collected text line is logged first so it
			// does not merge with later text.
			if (b == SIG1)
			{
				state = State.SIGNATURE;

				if (DongleMessageBeingReceived == true)
				{
					DongleMessageBeingReceived = false;

					_logger.Log("Dongle Message:");
					_logger.Log(DongleMessages[CurrentDongleMessageNumber]);
					DongleMessages[CurrentDongleMessageNumber] = "";

					CurrentDongleMessageNumber++;
					if (CurrentDongleMessageNumber > DONGLE_MESSAGE_NUM - 1)
						CurrentDongleMessageNumber = 0;
				}
			}
			else if (expectLive)
			{
				// expect live data coming as well
				// so the reply data will be preceded by the
				// normal operating packet 2 byte signature
				if (sync)
				{
					if (b == SIG2)
					{
						state = State.SIZE1;
						return;
					}

					sync = false;
				}

				// Any other byte opens a live sample stored from index 0, which handleLive
				// completes.
				rxData[0] = b;
				rxCount = 1;
				state = State.LIVE;
			}
			else if (b == ACK)
			{
				// A lone ACK or NACK is reported at once as a message of that type, with no frame
				// around it.
				rxType = ACK;
				handleMessage();
			}
			else if (b == NACK)
			{
				rxType = NACK;
				handleMessage();
			}
			else
			{
				DongleMessageBeingReceived = true;

				// Accumulate the message into the current buffer
				DongleMessages[CurrentDongleMessageNumber] += (char)(b);

				if (b == '\n') // lf
				{
					DongleMessageBeingReceived = false;

					_logger.Log("Dongle Message:");
					_logger.Log(DongleMessages[CurrentDongleMessageNumber]);
					DongleMessages[CurrentDongleMessageNumber] = "";

					CurrentDongleMessageNumber++;
					if (CurrentDongleMessageNumber > DONGLE_MESSAGE_NUM - 1)
						CurrentDongleMessageNumber = 0;
				}
			}
		}

		// Handle a byte arriving during the signature phase
		private void handleSignature(byte b)
		{
			if (b == SIG2)
			{
				state = State.SIZE1;
			}
			else if (b != SIG1)  // if another SIG1 keep listening for SIG2
			{
				state = State.IDLE;
			}
		}

		// Handle a byte arriving during the size1 phase
		private void handleSize1(byte b)
		{
			// High byte of the big-endian length.
			rxLength = b;
			state = State.SIZE2;
		}

		// Handle a byte arriving during the size2 phase
		private void handleSize2(byte b)
		{
			// The length field counts the type byte, so 1 is taken off: a field of 00 05 leaves 4
			// data bytes. A field of 00 00 gives -1, which handleType treats as no data, and a
			// length above MAX_LEN drops the frame and returns to IDLE.
			rxLength = rxLength * 256 + b - 1;
			if (rxLength > MAX_LEN)
			{
				state = State.IDLE;
			}
			else
			{
				rxCount = 0;
				state = State.TYPE;
			}
		}

		// Handle a byte arriving during the type phase
		private void handleType(byte b)
		{
			rxType = b;
			// The XOR checksum starts with the type and takes in each data byte.
			rxChecksum = b;
			if (rxLength > 0)
			{
				state = State.DATA;
			}
			else
			{
				state = State.CHECKSUM;
			}
		}

		// Handle a byte arriving during the data phase
		private void handleData(byte b)
		{
			rxData[rxCount++] = b;
			rxChecksum ^= b;
			if (rxCount >= rxLength)
			{
				state = State.CHECKSUM;
			}
		}

		// Handle a byte arriving during the checksum phase
		private void handleChecksum(byte b)
		{
			if (b == rxChecksum)
			{
				// Only results, calibration results and tablet uploads are acknowledged; other
				// valid types are passed on with no reply, and the state is IDLE before the
				// subscriber runs.
				if ((rxType == (byte)DevicePacketType.PKT_RESULTS) ||
					(rxType == (byte)DevicePacketType.PKT_CAL_RESULTS) ||
					(rxType == (byte)DevicePacketType.PKT_TABLET_UPLOAD))
				{
					sendACK();
				}
				state = State.IDLE;

				handleMessage();
			}
			else
			{
				// On a bad checksum, types 15, 5 and 152 get a NACK. The parser returns to IDLE
				// for every type.
				if ((rxType == (byte)DevicePacketType.PKT_RESULTS) ||
					(rxType == (byte)DevicePacketType.PKT_CAL_RESULTS) ||
					(rxType == (byte)DevicePacketType.PKT_TABLET_UPLOAD))
				{
					sendNACK();
				}
				state = State.IDLE;
			}
		}

		private void handleLive(byte b)
		{
			// A SIG1 inside a live sample arms sync, and a following SIG2 abandons the sample to
			// start a frame, so a framed reply can interrupt live data; the SIG1 itself is still
			// stored as a sample byte.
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
					state = State.SIZE1;
					return;
				}
				else if (b != SIG1)
				{
					sync = false;
				}
			}
			rxData[rxCount++] = b;

			// six bytescomprises a complete message
			if (rxCount == 6)
			{
				// Bytes 0-1 and 2-3 are big-endian 16-bit values read as signed, for example FF 38
				// gives 65336 - 65536 = -200. The sample is delivered only when both lie within
				// plus or minus 2000; others are dropped, and the parser returns to IDLE either
				// way.
				if (messageReceived != null)
				{
					var p = new PacketData();
                    p.type = 0;
					p.len = 6;
					p.data = rxData;
					p.live = true;

					int j1, j2;

					j1 = p.data[0] * 256 + p.data[1];
					if (j1 > 32767)
					{
						j1 -= 65536;
					}

					j2 = p.data[2] * 256 + p.data[3];
					if (j2 > 32767)
					{
						j2 -= 65536;
					}

					if (j1 <= 2000 && j1 >= -2000 && j2 <= 2000 && j2 >= -2000)
					{
						messageReceived(p);
					}
				}
				// reset receive state
				state = State.IDLE;
			}
		}

		// Handle a complete message
		private void handleMessage()
		{
			if (messageReceived != null)
			{
				// data is rxData itself, so its contents change with the next frame or sample; a
				// subscriber must copy what it keeps.
				var p = new PacketData {type = rxType, len = rxLength, data = rxData, live = false};

				if (p.type != 0)
				{
					_logger.Log("Packet Rvcd: " + p.type);
				}

				messageReceived(p);
			}
		}

		// Send a message with a specified type and data
		public void sendMessage(byte type, int len, byte[] data)
		{
			// Frame: SIG1, SIG2, length len + 1 (high byte first), type, len data bytes, then the
			// XOR of type and data. For type 07 with data 03 04, the checksum is 07 ^ 03 ^ 04 = 00
			// and 8 bytes are written; len may be at most 3994 so the frame fits txData.
			byte checksum = 0;

			txData[0] = SIG1;
			txData[1] = SIG2;
			txData[2] = (byte)((len + 1) >> 8);
			txData[3] = (byte)((len + 1) & 0xff);
			txData[4] = type;

			checksum = type;

			// copy body of the message
			for (int i = 0; i < len; i++)
			{
				txData[5 + i] = data[i];
				checksum ^= data[i];
			}

			// set checksum
			txData[len + 5] = checksum;

			// send full message
			_logger.Log("Pkt Sent:" + type + " len=" + len);

			Write(txData, (uint) (len + 6));
		}

		// Send an ACK
		public void sendACK()
		{
			_logger.Log("SendACK");
			txData[0] = ACK;
			Write(txData, 1);
		}

		// Send a NACK
		public void sendNACK()
		{
			_logger.Log("SendNACK");
			txData[0] = NACK;
			Write(txData, 1);

			// On errored message, switch to IDLE state in prep for next message
			state = State.IDLE;
		}

		// Enable live data
		public void acceptLive(bool accept)
		{
			// Takes effect at the next byte parsed in IDLE.
			expectLive = accept;
		}

		public String getName()
		{
			var name = String.Empty;
			myPort.GetSerialNumber(ref name);

			return name;
		}

		/// <summary>
		/// SetDongleName picks the EEPROM layout from this text.
		/// </summary>
		public String getDescription()
		{
			var desc = String.Empty;
			myPort.GetDescription(ref desc);

			return desc;
		}


		/// <summary>
		/// A successful serial-number query is taken to mean the handle is open.
		/// </summary>
		public bool getIsOpen()
		{
			var name = String.Empty;
			if (myPort.GetSerialNumber(ref name) == FTDI.FT_STATUS.FT_OK)
			{
				return true;
			}

			return false;
		}
    }
}
