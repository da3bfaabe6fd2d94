using System;

namespace SpiroConnect.Devices
{
    /// <summary>
    /// Collects the payloads of PKT_TABLET_UPLOAD packets until the size the tablet announced in
    /// its info packet has arrived.
    /// </summary>
    public class TabletUploadCompiler
    {
        private readonly byte[] _allData;
        private long _received;

        public TabletUploadCompiler(long totalSize)
        {
            _allData = new byte[totalSize];
        }

        /// <summary>
        /// The upload as received so far; complete once Compile has returned 100.
        /// </summary>
        public byte[] AllData
        {
            get { return _allData; }
        }

        /// <summary>
        /// Appends the packet's payload (copied, because it may be the port's shared buffer) and
        /// returns the percentage received. The result is 100 only when every byte has arrived;
        /// bytes beyond the announced size are ignored.
        /// </summary>
        public int Compile(PacketRecievedEventArgs packet)
        {
            long count = Math.Min(packet.Length, _allData.Length - _received);
            if (count > 0)
            {
                Array.Copy(packet.Data, 0, _allData, _received, count);
                _received += count;
            }

            if (_received >= _allData.Length)
                return 100;

            return (int)Math.Min(99, _received * 100 / _allData.Length);
        }
    }
}
