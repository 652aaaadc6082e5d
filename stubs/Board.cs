// Stand-in for one socket's FPGA board: the MicroBlaze design's registers, its BRAM, DRAM and
// UART, the socket's pins and supplies, and the chip in the socket (Chip.cs); the MicroBlaze
// firmware is in Firmware.cs. It serves the host SDK's IHardware, IHardwareControl, IDut and
// IDutData for that socket.
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Fpga;

namespace Stubs
{
    public partial class Board : IHardware, IHardwareControl, IDut, IDutData
    {
        public const int BramSize = 16 * 1024;
        public const int DramSize = 1024 * 1024;

        private const int RegCtrl = 0, RegBramAddr = 1, RegBramData = 2;
        private const int RegThr = 24, RegIer = 25, RegLcr = 27, RegLsr = 29;

        private readonly uint[] _registers = new uint[32];
        private readonly uint[] _bram = new uint[BramSize / 4];
        private readonly Queue<byte> _uartToHost = new Queue<byte>();
        private readonly Queue<byte> _dmaToHost = new Queue<byte>();
        private uint _divisorLow, _divisorHigh;

        public Board(int id = 0, uint chipId = 0x00008090, int flashSize = 0x100000)
        {
            Id = id;
            Chip = new Chip(chipId, flashSize);
            PinResources = Enumerable.Range(1, 18).Select(n => (IPinResource)new Pin("EX" + n)).ToList();
            Dram = GC.AllocateArray<byte>(DramSize, pinned: true);
            Mono.Unix.Native.Syscall.Attach($"/dev/daio_mmap_MBRam{id}", Dram);
        }

        public int Id { get; }

        /// <summary>Pins that have no contact to the chip: they fail the continuity check.</summary>
        public string[] OpenPins { get; set; } = new string[0];

        /// <summary>The chip in the socket; null for an empty socket.</summary>
        public Chip Chip { get; set; }

        public byte[] Dram { get; }

        public float Vcc { get; private set; }
        public float Vio { get; private set; }
        public float Vpp { get; private set; }
        public DutState? Display { get; private set; }

        /// <summary>Bytes the host's UART sent on its transmit line.</summary>
        public List<byte> UartSent { get; } = new List<byte>();

        /// <summary>Bytes arriving on the host UART's receive line.</summary>
        public void UartReceive(params byte[] bytes)
        {
            foreach (byte b in bytes) _uartToHost.Enqueue(b);
        }

        /// <summary>Data queued for the host's next DMA read.</summary>
        public void QueueForHost(byte[] data)
        {
            foreach (byte b in data) _dmaToHost.Enqueue(b);
        }

        public IRegister GetRegister(int index)
        {
            return new BoardRegister(this, index);
        }

        private uint Read(int index)
        {
            switch (index)
            {
                case RegBramData:
                    uint value = _bram[_registers[RegBramAddr] % BramSize / 4];
                    _registers[RegBramAddr] += 4;
                    return value;
                case RegThr:
                    if ((_registers[RegLcr] & 0x80) != 0) return _divisorLow;
                    return _uartToHost.Count > 0 ? _uartToHost.Dequeue() : 0u;
                case RegIer:
                    if ((_registers[RegLcr] & 0x80) != 0) return _divisorHigh;
                    break;
                case RegLsr:
                    return 0x20u | (_uartToHost.Count > 0 ? 1u : 0u);
            }
            return _registers[index];
        }

        private void Write(int index, uint value)
        {
            switch (index)
            {
                case RegCtrl:
                    bool released = (_registers[RegCtrl] & 1) == 0 && (value & 1) == 1;
                    _registers[RegCtrl] = value;
                    if (released) StartFirmware();
                    else if ((value & 1) == 0) _running = false;
                    return;
                case RegBramData:
                    uint address = _registers[RegBramAddr] % BramSize;
                    _bram[address / 4] = value;
                    _registers[RegBramAddr] += 4;
                    if (_running && address == CommandWord) Execute(value);
                    return;
                case RegThr:
                    if ((_registers[RegLcr] & 0x80) != 0) _divisorLow = value;
                    else
                    {
                        UartSent.Add((byte)value);
                        if (ChipAnswers) UartReceive(Chip.Receive((byte)value));
                    }
                    return;
                case RegIer:
                    if ((_registers[RegLcr] & 0x80) != 0)
                    {
                        _divisorHigh = value;
                        return;
                    }
                    break;
            }
            _registers[index] = value;
        }

        public List<IPinResource> PinResources { get; }

        public List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins)
        {
            return pins.Where(pin => OpenPins.Contains(pin.PinName)).ToList();
        }

        public void SetDutDisplay(IDut dut, DutState state)
        {
            Display = state;
        }

        public bool IsDutEmpty(IDut dut)
        {
            return Chip == null;
        }

        /// <summary>The chip answers only while Vcc and Vio are up.</summary>
        private bool ChipAnswers => Chip != null && Vcc > 0 && Vio > 0;

        public void VccPowerUp(IDut dut, float voltage) { Vcc = voltage; }
        public void VioPowerUp(IDut dut, float voltage) { Vio = voltage; }
        public void VppPowerUp(IDut dut, float voltage) { Vpp = voltage; }
        public void VccPowerDown(IDut dut) { Vcc = 0; Chip?.PowerLost(); }
        public void VioPowerDown(IDut dut) { Vio = 0; Chip?.PowerLost(); }
        public void VppPowerDown(IDut dut) { Vpp = 0; }

        public void ReadFromDut(int dutId, byte[] data)
        {
            ReadFromDut(dutId, data, data.Length);
        }

        public void ReadFromDut(int dutId, byte[] data, int length)
        {
            for (int i = 0; i < length && _dmaToHost.Count > 0; i++) data[i] = _dmaToHost.Dequeue();
        }

        private class BoardRegister : IRegister
        {
            private readonly Board _board;
            private readonly int _index;

            public BoardRegister(Board board, int index)
            {
                _board = board;
                _index = index;
            }

            public uint Read() { return _board.Read(_index); }
            public void Write(uint value) { _board.Write(_index, value); }
        }

        private class Pin : IPinResource
        {
            private bool _level;

            public Pin(string name) { PinName = name; }

            public string PinName { get; }
            public void SetPin(IDut dut, IHardwareControl control, bool value) { _level = value; }
            public bool ReadPin(IDut dut, IHardwareControl control) { return _level; }
        }
    }
}
