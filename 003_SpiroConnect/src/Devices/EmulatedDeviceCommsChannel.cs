/*
 * Answers meter and companion-tablet commands without hardware. SendPacket turns each command into
 * closures queued in _outbox, and the WinForms timer started by Open raises a batch of them per
 * tick as PacketRecieved or MessageRecieved; when nothing is queued it raises the heartbeat
 * instead. Blows and calibration strokes are generated as sampled curves with results measured on
 * them, and calibration saves rescale stored factors that later replies report. In tablet mode it
 * holds patients, announces the upload size in its heartbeat, uploads in chunks and records an
 * exam for each patient downloaded to it. Close drops anything still queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using SpiroConnect.Devices.DeviceMessages;
using Timer = System.Windows.Forms.Timer;

namespace SpiroConnect.Devices
{
    /// <summary>
    /// The program's own stand-in for a meter or for the companion tablet, chosen by
    /// GeneralSettings.UseDeviceEmulator. It answers every command as the device does, with no I/O:
    /// replies are queued and raised later from a WinForms timer (so a message loop must run), since
    /// Device changes its state only after it has sent a command. Packets go out through
    /// PacketRecieved; live samples, results and pulses through MessageRecieved.
    /// </summary>
    public class EmulatedDeviceCommsChannel : IDeviceCommsChannel
    {
        /// <summary>
        /// Timer period in ms; with ItemsPerTick, at most 20 queued items go out per tick, so a
        /// forced blow's 601 samples plus its two result messages take about 31 ticks.
        /// </summary>
        private const int TickInterval = 20;
        private const int ItemsPerTick = 20;
        /// <summary>
        /// Milliseconds between samples of every generated curve; ForcedBlow, RelaxedBlow and the
        /// calibration stroke step time by it and use it divided by 1000 as their dt in seconds.
        /// </summary>
        private const int SampleInterval = 10;
        /// <summary>
        /// Quiet time in ms before a heartbeat; TimerOnTick measures it from the last tick that
        /// sent anything, so heartbeats pause while replies are flowing.
        /// </summary>
        private const int MeterHeartbeatInterval = 400;
        private const int TabletHeartbeatInterval = 1000;
        /// <summary>
        /// Upload bytes per PKT_TABLET_UPLOAD packet: a 1000-byte upload goes out as 400, 400 and
        /// 200.
        /// </summary>
        private const int UploadChunkSize = 400;
        /// <summary>
        /// Litres moved each way by a calibration stroke; SaveCalibration also rescales the stored
        /// factors by it.
        /// </summary>
        private const double SyringeVolume = 3.0;

        /// <summary>
        /// These strings fill the PKT_INFO and PKT_GET_MAC replies and, through AddResults, the
        /// unit details of every test recorded on the emulated tablet.
        /// </summary>
        private const string DeviceDescription = "SpiroConnect";
        private const string SerialNumber = "EMU00001";
        private const string FirmwareRevision = "2.31";
        private const string PcbSerialNumber = "PCB00001";
        private const string DongleMac = "0004A3E00001";
        private const string TabletMac = "0004A3E00002";

        /// <summary>
        /// When set, channels made from then on act as the companion tablet instead of a meter.
        /// </summary>
        public static bool EmulateTablet { get; set; }

        /// <summary>
        /// Replies waiting for the timer, each raising one packet or message. StartBlow,
        /// StartCalibrationStroke, PKT_END_BLOW, PKT_KILL and Close empty it, so a new test drops
        /// whatever was left from the previous one.
        /// </summary>
        private readonly Queue<Action> _outbox = new Queue<Action>();
        private Timer _timer;
        private string _name = "";
        private bool _isOpen;
        private bool _acceptLive;
        /// <summary>
        /// Environment.TickCount of the last tick that sent something or of the last heartbeat;
        /// Open sets it so the first heartbeat waits a full interval.
        /// </summary>
        private int _lastSentTicks;
        /// <summary>
        /// Device clock in ms stamped on generated samples. It carries on from one blow or stroke
        /// to the next so times keep rising, and restarts at 1000 once it has passed 30000.
        /// </summary>
        private int _deviceTime = 1000;
        /// <summary>
        /// Modulo 3 this picks each stroke's speed and error, so strokes go slow, medium, fast and
        /// then repeat.
        /// </summary>
        private int _strokeCount;
        /// <summary>
        /// Reported in PKT_INFO; PKT_SET_TEMP replaces it with its first data byte, so it stays
        /// within 0 to 255.
        /// </summary>
        private int _temperature = 25;

        // Calibration stored in the emulated meter.
        private double _volExp = SyringeVolume;
        private double _volInsp = SyringeVolume;
        /// <summary>
        /// Per-direction factors sent ×10 in PKT_CAL_RESULTS and rescaled by every PKT_CAL_UPDATE.
        /// </summary>
        private double _pplExp = 98.5;
        private double _pplInsp = 101.2;
        private double _volCheckExp = SyringeVolume;
        private double _volCheckInsp = SyringeVolume;
        private DateTime _lastCal = new DateTime(2026, 1, 5, 9, 30, 0);
        private DateTime _lastCalCheck = new DateTime(2026, 1, 12, 10, 15, 0);

        // Companion tablet state.
        private readonly List<ImportedPatient> _tabletPatients = new List<ImportedPatient>();
        /// <summary>
        /// Bytes built by the latest SendTabletInfo, so their length matches the size the last
        /// heartbeat announced; QueueUpload sends exactly these.
        /// </summary>
        private byte[] _announcedUpload;
        /// <summary>
        /// Set when a chunk is actually raised, not when it is queued, so SendNackPacket resends
        /// the one the host last received.
        /// </summary>
        private byte[] _lastUploadChunk;
        /// <summary>
        /// Patients still expected after PKT_TABLET_PATIENT_DOWNLOAD_DETAILS; while it is above
        /// zero no tablet heartbeat goes out.
        /// </summary>
        private int _patientsToReceive;

        public event EventHandler<PacketRecievedEventArgs> PacketRecieved;
        public event EventHandler<IDeviceMessage> MessageRecieved;

        public EmulatedDeviceCommsChannel()
        {
            // EmulateTablet is read only here, so changing it later affects only channels built
            // afterwards.
            IsTabletConnected = EmulateTablet;
            if (IsTabletConnected)
            {
                // A tablet channel starts with one patient who already has an exam with a forced
                // and a relaxed test, so an upload has data before anything was downloaded.
                var patient = new ImportedPatient(NormalValueSetType.Gli)
                {
                    PatientNumber = "EMU-0001",
                    FirstName = "Ada",
                    LastName = "Emulated",
                    DateOfBirth = new DateTime(1970, 5, 17),
                    Gender = Gender.Female,
                    Height = 165,
                    Weight = 60,
                    EthnicOrigin = EthnicOrigin.Caucasian,
                    Factor = 1,
                    Smoker = Smoker.NonSmoker
                };
                RecordTabletExam(patient, true);
                _tabletPatients.Add(patient);
            }
        }

        public bool IsTabletConnected { get; set; }

        public bool IsOpen
        {
            get { return _isOpen; }
        }

        public string Name
        {
            get { return _name; }
        }

        public string Description
        {
            get { return "Emulated device"; }
        }

        /// <summary>
        /// The patients held on the emulated tablet: each one downloaded to it, plus one recorded on
        /// it, with the examinations not yet uploaded.
        /// </summary>
        public IList<ImportedPatient> TabletPatients
        {
            get { return _tabletPatients; }
        }

        /// <summary>
        /// The timer is made once and restarted on each Open. A WinForms timer raises Tick through
        /// the message loop of the thread that owns it, so every event of this channel is raised on
        /// that thread.
        /// </summary>
        public void Open(string name)
        {
            _name = name;
            _isOpen = true;
            _lastSentTicks = Environment.TickCount;
            if (_timer == null)
            {
                _timer = new Timer { Interval = TickInterval };
                _timer.Tick += TimerOnTick;
            }
            _timer.Start();
        }

        public void Close()
        {
            // Queued replies are discarded on close, while the timer and its handler are kept for
            // the next Open.
            _isOpen = false;
            _outbox.Clear();
            if (_timer != null)
                _timer.Stop();
        }

        /// <summary>
        /// Raises up to ItemsPerTick queued replies. When nothing is queued, the heartbeat goes out:
        /// PKT_ALIVE from a meter, PKT_TABLET_INFO from a tablet (not while a patient download waits
        /// for its patients).
        /// </summary>
        private void TimerOnTick(object sender, EventArgs eventArgs)
        {
            if (!_isOpen)
                return;

            int sent = 0;
            // The _isOpen test stops the batch when a handler run by one item closes the channel.
            while (_outbox.Count > 0 && sent < ItemsPerTick && _isOpen)
            {
                _outbox.Dequeue()();
                sent++;
            }

            // now - _lastSentTicks stays right when TickCount wraps, because int subtraction wraps
            // the same way.
            int now = Environment.TickCount;
            // Any tick that sent something counts as traffic, so no heartbeat is raised on that
            // tick.
            if (sent > 0)
            {
                _lastSentTicks = now;
                return;
            }

            if (IsTabletConnected)
            {
                if (_patientsToReceive == 0 && now - _lastSentTicks >= TabletHeartbeatInterval)
                {
                    _lastSentTicks = now;
                    SendTabletInfo();
                }
            }
            else if (now - _lastSentTicks >= MeterHeartbeatInterval)
            {
                _lastSentTicks = now;
                RaisePacket(DevicePacketType.PKT_ALIVE, new byte[0]);
            }
        }

        private void RaisePacket(DevicePacketType packetType, byte[] data)
        {
            // The length passed in the event args is always the length of the data array.
            PacketRecieved?.Invoke(this, new PacketRecievedEventArgs(packetType, data.Length, data));
        }

        private void QueuePacket(DevicePacketType packetType, byte[] data)
        {
            _outbox.Enqueue(() => RaisePacket(packetType, data));
        }

        private void QueueMessage(IDeviceMessage message)
        {
            _outbox.Enqueue(() => MessageRecieved?.Invoke(this, message));
        }

        /// <summary>
        /// Live samples reach the host only while it accepts live data, as on a real port.
        /// </summary>
        private void QueueLiveData(IEnumerable<LiveDataPoint> points)
        {
            foreach (var point in points)
            {
                var message = new LiveDataDeviceMessage(point);
                _outbox.Enqueue(() =>
                {
                    // _acceptLive is read when the sample is raised, not when it was queued, so
                    // queued samples vanish if the host stops accepting live data.
                    if (_acceptLive)
                        MessageRecieved?.Invoke(this, message);
                });
            }
        }

        /// <summary>
        /// Every command arrives here; the named request methods send through it like the real
        /// channels do.
        /// </summary>
        public void SendPacket(DevicePacketType packetType, int length = 0, byte[] data = null)
        {
            // Packet types with no case, such as PKT_ALIVE sent by SendAlivePacket, produce no
            // reply.
            switch (packetType)
            {
                case DevicePacketType.PKT_REQ_VOLTS:
                    // 3200 mV.
                    QueuePacket(DevicePacketType.PKT_VOLTS, new byte[] { 0x0C, 0x80 });
                    break;
                case DevicePacketType.PKT_GET_MAC:
                    // 24 bytes: the dongle MAC as 12 ASCII characters, then the tablet MAC as 12
                    // more.
                    var mac = new byte[24];
                    WriteAscii(mac, 0, DongleMac, 12);
                    WriteAscii(mac, 12, TabletMac, 12);
                    QueuePacket(DevicePacketType.PKT_GET_MAC, mac);
                    break;
                case DevicePacketType.PKT_REQ_INFO:
                    QueuePacket(DevicePacketType.PKT_INFO, BuildInfo());
                    break;
                case DevicePacketType.PKT_FORCED:
                    StartBlow(true);
                    break;
                case DevicePacketType.PKT_RELAXED:
                    StartBlow(false);
                    break;
                case DevicePacketType.PKT_CAL:
                    StartCalibrationStroke();
                    break;
                case DevicePacketType.PKT_END_BLOW:
                case DevicePacketType.PKT_KILL:
                    // Emptying the outbox drops the rest of a blow's samples and its results,
                    // along with any queued upload chunks or acknowledgements.
                    _outbox.Clear();
                    break;
                case DevicePacketType.PKT_SET_TEMP:
                    // With no data, as SendTemperature sends it, the stored temperature is left as
                    // it was.
                    if (length > 0)
                        _temperature = data[0];
                    break;
                case DevicePacketType.PKT_CAL_UPDATE:
                    SaveCalibration(data);
                    break;
                case DevicePacketType.PKT_CAL_CHECK:
                    SaveCalibrationCheck(data);
                    break;
                case DevicePacketType.PKT_TABLET_INFO:
                    if (IsTabletConnected)
                        _outbox.Enqueue(SendTabletInfo);
                    break;
                case DevicePacketType.PKT_REQ_TABLET_UPLOAD:
                    QueueUpload();
                    break;
                case DevicePacketType.PKT_TABLET_UNMARKEXAMS:
                    // Every tablet patient loses their examinations, so the next heartbeat
                    // announces an upload built from no patients.
                    foreach (var patient in _tabletPatients)
                        patient.Exams.Clear();
                    break;
                case DevicePacketType.PKT_TABLET_PATIENT_DOWNLOAD_DETAILS:
                    // ReceivePatient counts this number down as the PKT_TABLET_PATIENT packets
                    // arrive.
                    _patientsToReceive = TabletDataFormat.DecodePatientCount(data);
                    QueuePacket(DevicePacketType.ACK, new byte[0]);
                    break;
                case DevicePacketType.PKT_TABLET_PATIENT:
                    ReceivePatient(data, length);
                    break;
            }
        }

        private static void WriteAscii(byte[] buffer, int offset, string text, int size)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            // Longer text is cut to size; shorter text leaves the rest of the field as zero bytes,
            // so the 8-character serial fills 8 of its 16 bytes.
            Array.Copy(bytes, 0, buffer, offset, Math.Min(bytes.Length, size));
        }

        /// <summary>
        /// The 59-byte PKT_INFO reply: description, serial, firmware, temperature, PCB serial, the
        /// last calibration check (second to year-2000) and the calibration validity.
        /// </summary>
        private byte[] BuildInfo()
        {
            var info = new byte[59];
            WriteAscii(info, 0, DeviceDescription, 12);
            WriteAscii(info, 12, SerialNumber, 16);
            WriteAscii(info, 28, FirmwareRevision, 6);
            // Temperature as a 16-bit value, high byte first: 25 gives 0x00, 0x19.
            info[34] = (byte)(_temperature >> 8);
            info[35] = (byte)_temperature;
            WriteAscii(info, 36, PcbSerialNumber, 16);
            info[52] = (byte)_lastCalCheck.Second;
            info[53] = (byte)_lastCalCheck.Minute;
            info[54] = (byte)_lastCalCheck.Hour;
            info[55] = (byte)_lastCalCheck.Day;
            info[56] = (byte)_lastCalCheck.Month;
            info[57] = (byte)(_lastCalCheck.Year - 2000);
            info[58] = 1;
            return info;
        }

        private void StartBlow(bool forced)
        {
            _outbox.Clear();
            // A forced blow starting at 1000 ends at 7000, so the following ones start at 7010,
            // 13020, 19030, 25040 and 31050; that last one is over 30000, so the clock restarts at
            // 1000 instead.
            if (_deviceTime > 30000)
                _deviceTime = 1000;

            double[] results;
            var points = forced ? ForcedBlow(_deviceTime, out results) : RelaxedBlow(_deviceTime, out results);
            // The next blow starts one sample after this blow's last point.
            _deviceTime = points.Last().Time + SampleInterval;

            QueueLiveData(points);
            if (forced)
            {
                // Turbine pulse counts, one per sample.
                QueueMessage(new PulseInfoDeviceMessage(points.Select(o => (uint)Math.Abs(o.Flow)).ToArray()));
            }
            // A relaxed blow reports its results in a ForcedResultsDeviceMessage too, and the
            // results are always queued after all the samples.
            QueueMessage(new ForcedResultsDeviceMessage(results));
        }

        /// <summary>
        /// A good forced expiration (EmulatedBlowType.GoodBlow): a 50 ms rise to a peak flow of about
        /// 7.8 L/s, an exponential fall and a plateau, 6 s long; FVC about 4.5 L. Volume is in 0.01
        /// L, flow in 0.01 L/s and time in ms. The results are measured on the curve and placed in
        /// their <see cref="Index"/> slots: VC, FEV0.75, FEV1, FEV3, FEV6, FVC, PEF, FEF75,
        /// FEF25-75, FET, back-extrapolated volume, FEV1/FVC (a ratio) and time to PEF.
        /// </summary>
        private List<LiveDataPoint> ForcedBlow(int startTime, out double[] results)
        {
            // Flow rises linearly for 50 ms to the peak, then decays with time constant tau in
            // seconds. Volume is the running sum of flow × dt, so each point's volume already
            // includes its own flow.
            const double rise = 0.05, tau = 0.55, peak = 7.83, dt = SampleInterval / 1000.0;
            var points = new List<LiveDataPoint>();
            double volume = 0;
            // i from 0 to 600 gives 601 points, covering 0 to 6 s.
            for (int i = 0; i <= 600; i++)
            {
                double t = i * dt;
                double flow = t < rise ? peak * t / rise : peak * Math.Exp(-(t - rise) / tau);
                volume += flow * dt;
                points.Add(new LiveDataPoint((int)Math.Round(volume * 100), (int)Math.Round(flow * 100), startTime + i * SampleInterval));
            }

            double fvc = points.Max(o => o.Volume) / 100.0;
            double pef = points.Max(o => o.Flow) / 100.0;
            // volumeAt(ms) takes the first sample at or after ms from the start, and timeAt(v) the
            // time of the first sample whose volume reaches v; First throws when no sample
            // qualifies.
            Func<int, double> volumeAt = ms => points.First(o => o.Time - startTime >= ms).Volume / 100.0;
            Func<double, double> timeAt = v => (points.First(o => o.Volume / 100.0 >= v).Time - startTime) / 1000.0;
            // Summed this way, FEV1 comes to about 3.74 L against an FVC of about 4.50 L, so
            // FEV1/FVC is about 0.83. All values are rounded to 0.01 like the stored points.
            double fev1 = volumeAt(1000);

            // Slots not set below stay 0.
            results = new double[(int)Index.NUM_INDICES];
            results[(int)Index.VC] = fvc;
            results[(int)Index.FEV0_75] = volumeAt(750);
            results[(int)Index.FEV1] = fev1;
            results[(int)Index.FEV3] = volumeAt(3000);
            results[(int)Index.FEV6] = volumeAt(6000);
            results[(int)Index.FVC] = fvc;
            results[(int)Index.PEF] = pef;
            // The flow at the first sample where 75% of FVC has been breathed out.
            results[(int)Index.FEF75] = points.First(o => o.Volume / 100.0 >= 0.75 * fvc).Flow / 100.0;
            // Mean flow over the middle half of the blow: half of FVC divided by the time between
            // reaching 25% and reaching 75% of it.
            results[(int)Index.FEF25_75] = 0.5 * fvc / (timeAt(0.75 * fvc) - timeAt(0.25 * fvc));
            results[(int)Index.FET] = (points.Last().Time - startTime) / 1000.0;
            // The first point has zero flow and zero volume, so Vext is always 0 here, and the
            // EvPerc computed from it is 0 too.
            results[(int)Index.Vext] = points.First().Volume / 100.0;
            results[(int)Index.FEV1_FVC] = fev1 / fvc;
            // The peak is reached at the end of the 50 ms rise, so TIMETOPEF is about 0.05 s.
            results[(int)Index.TIMETOPEF] = (points.First(o => o.Flow / 100.0 >= pef).Time - startTime) / 1000.0;
            return points;
        }

        /// <summary>
        /// Three tidal breaths of 0.5 L (3 s each), a full inspiration of 2.5 L over 3 s and a slow
        /// full expiration to 2.1 L above the tidal level over 6 s: VC 4.6 L. Results: VC, tidal
        /// volume, expiratory time (1.5 s) and breathing rate (20 a minute).
        /// </summary>
        private List<LiveDataPoint> RelaxedBlow(int startTime, out double[] results)
        {
            const double tidal = 0.5, inspiration = 2.5, expiration = 4.6, dt = SampleInterval / 1000.0;
            var points = new List<LiveDataPoint>();
            double volume = 0;
            int time = startTime;
            // Each phase adds a half-sine of flow whose integral over the phase equals change, so
            // volume moves by change; the peak flow is change / seconds × π/2, for example about
            // 0.52 L/s for 0.5 L over 1.5 s. A positive change is expiration.
            Action<double, double> phase = (change, seconds) =>
            {
                int steps = (int)(seconds / dt);
                for (int i = 1; i <= steps; i++)
                {
                    double flow = change / seconds * Math.PI / 2 * Math.Sin(Math.PI * i / steps);
                    volume += flow * dt;
                    time += SampleInterval;
                    points.Add(new LiveDataPoint((int)Math.Round(volume * 100), (int)Math.Round(flow * 100), time));
                }
            };

            // The three breaths return to 0, the inspiration takes the volume to -2.5 L and the
            // expiration takes it to +2.1 L, so max minus min gives a VC of 4.6 L over about 18 s.
            points.Add(new LiveDataPoint(0, 0, time));
            for (int breath = 0; breath < 3; breath++)
            {
                phase(tidal, 1.5);
                phase(-tidal, 1.5);
            }
            phase(-inspiration, 3);
            phase(expiration, 6);

            results = new double[(int)Index.NUM_INDICES];
            results[(int)Index.VC] = (points.Max(o => o.Volume) - points.Min(o => o.Volume)) / 100.0;
            // VT, Te and FR are the values the curve was built from, not measured on it; FR of 20
            // matches one breath every 3 s.
            results[(int)Index.VT] = tidal;
            results[(int)Index.Te] = 1.5;
            results[(int)Index.FR] = 20;
            return points;
        }

        /// <summary>
        /// One 3 L syringe stroke out and back, in turn at low, medium and high flow, followed by a
        /// PKT_CAL_RESULTS packet with the volumes the meter measured and its stored calibration.
        /// </summary>
        private void StartCalibrationStroke()
        {
            _outbox.Clear();
            if (_deviceTime > 30000)
                _deviceTime = 1000;

            // Seconds per direction of 3, 1 and 0.5 give peak flows of about 1.57, 4.71 and 9.42
            // L/s; the two error arrays are the matching offsets of the measured volumes.
            double[] durations = { 3.0, 1.0, 0.5 };
            double[] expErrors = { 0.02, -0.01, 0.03 };
            double[] inspErrors = { -0.02, 0.01, 0.02 };
            int stroke = _strokeCount++ % 3;
            double seconds = durations[stroke];
            double dt = SampleInterval / 1000.0;
            int steps = (int)(seconds / dt);

            var points = new List<LiveDataPoint>();
            double volume = 0;
            // Out and then back, so the volume returns to about zero; _deviceTime advances with
            // every sample, and the next stroke or blow carries on from there.
            foreach (var direction in new[] { 1, -1 })
            {
                for (int i = 1; i <= steps; i++)
                {
                    double flow = direction * SyringeVolume / seconds * Math.PI / 2 * Math.Sin(Math.PI * i / steps);
                    volume += flow * dt;
                    _deviceTime += SampleInterval;
                    points.Add(new LiveDataPoint((int)Math.Round(volume * 100), (int)Math.Round(flow * 100), _deviceTime));
                }
            }
            QueueLiveData(points);

            // The first stroke reports 3.02 L out and 2.98 L in, the second 2.99 and 3.01.
            double measuredExp = SyringeVolume + expErrors[stroke];
            double measuredInsp = SyringeVolume + inspErrors[stroke];
            QueuePacket(DevicePacketType.PKT_CAL_RESULTS, BuildCalResults(measuredExp, measuredInsp));
        }

        /// <summary>
        /// The 24-byte PKT_CAL_RESULTS payload in the layout Device reads.
        /// </summary>
        private byte[] BuildCalResults(double volExp, double volInsp)
        {
            var data = new byte[24];
            // Volumes ×100 and factors ×10 as 16-bit words: 3.02 becomes 302 (0x01, 0x2E), 98.5
            // becomes 985.
            PutWord(data, 0, volExp * 100);
            PutWord(data, 2, volInsp * 100);
            PutWord(data, 4, _pplExp * 10);
            PutWord(data, 6, _pplInsp * 10);
            PutDate(data, 8, _lastCal);
            PutWord(data, 14, _volCheckExp * 100);
            PutWord(data, 16, _volCheckInsp * 100);
            PutDate(data, 18, _lastCalCheck);
            return data;
        }

        /// <summary>
        /// Six bytes in the order Device reads them: minute, second, day, hour, year - 2000, month.
        /// </summary>
        private static void PutDate(byte[] data, int offset, DateTime date)
        {
            data[offset] = (byte)date.Minute;
            data[offset + 1] = (byte)date.Second;
            data[offset + 2] = (byte)date.Day;
            data[offset + 3] = (byte)date.Hour;
            data[offset + 4] = (byte)(date.Year - 2000);
            data[offset + 5] = (byte)date.Month;
        }

        private static void PutWord(byte[] data, int offset, double value)
        {
            // Rounded to a signed 16-bit value, high byte first; GetWord reads the same layout
            // back.
            var word = (short)Math.Round(value);
            data[offset] = (byte)(word >> 8);
            data[offset + 1] = (byte)(word & 0xFF);
        }

        private static double GetWord(byte[] data, int offset)
        {
            // The cast to short keeps the sign, so 0xFF, 0xFF reads as -1.
            return (short)((data[offset] << 8) | data[offset + 1]);
        }

        /// <summary>
        /// Reads the save payload: volumes ×100, then second, minute, hour, day, month, year-2000.
        /// </summary>
        private static DateTime GetSaveDate(byte[] data)
        {
            try
            {
                // Date from bytes 4 to 9; an impossible date such as month 0 falls back to the
                // current time.
                return new DateTime(2000 + data[9], data[8], data[7], data[6], data[5], data[4]);
            }
            catch (ArgumentOutOfRangeException)
            {
                return DateTime.Now;
            }
        }

        /// <summary>
        /// PKT_CAL_UPDATE: the new factors scale the old ones by syringe volume over measured volume.
        /// The meter acknowledges, then reports the stored calibration.
        /// </summary>
        private void SaveCalibration(byte[] data)
        {
            // GetWord returns a double, so dividing by 100 keeps the fraction: 302 gives 3.02 L.
            _volExp = GetWord(data, 0) / 100;
            _volInsp = GetWord(data, 2) / 100;
            // With 3.02 L measured, a factor of 98.5 becomes 98.5 × 3 / 3.02 ≈ 97.85; a zero or
            // negative volume leaves the factor unchanged.
            if (_volExp > 0)
                _pplExp = _pplExp * SyringeVolume / _volExp;
            if (_volInsp > 0)
                _pplInsp = _pplInsp * SyringeVolume / _volInsp;
            _lastCal = GetSaveDate(data);
            QueuePacket(DevicePacketType.ACK, new byte[0]);
            // The volumes reported back are the ones just received, together with the new factors
            // and the save date.
            QueuePacket(DevicePacketType.PKT_CAL_RESULTS, BuildCalResults(_volExp, _volInsp));
        }

        /// <summary>
        /// PKT_CAL_CHECK: the checked volumes and date are stored and acknowledged.
        /// </summary>
        private void SaveCalibrationCheck(byte[] data)
        {
            _volCheckExp = GetWord(data, 0) / 100;
            _volCheckInsp = GetWord(data, 2) / 100;
            _lastCalCheck = GetSaveDate(data);
            QueuePacket(DevicePacketType.ACK, new byte[0]);
        }

        /// <summary>
        /// Tablet heartbeat: 8 bytes, the size of the pending upload in bytes 0, 1 and 3 to 7
        /// (byte 2 is not part of it and is sent as 0). The upload announced here is the one sent
        /// on the next upload request.
        /// </summary>
        private void SendTabletInfo()
        {
            // Only patients with at least one examination go into the upload; rebuilding it on
            // every heartbeat keeps _announcedUpload in step with the size just announced.
            _announcedUpload = TabletDataFormat.EncodeUpload(_tabletPatients.Where(o => o.Exams.Count > 0).ToList());
            long size = _announcedUpload.Length;
            var info = new byte[8];
            // An upload of 1000 bytes (0x3E8) gives 0x03 in byte 6 and 0xE8 in byte 7, with the
            // rest 0; bits above 56 are not sent.
            info[0] = (byte)(size >> 48);
            info[1] = (byte)(size >> 40);
            info[3] = (byte)(size >> 32);
            info[4] = (byte)(size >> 24);
            info[5] = (byte)(size >> 16);
            info[6] = (byte)(size >> 8);
            info[7] = (byte)size;
            RaisePacket(DevicePacketType.PKT_TABLET_INFO, info);
        }

        private void QueueUpload()
        {
            // Encoded here only when no heartbeat has run yet; otherwise the bytes from the last
            // heartbeat are sent, even if the patients have changed since.
            if (_announcedUpload == null)
                _announcedUpload = TabletDataFormat.EncodeUpload(_tabletPatients.Where(o => o.Exams.Count > 0).ToList());
            var upload = _announcedUpload;
            for (int offset = 0; offset < upload.Length; offset += UploadChunkSize)
            {
                // chunk is declared inside the loop, so each queued closure keeps its own array;
                // the last one holds the remainder.
                var chunk = new byte[Math.Min(UploadChunkSize, upload.Length - offset)];
                Array.Copy(upload, offset, chunk, 0, chunk.Length);
                _outbox.Enqueue(() =>
                {
                    _lastUploadChunk = chunk;
                    RaisePacket(DevicePacketType.PKT_TABLET_UPLOAD, chunk);
                });
            }
        }

        /// <summary>
        /// A patient sent to the tablet is stored, examined there (one forced test) and
        /// acknowledged.
        /// </summary>
        private void ReceivePatient(byte[] data, int length)
        {
            var patient = TabletDataFormat.DecodePatient(data, length);
            // A downloaded patient gets one exam with a forced test only.
            RecordTabletExam(patient, false);
            _tabletPatients.Add(patient);
            // Patients beyond the announced count never push the counter below zero.
            if (_patientsToReceive > 0)
                _patientsToReceive--;
            QueuePacket(DevicePacketType.ACK, new byte[0]);
        }

        /// <summary>
        /// What a live forced or relaxed test keeps of a meter's results (the live testing view
        /// models' OnDeviceResults), by result slot and scale; a tablet's tests keep the same.
        /// </summary>
        private static readonly (SpirometryParameter Parameter, Index Slot, double Scale)[] ForcedResults =
        {
            (SpirometryParameter.Fev075, Index.FEV0_75, 1), (SpirometryParameter.Fev1, Index.FEV1, 1), (SpirometryParameter.Fev3, Index.FEV3, 1),
            (SpirometryParameter.Fev6, Index.FEV6, 1), (SpirometryParameter.Fvc, Index.FVC, 1), (SpirometryParameter.Pef, Index.PEF, 1),
            (SpirometryParameter.Fef25, Index.FEF25, 1), (SpirometryParameter.Fef50, Index.FEF50, 1), (SpirometryParameter.Fef75, Index.FEF75, 1),
            (SpirometryParameter.Fef2575, Index.FEF25_75, 1), (SpirometryParameter.Fiv1, Index.FIV1, 1), (SpirometryParameter.Fivc, Index.FIVC, 1),
            (SpirometryParameter.Pif, Index.PIF, 1), (SpirometryParameter.Fif25, Index.FIF25, 1), (SpirometryParameter.Fif50, Index.FIF50, 1),
            (SpirometryParameter.Fif75, Index.FIF75, 1), (SpirometryParameter.Met2575, Index.MET25_75, 1), (SpirometryParameter.Fet, Index.FET, 1),
            (SpirometryParameter.Ev, Index.Vext, 1), (SpirometryParameter.PeakTime, Index.PEAKTIME, 1), (SpirometryParameter.Last500v, Index.LAST500V, 1),
            (SpirometryParameter.Fev075Fvc, Index.FEV0_75_FVC, 100), (SpirometryParameter.Fev1Fvc, Index.FEV1_FVC, 100),
            (SpirometryParameter.Fev3Fvc, Index.FEV3_FVC, 100), (SpirometryParameter.Fev075Fev6, Index.FEV0_75_FEV6, 100),
            (SpirometryParameter.Fev1Fev6, Index.FEV1_FEV6, 100), (SpirometryParameter.Fef50Fvc, Index.FEF50_FVC, 100),
            (SpirometryParameter.Fef2575Fvc, Index.MMEF_FVC, 100), (SpirometryParameter.Fir, Index.FIV1_FIVC, 100), (SpirometryParameter.R50, Index.R50, 100),
            (SpirometryParameter.Mvv, Index.MVVind, 1), (SpirometryParameter.PossibleCough, Index.POSSIBLE_COUGH, 1),
            (SpirometryParameter.TimeToPef, Index.TIMETOPEF, 1), (SpirometryParameter.PreviousMIF, Index.PREV_MIF, 1),
            (SpirometryParameter.PlateauDetected, Index.PLATEAU_DETECTED, 1), (SpirometryParameter.LoopStartTime, Index.LOOP_START_TIME, 1),
            (SpirometryParameter.HesitationTime, Index.HESITATION_TIME, 1)
        };

        private static readonly (SpirometryParameter Parameter, Index Slot, double Scale)[] RelaxedResults =
        {
            (SpirometryParameter.Vc, Index.VC, 1), (SpirometryParameter.Evc, Index.EVC, 1), (SpirometryParameter.Ivc, Index.IVC, 1),
            (SpirometryParameter.Ic, Index.IC, 1), (SpirometryParameter.Tv, Index.VT, 1), (SpirometryParameter.Ti, Index.Ti, 1),
            (SpirometryParameter.Te, Index.Te, 1), (SpirometryParameter.Irv, Index.IRV, 1), (SpirometryParameter.Erv, Index.ERV, 1),
            (SpirometryParameter.Ti_TTot, Index.Ti_Ttot, 100), (SpirometryParameter.Tv_Ti, Index.VT_Ti, 100), (SpirometryParameter.Fr, Index.FR, 1),
            (SpirometryParameter.TidalUnstable, Index.TIDAL_UNSTABLE, 1), (SpirometryParameter.PlateauDetected, Index.PLATEAU_DETECTED, 1)
        };

        /// <summary>
        /// Each kept slot becomes one measurement, with ratios ×100, so an FEV1/FVC of 0.83 is
        /// stored as 83; slots the curve left at 0 are added as 0.
        /// </summary>
        private static void AddResults(SpirometryTest test, double[] results, (SpirometryParameter Parameter, Index Slot, double Scale)[] kept)
        {
            foreach (var result in kept)
                test.AddMeasurement(result.Parameter, results[(int)result.Slot] * result.Scale);
            test.AddUnitDetails(SerialNumber, FirmwareRevision, DongleMac);
        }

        private void RecordTabletExam(ImportedPatient patient, bool withRelaxedTest)
        {
            var now = DateTime.Now;
            // Cut to whole seconds, then moved back one minute more than the number of patients
            // already held: the first patient's exam is one minute ago, the next two, and so on.
            var examTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second).AddMinutes(-_tabletPatients.Count - 1);
            var exam = new SpirometryExamination { DateTime = examTime, ExamNotes = "Recorded on the emulated tablet", Patient = patient };

            double[] results;
            var forced = new SpirometryForcedTest { DateTime = examTime.AddSeconds(30) };
            // Generated from time 0 rather than the device clock, so these tests' samples start at
            // 0 ms.
            forced.LiveData = ForcedBlow(0, out results);
            AddResults(forced, results, ForcedResults);
            // EvPerc is Vext / FVC × 100, which is 0 for this curve.
            forced.AddMeasurement(SpirometryParameter.EvPerc, results[(int)Index.Vext] / results[(int)Index.FVC] * 100);
            exam.Tests.Add(forced);

            if (withRelaxedTest)
            {
                var relaxed = new SpirometryRelaxedTest { DateTime = examTime.AddSeconds(90) };
                relaxed.LiveData = RelaxedBlow(0, out results);
                AddResults(relaxed, results, RelaxedResults);
                exam.Tests.Add(relaxed);
            }
            patient.Exams.Add(exam);
        }

        public void AcceptLive(bool value)
        {
            _acceptLive = value;
        }

        /// <summary>
        /// Acknowledgements from the host change nothing in the emulator.
        /// </summary>
        public void SendAckPacket()
        {
        }

        /// <summary>
        /// The host NACKs an upload chunk it did not get in time; the last chunk is sent again.
        /// </summary>
        public void SendNackPacket()
        {
            // Nothing is resent until a first chunk has been raised.
            if (_lastUploadChunk != null)
            {
                var chunk = _lastUploadChunk;
                QueuePacket(DevicePacketType.PKT_TABLET_UPLOAD, chunk);
            }
        }

        public void SendAlivePacket()
        {
            SendPacket(DevicePacketType.PKT_ALIVE);
        }

        public void deleteDongleEE()
        {
        }

        /// <summary>
        /// Reports false without changing anything; ResetBtModule does the same.
        /// </summary>
        public bool SetDongleName()
        {
            return false;
        }

        public bool ResetBtModule()
        {
            return false;
        }

        public void UnResetBtModule()
        {
        }

        public void RequestBatteryVoltage()
        {
            SendPacket(DevicePacketType.PKT_REQ_VOLTS);
        }

        public void RequestMac()
        {
            SendPacket(DevicePacketType.PKT_GET_MAC);
        }

        public void RequestDeviceInfo()
        {
            SendPacket(DevicePacketType.PKT_REQ_INFO);
        }

        public void StartForcedLiveTest()
        {
            SendPacket(DevicePacketType.PKT_FORCED);
        }

        public void StartCalibration()
        {
            SendPacket(DevicePacketType.PKT_CAL);
        }

        public void StartRelaxedLiveTest()
        {
            SendPacket(DevicePacketType.PKT_RELAXED);
        }

        public void AbortLiveTest()
        {
            SendPacket(DevicePacketType.PKT_END_BLOW);
        }

        public void SendTemperature()
        {
            SendPacket(DevicePacketType.PKT_SET_TEMP);
        }

        public void RequestTabletInfo()
        {
            SendPacket(DevicePacketType.PKT_TABLET_INFO);
        }

        public void RequestTabletUpload()
        {
            SendPacket(DevicePacketType.PKT_REQ_TABLET_UPLOAD);
        }

        /// <summary>
        /// The count goes first so that the patients sent afterwards by SendPatient are counted
        /// down, and the tablet heartbeat resumes after the last one.
        /// </summary>
        public void StartPatientDownload(int patientCount)
        {
            var data = TabletDataFormat.EncodePatientCount(patientCount);
            SendPacket(DevicePacketType.PKT_TABLET_PATIENT_DOWNLOAD_DETAILS, data.Length, data);
        }

        public void SendPatient(IPatient patient)
        {
            var data = TabletDataFormat.EncodePatient(patient);
            SendPacket(DevicePacketType.PKT_TABLET_PATIENT, data.Length, data);
        }
    }
}
