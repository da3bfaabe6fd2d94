using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LorveTor.Business;
using LorveTor.Common.Logging;
using SpiroConnect.Common.Settings;
using SpiroConnect.Devices.DeviceLocators;
using SpiroConnect.Devices.DeviceMessages;
using Timer = System.Windows.Forms.Timer;

namespace SpiroConnect.Devices
{

	public class Device
	{
		private readonly GeneralSettings _settings;
		private readonly ILogger _logger;

		private IDeviceCommsChannel CommsChannel { get; set; }

		/// <summary>
		/// Set by every constructor call, so it holds the most recently constructed Device.
		/// </summary>
		public static Device Instance { get; protected set; }

		/// <summary>
		/// Picks a locator in priority order: the emulator, then serial, then USB. FTDIexists is
		/// set only for the emulator and serial choices. The DeviceLocated handler is attached
		/// before StartScan so that a channel found as soon as scanning begins is not missed.
		/// </summary>
		public Device(GeneralSettings settings, ILogger logger)
		{
			_settings = settings;
			_logger = logger;

			Instance = this;

			if (_settings.UseDeviceEmulator)
			{
				_deviceLocator = new EmulatedDeviceLocator();
				FTDIexists = true;
			}
			else if (_settings.UseSerialComms)
			{
				_deviceLocator = new SerialDeviceLocator();
				FTDIexists = true;
			}
			else
			{
				_deviceLocator = new UsbDeviceLocator(logger);
			}

			_deviceLocator.DeviceLocated += DeviceLocatorOnDeviceLocated;

			StartScan();

			timer.Tick += timer_Tick;

			pollTimer.Tick += pollTimer_Tick;
			pollTimer.Interval = POLL_PERIOD;
			pollTimer.Start();
		}

		/// <summary>
		/// Stops the current locator and replaces it with a Bluetooth one wired to the same located
		/// handler; if local Bluetooth is not available, the new locator is stopped again, which
		/// leaves no locator running.
		/// </summary>
		public void StartLocalBluetooth()
		{
			_deviceLocator.Stop();

			_deviceLocator = new BluetoothDeviceLocator(_logger);
			_deviceLocator.DeviceLocated += DeviceLocatorOnDeviceLocated;

			if (!_deviceLocator.IsLocalBluetoothAndAvailable())
			{
				_deviceLocator.Stop();
			}
		}

		/// <summary>
		/// Not a constant: it holds the interval the reply timer is armed with on the next received
		/// packet or message. Message handling resets it to POLL_PERIOD, live data sets it to 4500,
		/// and tablet info sets it to 4000.
		/// </summary>
		private int TEST_TIMEOUT = 2000;
		private const int POLL_PERIOD = 1000;
		/// <summary>
		/// Fires every POLL_PERIOD ms for as long as the object lives; it watches the port and the
		/// locator, independently of the reply timer.
		/// </summary>
		private readonly Timer pollTimer = new Timer();
		/// <summary>
		/// Reply timer that is re-armed on every packet and message; its tick is the TIMER event,
		/// meaning no reply arrived in time.
		/// </summary>
		private readonly Timer timer = new Timer();
		/// <summary>
		/// Raw 16-bit value from the VOLTS reply, not a percentage; see handleGetVolts.
		/// </summary>
		public int batteryLevel = 100;
		public string description = "";
		public  string donglemac = "";
		public string tabletmac = "";
		public string firmwareRevision = "";
		public int sensorTemp = 25;
		public string pcbserialNumber = "";
		/// <summary>
		/// Stores the CalibValidity enum as an int; it is set from byte 58 of the INFO reply.
		/// </summary>
		public int CalibValidity = (int)SpiroConnect.Common.DataAccess.CalibValidity.Unknown;
		public string serialNumber = "";
		public string LastSN = "0";
		public string assumedDongleMac = "0";
		public uint DongleConfigLevel = 255;
		public DateTime lastCalibCheckDate;

		public delegate void OnCalResults(CalResults results);

		public delegate void OnConnected(bool on, string portName);

		public delegate void OnData(LiveData data);

		public delegate void OnOutcome(string outcome);

		public delegate void OnPulses(int count, uint[] pulses);

		public delegate void OnResults(int count, double[] results);

		public delegate void OnSaveCalCheck(bool success);

		public delegate void OnSaveNewCal(bool success, CalResults results);

		public event EventHandler<bool> TabletConnected;

		public event EventHandler<int> TabletUploadProgress;

		public event EventHandler<IList<ImportedPatient>> TabletUploadComplete;

		public event EventHandler TabletPatientDownloadReady;

		public event EventHandler<int> PatientDownloaded;

		public event EventHandler AllPatientsDownloaded;

		public event EventHandler LiveTimeout;

		public OnCalResults onCalResults;
		public OnConnected onConnected;
		public OnData onData;
		public OnResults onResults;
		public OnPulses onPulses;
		public OnSaveCalCheck onSaveCalCheck;
		public OnSaveNewCal onSaveNewCal;
		/// <summary>
		/// _liveStarted, _startTime, _lastTime and _timeOffset turn device sample times into a
		/// continuous time base for each live test; StartLiveTest and startCalibration reset them.
		/// </summary>
		private bool _liveStarted;
		private int _startTime;
		private int _lastTime;

		private State _state = State.NOT_FOUND;
		private int _timeOffset;
		private IDeviceLocator _deviceLocator;
		public bool FTDIexists = false;
		public bool UnitNotConnecting = false;
		public OnOutcome onOutcome;
		private IList<IPatient> patientDownloadList;
		private int currentPatient;
		private TabletUploadCompiler tabletUploadCompiler;

	

		public bool isConnected()
		{
			return _state == State.ONLINE;
		}

		public bool isTabletConnected()
		{
			return _state == State.TABLET_ONLINE;
		}


		/// <summary>
		/// Reads IsOpen directly, so it needs a located channel; the poll timer calls it only after
		/// leaving NOT_FOUND.
		/// </summary>
		private bool CheckPort(IDeviceCommsChannel commsChannel)
		{
			return commsChannel.IsOpen;
		}

		/// <summary>
		/// While NOT_FOUND, the locator restarts only when it reports new possible devices. Once a
		/// channel exists, a closed port forces OFFLINE and restarts the locator on each tick until
		/// the port reopens. The log line is written only on the transition into OFFLINE, but
		/// onConnected(false) is raised on every such tick.
		/// </summary>
		private void pollTimer_Tick(object sender, EventArgs e)
		{
			if (_state == State.NOT_FOUND)
			{
				if (_deviceLocator.NewPosibleDevices())
				{
					_deviceLocator.Stop();
					_deviceLocator.Start();
				}
				return;
			}

			if(!CheckPort(CommsChannel))
			{
				if (_state != State.OFFLINE)
				{
					_logger.Log("Device is offline (port closed)");
				}
				_state = State.OFFLINE;
				if (onConnected != null)
				{
					onConnected(false, CommsChannel.Name);
				}
				_deviceLocator.Stop();
				_deviceLocator.Start();
			}

		}

		public void checkDongleConfigOnNextInsertion()
		{
			_deviceLocator.checkDongleConfig();
		}

		/// <summary>
		/// Forwards a dongle status code through onOutcome with a fixed prefix; for example, stat 3
		/// gives "CheckDongle3".
		/// </summary>
		public void ConfiguringDongle(uint stat)
		{
			string str = ("CheckDongle" + stat.ToString());
			if (onOutcome != null)
				onOutcome.Invoke(str);
		}

		/// <summary>
		/// Forwards progress as the bare number text; for example, 42 gives "42".
		/// </summary>
		public void ConfiguringDongleProgress(uint percent)
		{
			string str =  percent.ToString(); 
			 
			if (onOutcome != null)
				onOutcome.Invoke(str);
		}

		/// <summary>
		/// Closes any current channel before resetting to NOT_FOUND, so the poll timer stops
		/// checking the old port until a new channel is located.
		/// </summary>
		public void StartScan()
		{
			if (CommsChannel != null)
				CommsChannel.Close();

			_state = State.NOT_FOUND;
			_deviceLocator.Start();
		}

		/// <summary>
		/// Handlers are removed before they are added so that locating the same channel again
		/// leaves exactly one subscription for each, and packets are not handled twice. A tablet
		/// skips the spirometer handshake; otherwise the handshake starts with the battery request.
		/// </summary>
		private void DeviceLocatorOnDeviceLocated(object sender, IDeviceCommsChannel deviceCommsChannel)
		{
			CommsChannel = deviceCommsChannel;
			CommsChannel.PacketRecieved -= OnPacketRecieved;
			CommsChannel.MessageRecieved -= CommsChannelOnMessageRecieved;
			CommsChannel.PacketRecieved += OnPacketRecieved;
			CommsChannel.MessageRecieved += CommsChannelOnMessageRecieved;

			if (deviceCommsChannel.IsTabletConnected)
			{
				SetStateAndWaitForReply(State.TABLET_ONLINE);
				if (TabletConnected != null)
				{
					TabletConnected(this, true);
				}
			}
			else
			{
				SetStateAndWaitForReply(State.GET_VOLTS);
				CommsChannel.RequestBatteryVoltage();
			}
		}

		/// <summary>
		/// Decoded-message path. It re-arms the reply timer with the value left by the previous
		/// message, then resets TEST_TIMEOUT to 1000 ms; live data raises it to 4500 ms, so the
		/// message after a live sample allows 4.5 s. Messages change no state except through
		/// HandleLiveResultsMessage.
		/// </summary>
		private void CommsChannelOnMessageRecieved(object sender, IDeviceMessage deviceMessage)
		{
			timer.Stop();
			timer.Interval = TEST_TIMEOUT;
			timer.Start();
			TEST_TIMEOUT = POLL_PERIOD;

			if (deviceMessage is LiveDataDeviceMessage)
			{
				TEST_TIMEOUT = 4500;
				// Live samples are forwarded only while a forced, relaxed or calibration test is
				// running; in any other state they only re-arm the timer.
				if (_state == State.FORCED || _state == State.RELAXED || _state == State.CALIBRATE)
				{
					var liveDataDeviceMessage = deviceMessage as LiveDataDeviceMessage;
					int volume = liveDataDeviceMessage.Volume;
					int flow = liveDataDeviceMessage.Flow;
					int time = liveDataDeviceMessage.Time;

					// The first sample fixes the start time and is reported at 0. Later samples
					// are made relative to it, and when device time goes backwards, the last time
					// is added to the offset. For example, with a start of 500, raw 700 gives 200;
					// a following raw 100 is not above 500, so it stays 100, falls below 200, and
					// the offset becomes 200, giving 300. Samples where both volume and flow are
					// 1000 keep their raw time.
					if (!_liveStarted)
					{
						_startTime = time;
						time = 0;
						_liveStarted = true;
					}
					else if (liveDataDeviceMessage.Volume != 1000 || liveDataDeviceMessage.Flow != 1000)
					{
						if (time > _startTime)
							time -= _startTime;

						if (time < _lastTime)
							_timeOffset += _lastTime;

						_lastTime = time;
						time += _timeOffset;
					}

					if (onData != null)
					{
						var data = new LiveData
						{
							flow = flow,
							volume = volume,
							time = time
						};
						onData(data);
					}
				}
	
			}
			else if (deviceMessage is ForcedResultsDeviceMessage)
			{
				HandleLiveResultsMessage(deviceMessage as ForcedResultsDeviceMessage);
			}
			else if (deviceMessage is PulseInfoDeviceMessage)
			{
				HandlePulseInfoMessage(deviceMessage as PulseInfoDeviceMessage);
			}
		}

		/// <summary>
		/// Raw-packet path: the packet is dispatched to the current state's handler before the
		/// timer is re-armed, so a handler that changes TEST_TIMEOUT affects the interval armed
		/// here.
		/// </summary>
		private void OnPacketRecieved(object sender, PacketRecievedEventArgs e)
		{
			handleEvent(Event.MESSAGE, sender as IDeviceCommsChannel, e);
			timer.Stop();
			timer.Interval = TEST_TIMEOUT;
			timer.Start();
		}

		/// <summary>
		/// NOT_FOUND: no channel yet. GET_VOLTS → GET_MAC → GET_INFO → ONLINE is the spirometer
		/// handshake. FORCED, RELAXED and CALIBRATE are live tests. The SAVE_* and WAIT_NEW_CAL
		/// states wait for calibration writes, and the TABLET_* and WAIT_* states belong to tablet
		/// transfers.
		/// </summary>
		private enum State
		{
			NOT_FOUND,
			OFFLINE,
			WAIT_VOLTS,
			GET_VOLTS,
			GET_MAC,
			GET_INFO,
			ONLINE,
			FORCED,
			RELAXED,
			CALIBRATE,
			QUERY_VOLTS,
			QUERY_MAC,
			SAVE_CAL_CHECK,
			SAVE_NEW_CAL,
			WAIT_NEW_CAL,
			TABLET_ONLINE,
			WAIT_TABLET_UPLOAD,
			WAIT_PATIENT_DOWNLOAD_START,
			WAIT_PATIENT_SENT
		}

		public struct CalResults
		{
			public DateTime lastCal;
			public DateTime lastCalCheck;
			public double pplExp;
			public double pplInsp;
			public double volCheckExp;
			public double volCheckInsp;
			public double volExp;
			public double volInsp;
		}

		/// <summary>
		/// MESSAGE comes from OnPacketRecieved with a packet; TIMER comes from timer_Tick with null
		/// channel and packet data.
		/// </summary>
		private enum Event
		{
			MESSAGE,
			TIMER
		}

		/// <summary>
		/// Routes an event to the handler for the current state. NOT_FOUND and the QUERY states
		/// have no handler here, so events in those states do nothing. Every handler has to test ev
		/// before reading packetData, because TIMER events carry null.
		/// </summary>
		private void handleEvent(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			switch (_state)
			{
				case State.OFFLINE:
					handleOffline(ev, commsChannel, packetData);
					break;
				case State.WAIT_VOLTS:
					handleWaitVolts(ev, commsChannel, packetData);
					break;
				case State.GET_VOLTS:
					handleGetVolts(ev, commsChannel, packetData);
					break;
				case State.GET_INFO:
					handleGetInfo(ev, commsChannel, packetData);
					break;
				case State.ONLINE:
					handleOnline(ev, commsChannel, packetData);
					break;
				case State.FORCED:
				case State.RELAXED:
					handleForced(ev, commsChannel, packetData);
					break;
				case State.CALIBRATE:
					handleCalibrate(ev, commsChannel, packetData);
					break;
				case State.GET_MAC:
					handleGetMac(ev, commsChannel, packetData);
					break;
				case State.SAVE_CAL_CHECK:
					handleSaveCalCheck(ev, commsChannel, packetData);
					break;
				case State.SAVE_NEW_CAL:
					handleSaveNewCal(ev, commsChannel, packetData);
					break;
				case State.WAIT_NEW_CAL:
					handleWaitNewCal(ev, commsChannel, packetData);
					break;
				case State.TABLET_ONLINE:
					handleTabletOnline(ev, commsChannel, packetData);
					break;
				case State.WAIT_TABLET_UPLOAD:
					handleWaitTabletUpload(ev, commsChannel, packetData);
					break;
				case State.WAIT_PATIENT_DOWNLOAD_START:
					handlePatientDownloadAck(ev);
					break;
				case State.WAIT_PATIENT_SENT:
					// Evaluating ev first keeps a TIMER event from reading null packetData. Tablet
					// info packets are skipped so that a periodic info report is not taken as the
					// acknowledgement; any other packet counts as the ACK for the patient just
					// sent.
					if (ev == Event.TIMER || packetData.PacketType != DevicePacketType.PKT_TABLET_INFO)
						handlePatientSentAck(ev);
					break;
				case State.QUERY_VOLTS:
				case State.QUERY_MAC:
					break;
			}
		}

		/// <summary>
		/// Timer ticks are ignored here; only an ALIVE packet, which restarts the spirometer
		/// handshake, or tablet info, which brings the tablet back online, leaves OFFLINE.
		/// </summary>
		private void handleOffline(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			if (ev == Event.MESSAGE)
			{
				if (packetData.PacketType == DevicePacketType.PKT_ALIVE)
				{
					SetStateAndWaitForReply(State.GET_VOLTS);
					CommsChannel.RequestBatteryVoltage();
				}
				else if (packetData.PacketType == DevicePacketType.PKT_TABLET_INFO)
				{
					if (_state != State.TABLET_ONLINE && _state != State.WAIT_PATIENT_DOWNLOAD_START && _state != State.WAIT_PATIENT_SENT && _state != State.WAIT_TABLET_UPLOAD)
					{
						SetStateAndWaitForReply(State.TABLET_ONLINE);
						if (TabletConnected != null)
						{
							TabletConnected(this, true);
						}
					}
				}
			}
		}

		/// <summary>
		/// Any packet, whatever its type, moves on to the battery request; a timeout drops to
		/// OFFLINE.
		/// </summary>
		private void handleWaitVolts(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			if (ev == Event.MESSAGE)
			{
				_logger.Log("Second ALIVE received; sending bat req");
				SetStateAndWaitForReply(State.GET_VOLTS);
				CommsChannel.RequestBatteryVoltage();
			}
			else if (ev == Event.TIMER)
			{
				timer.Stop();
				_state = State.OFFLINE;
				if (onConnected != null)
				{
					onConnected(false, CommsChannel.Name);
				}
				_logger.Log("Device is offline (waitvolts)");
			}
		}

		private void handleGetVolts(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			// Packets of other types are ignored, and the state waits for the timer. The voltage
			// is big-endian over two bytes; for example, 0x0E,0x10 gives 3600.
			if (ev == Event.MESSAGE && packetData.PacketType == DevicePacketType.PKT_VOLTS)
			{
				batteryLevel = packetData.Data[0];
				batteryLevel = (batteryLevel << 8) + packetData.Data[1];
				SetStateAndWaitForReply(State.GET_MAC);
				_logger.Log("Requesting MAC");
				CommsChannel.RequestMac();
			}
			else if (ev == Event.TIMER)
			{
				_logger.Log("Timeout on battery request");
				timer.Stop();
				_state = State.OFFLINE;
				if (onConnected != null)
				{
					onConnected(false, CommsChannel.Name);
				}
				_logger.Log("Device is offline");
			}
		}

		private void handleGetMac(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			// Two zero-terminated ASCII fields of up to 12 bytes each: bytes 0–11 hold the dongle
			// MAC and bytes 12–23 the tablet MAC. A field with no zero byte uses all 12
			// characters.
			if (ev == Event.MESSAGE && packetData.PacketType == DevicePacketType.PKT_GET_MAC)
			{
				donglemac = "";
				for (int i = 0; i < 12; i++)
				{
					if (packetData.Data[i] == 0)
						break;
					donglemac = donglemac + ((char)packetData.Data[i]).ToString();
				}
				_logger.Log("Mac1 = " + donglemac);
				tabletmac = "";
				for (int i = 12; i < 24; i++)
				{
					if (packetData.Data[i] == 0)
						break;
					tabletmac = tabletmac + ((char)packetData.Data[i]).ToString();
				}
				_logger.Log("Mac2 = " + tabletmac);
				SetStateAndWaitForReply(State.GET_INFO);
				_logger.Log("Requesting device info");
				CommsChannel.RequestDeviceInfo();
			}
			else if (ev == Event.TIMER)
			{
				_logger.Log("Timeout on mac request");
				timer.Stop();
				_state = State.OFFLINE;
				if (onConnected != null)
				{
					onConnected(false, CommsChannel.Name);
				}
				_logger.Log("Device is offline");
			}
		}

		private void handleGetInfo(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			// Fixed layout of the INFO reply: 0–11 description, 12–27 serial number, 28–33
			// firmware, 34–35 big-endian temperature, 36–51 PCB serial, 52–57 the last calibration
			// check as second, minute, hour, day, month and years since 2000, and 58 the validity
			// flag. Text fields stop at the first zero byte.
			if (ev == Event.MESSAGE && packetData.PacketType == DevicePacketType.PKT_INFO)
			{
				description = "";
				for (int i = 0; i < 12; i++)
				{
					if (packetData.Data[i] == 0)
						break;
					description = description + ((char)packetData.Data[i]).ToString();
				}
				_logger.Log("Description = " + description);

				serialNumber = "";
				for (int i = 0; i < 16; i++)
				{
					if (packetData.Data[12 + i] == 0)
						break;
					serialNumber = serialNumber + ((char)packetData.Data[12 + i]).ToString();
				}
				_logger.Log("Serial number = " + serialNumber);
				firmwareRevision = "";
				for (int i = 0; i < 6; i++)
				{
					if (packetData.Data[28 + i] == 0)
						break;
					firmwareRevision = firmwareRevision + ((char)packetData.Data[28 + i]).ToString();
				}
				_logger.Log("Firmware revision = " + firmwareRevision);
				sensorTemp = 0;
				sensorTemp = (256 * (packetData.Data[34]));
				sensorTemp += packetData.Data[35];
				pcbserialNumber = "";
				for (int i = 0; i < 16; i++)
				{
					if (packetData.Data[36 + i] == 0)
						break;
					pcbserialNumber = pcbserialNumber + ((char)packetData.Data[36 + i]).ToString();
				}
				_logger.Log("PCB Ser number = " + pcbserialNumber);


				try
				{
					// An invalid combination of bytes, such as month 0, makes DateTime throw; the
					// catch substitutes 2000-01-01 so the handshake can continue.
					lastCalibCheckDate = new DateTime(packetData.Data[57] + 2000, packetData.Data[56], packetData.Data[55], packetData.Data[54], packetData.Data[53], packetData.Data[52]);
				}
				catch
				{
					lastCalibCheckDate = new DateTime(2000, 1, 1, 0, 0, 0);
				}

				// Older replies end before byte 58. In that case the validity is marked Unknown, as
				// opposed to OutOfRange for invalid.
				if (packetData.Length >= 59)
				{
					if (packetData.Data[58] == 1)
						CalibValidity = (int)SpiroConnect.Common.DataAccess.CalibValidity.Ok;
					else
						CalibValidity = (int)SpiroConnect.Common.DataAccess.CalibValidity.OutOfRange;
				}
				else
				{
					CalibValidity = (int)SpiroConnect.Common.DataAccess.CalibValidity.Unknown;
				}

				// Only these descriptions bring the unit online; the second is padded with spaces
				// to the full 12-byte field and also needs AllowGsDevice. For any other
				// description, the state stays GET_INFO until the timer drops it to OFFLINE.
				if (description == "SpiroConnect" || (description == "GoSpiro     " && _settings.AllowGsDevice))
				{
					CommsChannel.SendAlivePacket();
					SetStateAndWaitForReply(State.ONLINE);
					if (onConnected != null)
					{
						onConnected(true, CommsChannel.Name);
					}
					_logger.Log("Device is online");

				}
			}
			else if (ev == Event.TIMER)
			{
				_logger.Log("Timeout on info request");
				timer.Stop();
				_state = State.OFFLINE;
				if (onConnected != null)
				{
					onConnected(false, CommsChannel.Name);
				}
				_logger.Log("Device is offline");
			}
		}

		/// <summary>
		/// Packets in ONLINE only keep the timer alive. Silence for a full interval marks the
		/// device offline.
		/// </summary>
		private void handleOnline(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			if (ev == Event.TIMER)
			{
				timer.Stop();
				_state = State.OFFLINE;
				if (onConnected != null)
				{
					onConnected(false, CommsChannel.Name);
				}
				_logger.Log("Device is offline (timeout)");
			}
		}

		/// <summary>
		/// Live samples and results arrive through the message path, so packets are ignored here.
		/// On timeout, LiveTimeout handlers run while isConnected() still returns true, and the
		/// state becomes OFFLINE only afterwards, followed by onConnected(false).
		/// </summary>
		private void handleForced(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			if (ev == Event.TIMER)
			{
				_logger.Log("Timeout");
				timer.Stop();
				_state = State.ONLINE;
				if (LiveTimeout != null)
				{
					LiveTimeout(this, new EventArgs());
				}
				_state = State.OFFLINE;
				if (onConnected != null)
				{
					onConnected(false, CommsChannel.Name);
				}
			}
		}

		private void HandlePulseInfoMessage(PulseInfoDeviceMessage message)
		{
			if (onPulses != null)
			{
				onPulses(message.Pulses.Length, message.Pulses);
			}
		}

		/// <summary>
		/// Results finish the test: live data is turned off and the state returns to ONLINE before
		/// the callback, so the callback can start the next test. In calibration, onCalResults
		/// receives a default CalResults with every field zero and both dates at DateTime.MinValue.
		/// </summary>
		private void HandleLiveResultsMessage(ForcedResultsDeviceMessage message)
		{
			if (_state == State.FORCED || _state == State.RELAXED)
			{
				CommsChannel.AcceptLive(false);
				SetStateAndWaitForReply(State.ONLINE);
				if (onResults != null)
				{
					onResults(message.Indices.Length, message.Indices);
				}
				_logger.Log("Test complete");
			}
			else if (_state == State.CALIBRATE)
			{
				CommsChannel.AcceptLive(false);
				SetStateAndWaitForReply(State.ONLINE);
				if (onCalResults != null)
				{
					onCalResults(new CalResults());
				}
				_logger.Log("Test complete");
			}

		}

		private void handleRelaxed(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			if (ev == Event.MESSAGE)
			{
				if (!packetData.IsLiveData)
				{
					if (packetData.PacketType == DevicePacketType.PKT_RESULTS)
					{
						CommsChannel.SendAckPacket();
						SetStateAndWaitForReply(State.ONLINE);
					}
				}
			}
			else if (ev == Event.TIMER)
			{
				timer.Stop();
				_state = State.ONLINE;
				if (LiveTimeout != null)
				{
					LiveTimeout(this, new EventArgs());
				}
				_state = State.OFFLINE;
				if (onConnected != null)
				{
					onConnected(false, CommsChannel.Name);
				}
			}
		}

		private void handleCalibrate(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			if (ev == Event.MESSAGE)
			{
				// The calibration packet path parses real values, acknowledges them, then turns
				// off live data; other packet types are ignored.
				if (packetData.PacketType == DevicePacketType.PKT_CAL_RESULTS)
				{
					CalResults results = parseCalResults(packetData);
					if (onCalResults != null)
					{
						onCalResults(results);
					}
					CommsChannel.SendAckPacket();
					CommsChannel.AcceptLive(false);
					SetStateAndWaitForReply(State.ONLINE);
					_logger.Log("Calibration test complete");
				}
			}
			else if (ev == Event.TIMER)
			{
				timer.Stop();
				_state = State.OFFLINE;
				if (onConnected != null)
				{
					onConnected(false, CommsChannel.Name);
				}
			}
		}

		private void handleQueryVolts(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			if (ev == Event.MESSAGE)
			{
				if (packetData.PacketType == DevicePacketType.PKT_VOLTS)
				{
					SetStateAndWaitForReply(State.ONLINE);
				}
			}
			else if (ev == Event.TIMER)
			{
				timer.Stop();
				_state = State.OFFLINE;
			}
			if (onConnected != null)
			{
				onConnected(false, CommsChannel.Name);
			}
		}

		private void SetStateAndWaitForReply(State state)
		{
			_state = state;
		}

		/// <summary>
		/// Entered from saveCalCheck. ACK or NACK completes the save, with success true only for
		/// ACK; a timeout reports failure and drops to OFFLINE.
		/// </summary>
		private void handleSaveCalCheck(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			if (ev == Event.MESSAGE)
			{
				if ((packetData.PacketType == DevicePacketType.ACK) || (packetData.PacketType == DevicePacketType.NACK))
				{
					if (onSaveCalCheck != null)
					{
						onSaveCalCheck(packetData.PacketType == DevicePacketType.ACK);
					}
					SetStateAndWaitForReply(State.ONLINE);
				}
			}
			else if (ev == Event.TIMER)
			{
				timer.Stop();
				_state = State.OFFLINE;
				if (onConnected != null)
				{
					onConnected(false, CommsChannel.Name);
				}
				if (onSaveCalCheck != null)
				{
					onSaveCalCheck(false);
				}
			}
		}

		/// <summary>
		/// First stage of saveCal: an ACK moves on to waiting for the calibration results. NACK and
		/// other packets are ignored, so only the timer ends this state without an ACK.
		/// </summary>
		private void handleSaveNewCal(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			if (ev == Event.MESSAGE)
			{
				if (packetData.PacketType == DevicePacketType.ACK)
				{
					_state = State.WAIT_NEW_CAL;
					return;
				}
			}
			else if (ev == Event.TIMER)
			{
				timer.Stop();
				_state = State.OFFLINE;
				if (onConnected != null)
				{
					onConnected(false, CommsChannel.Name);
				}
				if (onSaveNewCal != null)
				{
					onSaveNewCal(false, new CalResults());
				}
			}
		}

		/// <summary>
		/// Second stage of saveCal: the device sends back its stored calibration, which is parsed,
		/// acknowledged and reported as a success.
		/// </summary>
		private void handleWaitNewCal(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			if (ev == Event.MESSAGE)
			{
				if (packetData.PacketType == DevicePacketType.PKT_CAL_RESULTS)
				{
					CalResults results = parseCalResults(packetData);
					CommsChannel.SendAckPacket();
					if (onSaveNewCal != null)
					{
						onSaveNewCal(true, results);
					}
					SetStateAndWaitForReply(State.ONLINE);
				}
			}
			else if (ev == Event.TIMER)
			{
				timer.Stop();
				_state = State.OFFLINE;
				if (onConnected != null)
				{
					onConnected(false, CommsChannel.Name);
				}
				if (onSaveNewCal != null)
				{
					onSaveNewCal(false, new CalResults());
				}
			}
		}

		/// <summary>
		/// Each value is a big-endian 16-bit word converted to a signed number; for example,
		/// 0xFF,0x38 is 65336, which becomes -200, so volExp is -2.00. Volumes are scaled by 1/100
		/// and the ppl values by 1/10. The dates use the byte order minute, second, day, hour, year
		/// and month, and an invalid date falls back to 2000-01-01.
		/// </summary>
		private CalResults parseCalResults(PacketRecievedEventArgs packetData)
		{
			var results = new CalResults();

			int i = packetData.Data[0];
			i = (i << 8) + (packetData.Data[1]);
			if (i > 32767)
				i -= 65536;
			results.volExp = i/100f;

			i = packetData.Data[2];
			i = (i << 8) + (packetData.Data[3]);
			if (i > 32767)
				i -= 65536;
			results.volInsp = i/100f;

			i = packetData.Data[4];
			i = (i << 8) + (packetData.Data[5]);
			if (i > 32767)
				i -= 65536;
			results.pplExp = i/10.0f;

			i = packetData.Data[6];
			i = (i << 8) + (packetData.Data[7]);
			if (i > 32767)
				i -= 65536;
			results.pplInsp = i/10.0f;

			try
			{
				var lastCal = new DateTime(2000 + packetData.Data[12], packetData.Data[13], packetData.Data[10],
					packetData.Data[11], packetData.Data[8], packetData.Data[9]);
				results.lastCal = lastCal;
			}
			catch
			{
				results.lastCal = new DateTime(2000, 1, 1, 0, 0, 0);
			}

			i = packetData.Data[14];
			i = (i << 8) + (packetData.Data[15]);
			if (i > 32767)
				i -= 65536;
			results.volCheckExp = i/100f;

			i = packetData.Data[16];
			i = (i << 8) + (packetData.Data[17]);
			if (i > 32767)
				i -= 65536;
			results.volCheckInsp = i/100f;

			try
			{
				var lastCalCheck = new DateTime(2000 + packetData.Data[22], packetData.Data[23], packetData.Data[20],
					packetData.Data[21], packetData.Data[18], packetData.Data[19]);
				results.lastCalCheck = lastCalCheck;
			}
			catch
			{
				results.lastCalCheck = new DateTime(2000, 1, 1, 0, 0, 0);
			}

			return results;
		}

		/// <summary>
		/// Allowed only from ONLINE; it returns false without sending anything otherwise. The
		/// time-unwrapping fields are reset so the first sample starts at 0.
		/// </summary>
		public bool startCalibration()
		{
			if (_state == State.ONLINE)
			{
				CommsChannel.StartCalibration();
				CommsChannel.AcceptLive(true);
				_state = State.CALIBRATE;
				_timeOffset = 0;
				_lastTime = 0;
				_liveStarted = false;
				_logger.Log("Starting calibration");
				return true;
			}
			return false;
		}

		/// <summary>
		/// From CALIBRATE, live data is turned off and the state returns to ONLINE. In any other
		/// state except ONLINE and NOT_FOUND, including a running FORCED test, the state becomes
		/// OFFLINE.
		/// </summary>
		public void stopCalibration()
		{
			if (_state == State.CALIBRATE)
			{
				CommsChannel.AcceptLive(false);
				_state = State.ONLINE;
			}
			else if (isConnected())
			{
				_state = State.ONLINE;
			}
			else
			{
				if (_state != State.NOT_FOUND)
					_state = State.OFFLINE;
			}
		}

		/// <summary>
		/// Convert.ToByte throws OverflowException for values outside 0–255, so the caller has to
		/// keep the temperature within one byte.
		/// </summary>
		public bool SendTemperature(int temperature)
		{
			if (_state == State.ONLINE)
			{
				var data = new byte[1];
				data[0] = Convert.ToByte(temperature);
				CommsChannel.SendPacket(DevicePacketType.PKT_SET_TEMP, 1,data);
				return true;
			}
			return false;
			
		}

		/// <summary>
		/// Allowed only from ONLINE. Any test type other than ForcedSpirometry starts a relaxed
		/// test, and the time-unwrapping state is reset for the new test.
		/// </summary>
		public bool StartLiveTest(TestType testType)
		{
			if (_state == State.ONLINE)
			{
				if (testType == TestType.ForcedSpirometry)
				{
					CommsChannel.StartForcedLiveTest();
				}
				else
				{
					CommsChannel.StartRelaxedLiveTest();
				}

				CommsChannel.AcceptLive(true);
				if (testType == TestType.ForcedSpirometry)
				{
					_state = State.FORCED;
				}
				else
				{
					_state = State.RELAXED;
				}
				_timeOffset = 0;
				_lastTime = 0;
				_liveStarted = false;
				_logger.Log("Starting forced spirometry");
				return true;
			}
			return false;
		}

		/// <summary>
		/// Needs a located channel and does not check the state; it leaves OFFLINE, from which an
		/// ALIVE packet restarts the handshake.
		/// </summary>
		public void CancelLiveTest()
		{
			CommsChannel.AbortLiveTest();
			_state = State.OFFLINE;
		}

		public void StartTabletUpload()
		{
			CommsChannel.RequestTabletUpload();
			_state = State.WAIT_TABLET_UPLOAD;
		}

		/// <summary>
		/// Requires a located channel and a non-null list. The device is told the count first, and
		/// its first reply, handled in WAIT_PATIENT_DOWNLOAD_START, triggers sending the first
		/// patient.
		/// </summary>
		public void StartPatientDownload(IList<IPatient> patientList)
		{
			patientDownloadList = patientList;
			currentPatient = 0;
			CommsChannel.StartPatientDownload(patientList.Count);
			_state = State.WAIT_PATIENT_DOWNLOAD_START;
		}

		/// <summary>
		/// Arms an upload that begins on the next tablet info packet received in TABLET_ONLINE, and
		/// then clears itself.
		/// </summary>
		public bool StartUploadOnNextInfo { get; set; }

		private void handleTabletOnline(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packet)
		{
			switch (ev)
			{
				case Event.MESSAGE:
					if (packet.PacketType == DevicePacketType.PKT_TABLET_INFO)
					{
						// Each tablet info packet raises the reply timeout to 4 s. The size is
						// built a byte at a time, each step shifting left 8 bits, into a long, and
						// it is used only to size the compiler when an upload is armed.
						TEST_TIMEOUT = 4000;
						long size = packet.Data[0];
						size = (size << 8) + packet.Data[1];
						size = (size << 8) + packet.Data[3];
						size = (size << 8) + packet.Data[4];
						size = (size << 8) + packet.Data[5];
						size = (size << 8) + packet.Data[6];
						size = (size << 8) + packet.Data[7];

						if (StartUploadOnNextInfo)
						{
							tabletUploadCompiler = new TabletUploadCompiler(size);
							StartTabletUpload();
							StartUploadOnNextInfo = false;
						}
					}
					break;
				case Event.TIMER:
					// The TIMER case drops to OFFLINE and raises TabletConnected(false); the 2000
					// ms timeout is restored only when that event has subscribers.
					timer.Stop();
					SetStateAndWaitForReply(State.OFFLINE);
					if (TabletConnected != null)
					{
						TabletConnected(this, false);
						TEST_TIMEOUT = 2000;
					}
					_logger.Log("Tablet is offline");
					break;
			}
		}

		/// <summary>
		/// Called for each acknowledged patient. currentPatient was already incremented when the
		/// patient was sent, so the event receives a count from 1. With two patients: [0] is sent,
		/// then the ACK gives PatientDownloaded(1) and [1] is sent, then the ACK gives
		/// PatientDownloaded(2) followed by completion.
		/// </summary>
		private void handlePatientSentAck(Event ev)
		{
			if (ev == Event.MESSAGE)
			{
				if (PatientDownloaded != null)
				{
					PatientDownloaded(this, currentPatient);
				}

				SendNextPatientOrFinish();
				return;
			}

			if (ev == Event.TIMER)
			{
				timer.Stop();
				_state = State.OFFLINE;
				if (onConnected != null)
				{
					onConnected(false, CommsChannel.Name);
				}
			}
		}

		/// <summary>
		/// currentPatient is already one past the last patient sent. When it equals Count, every
		/// ACK has been received and the download ends; otherwise the next patient is sent.
		/// </summary>
		private void SendNextPatientOrFinish()
		{
			if (currentPatient == patientDownloadList.Count)
			{
				if (AllPatientsDownloaded != null)
				{
					AllPatientsDownloaded(this, new EventArgs());
				}
				_state = State.TABLET_ONLINE;
			}
			else
			{
				CommsChannel.SendPatient(patientDownloadList[currentPatient++]);
				_state = State.WAIT_PATIENT_SENT;
			}
		}

		/// <summary>
		/// Any packet, with no type check, is taken as the device being ready to receive patients;
		/// a timeout drops to OFFLINE.
		/// </summary>
		private void handlePatientDownloadAck(Event ev)
		{
			_logger.Log("handlePatientDownloadAck");

			if (ev == Event.MESSAGE)
			{
				if (TabletPatientDownloadReady != null)
				{
					TabletPatientDownloadReady(this, new EventArgs());
				}
				// With zero patients, the download completes at once.
				SendNextPatientOrFinish();
				return;
			}


			if (ev == Event.TIMER)
			{
				timer.Stop();
				_state = State.OFFLINE;
				
				if (onConnected != null)
				{
					onConnected(false, CommsChannel.Name);
				}
			}
		}

		/// <summary>
		/// Each upload packet is added to the compiler, which returns a percentage. At exactly 100,
		/// the state returns to TABLET_ONLINE before the assembled data is parsed and handed to
		/// TabletUploadComplete.
		/// </summary>
		private void handleWaitTabletUpload(Event ev, IDeviceCommsChannel commsChannel, PacketRecievedEventArgs packetData)
		{
			_logger.Log("handleWaitTabletUpload");

			if (ev == Event.MESSAGE)
			{
				_logger.Log( "handleWaitTabletUpload MESSAGE");
				if (packetData.PacketType == DevicePacketType.PKT_TABLET_UPLOAD)
				{
					int percent = tabletUploadCompiler.Compile(packetData);
					_logger.Log("GOT PACKET, sending ACK" );
					if (TabletUploadProgress != null)
					{
						TabletUploadProgress(this, percent);
					}
					_logger.Log("% = " + percent);
					if (percent == 100)
					{
						_state = State.TABLET_ONLINE;

						var parser = new TabletUploadParser();
						var examList = parser.Parse(tabletUploadCompiler.AllData);

						if (TabletUploadComplete != null)
						{
							TabletUploadComplete(this, examList);
						}
					}
				}
				else if (packetData.PacketType == DevicePacketType.PKT_TABLET_INFO)
				{
					_logger.Log("repeat request StartUpload");
				}
			}

			// The timer is not stopped here, and a WinForms Timer repeats, so a NACK is sent every
			// interval until an upload packet arrives.
			if (ev == Event.TIMER)
			{
				_logger.Log("event = timer");
				CommsChannel.SendNackPacket();
			}
		}

		public void UnmarkTabletExamsForUpload()
		{
			CommsChannel.SendPacket(DevicePacketType.PKT_TABLET_UNMARKEXAMS, 0, null);
		}

		/// <summary>
		/// Both volumes are scaled by 100 into signed 16-bit big-endian values; for example, 3.0
		/// becomes 300, sent as 0x01,0x2C. A local-time stamp follows as second, minute, hour, day,
		/// month and years since 2000. This is allowed only from ONLINE, and the reply is handled
		/// in SAVE_NEW_CAL and then WAIT_NEW_CAL.
		/// </summary>
		public bool saveCal(double vexp, double vinsp)
		{
			if (_state == State.ONLINE)
			{
				var data = new byte[10];
				var vexpInt = (short)(vexp * 100);
				var vinspInt = (short)(vinsp * 100);
				data[0] = (byte)(vexpInt >> 8);
				data[1] = (byte)(vexpInt & 0xFF);
				data[2] = (byte)(vinspInt >> 8);
				data[3] = (byte)(vinspInt & 0xFF);
				DateTime now = DateTime.Now;
				data[4] = (byte)now.Second;
				data[5] = (byte)now.Minute;
				data[6] = (byte)now.Hour;
				data[7] = (byte)now.Day;
				data[8] = (byte)now.Month;
				data[9] = (byte)(now.Year - 2000);
				CommsChannel.SendPacket(DevicePacketType.PKT_CAL_UPDATE, 10, data);
				_state = State.SAVE_NEW_CAL;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Uses the same 10-byte encoding as saveCal but a different packet type, with a
		/// single-stage reply handled in SAVE_CAL_CHECK.
		/// </summary>
		public bool saveCalCheck(double vexp, double vinsp)
		{
			if (_state == State.ONLINE)
			{
				var data = new byte[10];
				var vexpInt = (short)(vexp * 100);
				var vinspInt = (short)(vinsp * 100);
				data[0] = (byte)(vexpInt >> 8);
				data[1] = (byte)(vexpInt & 0xFF);
				data[2] = (byte)(vinspInt >> 8);
				data[3] = (byte)(vinspInt & 0xFF);
				DateTime now = DateTime.Now;
				data[4] = (byte)now.Second;
				data[5] = (byte)now.Minute;
				data[6] = (byte)now.Hour;
				data[7] = (byte)now.Day;
				data[8] = (byte)now.Month;
				data[9] = (byte)(now.Year - 2000);
				CommsChannel.SendPacket(DevicePacketType.PKT_CAL_CHECK, 10, data);
				_state = State.SAVE_CAL_CHECK;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Re-enters GET_INFO from any state; a matching INFO reply then returns to ONLINE and
		/// raises onConnected(true) again.
		/// </summary>
		public void GetUnitInfo()
		{
			CommsChannel.RequestDeviceInfo();
			_state = State.GET_INFO;
		}

		/// <summary>
		/// Sends nothing until a device has been located, because CommsChannel is unset while
		/// NOT_FOUND. The end-blow packet is sent before the kill packet.
		/// </summary>
		public void kill()
		{
			if (_state != State.NOT_FOUND)
			{
				if (CommsChannel.IsOpen)
				{
					CommsChannel.SendPacket(DevicePacketType.PKT_END_BLOW, 0, null);
					CommsChannel.SendPacket(DevicePacketType.PKT_KILL, 0, null);
				}
			}
		}

		/// <summary>
		/// Fires only when a full interval passes without any packet or message re-arming the
		/// timer.
		/// </summary>
		private void timer_Tick(object sender, EventArgs e)
		{
			handleEvent(Event.TIMER, null, null);
		}
	}
}
