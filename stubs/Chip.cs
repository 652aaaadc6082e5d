// Stand-in for the STA80xx chip in the socket: its id, its flash and its UART bootloader, which
// acknowledges 0x71, the 4-byte baud command and 0x38 with 0xCC, in that order.
namespace Stubs
{
    public class Chip
    {
        private const byte Ack = 0xCC;

        // 0: waits for 0x71, 1..4: takes the baud command's bytes, 5: waits for 0x38, 6: ready
        private int _step;

        public Chip(uint id, int flashSize)
        {
            Id = id;
            Flash = new byte[flashSize];
        }

        public uint Id { get; }

        public byte[] Flash { get; }

        public bool BootloaderReady => _step == 6;

        /// <summary>Takes a byte from the UART and gives what the chip answers to it.</summary>
        internal byte[] Receive(byte value)
        {
            if ((_step == 0 && value == 0x71) || (_step == 5 && value == 0x38) || (_step >= 1 && _step <= 4))
            {
                _step++;
                if (_step != 2 && _step != 3 && _step != 4) return new[] { Ack };
            }
            return new byte[0];
        }

        internal void PowerLost()
        {
            _step = 0;
        }
    }
}
