/*
 * Gives the MB3 V03 FPGA access to Microblaze DRAM by memory-mapping a per-DUT device file, with
 * bounds-checked block copies into and out of that mapping. Sequencer setup turns an SPI mode into
 * a clock idle level for the base initializer and into CPHA/CPOL bits in the JTAG control
 * register. MBControl drives the Microblaze reset bit by read-modify-write.
 */
using System;

using ViperExceptions;

using AlgoFoundation;

using Mono.Unix;
using Mono.Unix.Native;

using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlgoPhy
{
    // MB3 V03 FPGA API; the Microblaze DRAM is accessed through the Linux mmap driver
    public class VhdlMB3_V03Api : VhdlMB3Api, IAlgoFpgaMB3_V03
    {
        public const bool DRAMSpeedMeasure = true;

        protected override int JT_bramStartAddress { get { return 8124; } }
        protected override int JT_bramEndAddress { get { return 0; } }

        protected override int MB_BRAM_Sz { get { return 8 * 1024; } } // 8KB, needs to be power of 2 bytes


        public uint MBDramStartAddress() { return _MbDramStartAddress; }

        #region DRAM MAP and string constants

        protected const string mMapDriverName = "/dev/daio_mmap_MBRam"; 

        /// <summary>
        /// Base pointer and byte size of the mapping, set by MapMbDRAM; every DRAM read and write
        /// checks its offsets against _szMbDram before copying.
        /// </summary>
        protected IntPtr _pMbDram;
        protected int _szMbDram;

        #endregion

        /// <summary>
        /// Start of DRAM as seen by the Microblaze, reported by MBDramStartAddress; the DRAM copy
        /// methods do not use it and take offsets from the start of the mapping instead.
        /// </summary>
        public uint _MbDramStartAddress = 0x3E_00_00_00;

        // This default DRAM loop must be 16bytes ... 4bytes for 4 MB_RISCV instructions
        private byte[] MB_DRAM_IdleLoop = new byte[] { 0x00, 0x00, 0x00, 0x80, 0x00, 0x00, 0x00, 0x80, 0x00, 0x00, 0x00, 0x80, 0xF4, 0xFF, 0x00, 0xB8 };

        /// <summary>
        /// Mapping comes first because the self-tests and the idle-loop write copy through the
        /// mapped pointer; the idle loop is written last because MBTestDRAM ends by zeroing the
        /// whole DRAM.
        /// </summary>
        public VhdlMB3_V03Api(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data, bool runTests = true)
            : base(dutHardware, control, dut, data, runTests)
        {
            JT_BRAM_start_addr_bitmask = 0x7FF;

            MapMbDRAM();

            if(runTests)
            {
                TestUART();
                TestBRAM();
                MBTestDRAM();
            }

            MBWriteDRAM(MB_DRAM_IdleLoop, 0); // default loop code
        }

        // use driverInterface Driver dut property from Viper approach
        public int DutId() { return _dut.Id; }

        #region Sequencer

        /// <summary>
        /// Maps the clock default level onto an SPI mode and defers to the mode overload: true
        /// gives mode 3 (CPOL 1, CPHA 1), false gives mode 1 (CPOL 0, CPHA 1).
        /// </summary>
        public int Seq_Initialize(int frequency, bool bMSB_First = false, bool ClkDefaultValue = true, bool bCtrlInDefaultValue = true, bool bDataInDefaultValue = true, string DataOutPin = "EX6", string DataInPin = "EX5", string CtrlInPin = "EX9", string ClkPin = "EX17")
        {
            int mode = (ClkDefaultValue == true) ? 3 : 1;

            return Seq_Initialize(frequency, mode, bMSB_First, DataOutPin, DataInPin, CtrlInPin, ClkPin);
        }

        /// <summary>
        /// Modes outside 0 to 3 throw ArgumentException before any hardware is touched; the clock
        /// idle level follows CPOL, so modes 2 and 3 idle high.
        /// </summary>
        public int Seq_Initialize(int frequency, int SPI_Mode, bool bMSB_First = false, string DataOutPin = "EX6", string DataInPin = "EX5", string CtrlInPin = "EX9", string ClkPin = "EX17")
        {
            bool ClkDefaultValue;
            switch (SPI_Mode)
            {
                case 0: ClkDefaultValue = false; /* CPOL = 0, CPHA = 0 */ break;
                case 1: ClkDefaultValue = false; /* CPOL = 0, CPHA = 1 */ break;
                case 2: ClkDefaultValue = true; /* CPOL = 1, CPHA = 0 */ break;
                case 3: ClkDefaultValue = true; /* CPOL = 1, CPHA = 1 */ break;
                default: throw new ArgumentException($"SPI_Mode:{SPI_Mode}", "SPI_Mode");
            }

            // Base setup receives the clock level from the switch and false for both the CtrlIn
            // and DataIn defaults; the control register is adjusted only after it returns.
            base.Seq_Initialize(frequency, bMSB_First, ClkDefaultValue, false, false, DataOutPin, DataInPin, CtrlInPin, ClkPin);

            // Remove Clock Reset
            UInt32 reg = _MB_JTAG_CtrlReg.Read();
            // Clears bits 4 and 5, then sets bit 4 from SPI_Mode bit 0 (CPHA) and bit 5 from bit 1
            // (CPOL); for mode 2 only 0x20 ends up set, for mode 3 both bits (0x30).
            reg &= ~(0x10u | 0x20u);                                                         // reset Clock 0         
            UInt32 reg2 = reg | (((SPI_Mode & 1) == 0) ? 0u : 1u) << 4;                      // manage CPHA
            reg = reg2 | (uint)(((SPI_Mode & 2) == 0) ? 0u : 1u) << 5;                       // manage CPOL

            _MB_JTAG_CtrlReg.Write(reg);

            return 0;
        }

        #endregion Sequencer

        #region DRAM

        private void MapMbDRAM()
        {
            // The device name is suffixed with the DUT id, so each DUT maps its own DRAM; a DUT
            // with id 2 opens the driver name ending in 2.
            string mapDriverFile = $"{mMapDriverName}{_dut.Id}";

            int fd = Syscall.open(mapDriverFile, OpenFlags.O_RDWR | OpenFlags.O_SYNC);
            if (fd < 0)
            {
                throw new ArgumentException("Unable to open file:" + mapDriverFile, "driverFile");
            }

            _szMbDram = (int)Syscall.read(fd, IntPtr.Zero, 0);    //get dram size to map by passing in NULL to the driver
            // MAP_SHARED makes writes through the pointer reach the driver's memory rather than a
            // private copy, and closing the descriptor afterwards leaves the mapping valid.
            _pMbDram = Syscall.mmap(IntPtr.Zero, (ulong)_szMbDram, MmapProts.PROT_READ | MmapProts.PROT_WRITE, MmapFlags.MAP_SHARED, fd, 0);
            Syscall.close(fd);

            // mmap reports failure as -1 (MAP_FAILED), so that value is checked alongside zero.
            if (_pMbDram == IntPtr.Zero || _pMbDram == new IntPtr(-1))
            {
                throw new ArgumentException("Unable to mmap file:" + mapDriverFile, "driverFile");
            }
        }

        // MB_DRAM mapping from Software perspective
        public void MBWriteDRAM(byte[] buffer, int startAddress)
        {
            // The bound is inclusive: with a 1024-byte DRAM, 8 bytes at offset 1016 end exactly at
            // 1024 and pass, while the same 8 bytes at offset 1017 throw.
            if (_szMbDram < (startAddress + buffer.Length))
                throw new ArgumentException($"MBWriteDRAM: exceeding DRAM size of {_szMbDram} bytes");

            IntPtr pAddr = IntPtr.Add(_pMbDram, startAddress);
            Marshal.Copy(buffer, 0, pAddr, buffer.Length);
        }
        public void MBWriteDRAM(byte[] buffer, int startIndex, int startAddress, int length = 0)
        {
            // With no length given (0), the rest of the buffer from startIndex is used; otherwise
            // length is. Either must keep startAddress plus its length strictly below the size, or
            // the length is 0 and the call throws.
            int wrLength = length == 0 && _szMbDram > (startAddress + buffer.Length - startIndex) ? buffer.Length - startIndex :
                            _szMbDram > (startAddress + length) ? length :
                            0;
            if ((_szMbDram < (startAddress + wrLength)) || (wrLength == 0))
                throw new ArgumentException($"MBWriteDRAM: exceeding DRAM size of {_szMbDram} bytes");

            IntPtr pAddr = IntPtr.Add(_pMbDram, startAddress);
            Marshal.Copy(buffer, startIndex, pAddr, wrLength);
        }
        public byte[] MBReadDRAM(int startAddress, int numBytes)
        {
            // Same inclusive bound as the write, so a read may end at the last byte; the returned
            // array always has numBytes elements.
            if (_szMbDram < (startAddress + numBytes))
                throw new ArgumentException($"MBReadDRAM: exceeding DRAM size of {_szMbDram} bytes");

            byte[] buffer = new byte[numBytes];

            IntPtr pAddr = IntPtr.Add(_pMbDram, startAddress);
            Marshal.Copy(pAddr, buffer, 0, buffer.Length);

            return buffer;
        }

        public void MBTestDRAM()
        {
            Stopwatch sw = new Stopwatch();
            sw.Restart();

            // The buffer spans the whole DRAM, so the test writes and reads every byte of the
            // mapping in one copy each.
            byte[] writeBuffer = new byte[_szMbDram];
            byte[] readBuffer = null;

            try
            {
                // Write a pattern out, read it back and compare with the tests
                for (uint index = 0; index < writeBuffer.Length - 2; index += 3)
                {
                    // Each 3-byte group is filled from its own offset shifted by 0, 8 and 16 bits;
                    // the loop stops below Length - 2, so with an 8-byte DRAM groups start at 0
                    // and 3 and bytes 6 and 7 stay 0.
                    writeBuffer[index] = LOBYTE(index);
                    writeBuffer[index + 1] = LOBYTE(index >> 8);
                    writeBuffer[index + 2] = LOBYTE(index >> 16);
                }

                _timer.Restart();
                MBWriteDRAM(writeBuffer, 0);

                _timer.Restart();
                readBuffer = MBReadDRAM(0, _szMbDram);

                if (readBuffer.Length != writeBuffer.Length)
                    throw new ViperException(ErrorCodes.AlgoSignalTestFailed, $" DRAM readback failed, expected ({writeBuffer.Length}) bytes; actual {readBuffer.Length} bytes");

                _timer.Restart();
                for (int index = 0; index < writeBuffer.Length; index++)
                {
                    if (writeBuffer[index] != readBuffer[index])
                        throw new ViperException(ErrorCodes.AlgoSignalTestFailed, $" DRAM readback compare failed");
                }

                // Write a pattern at the end of DRAM using driver, read it back and compare with the tests
                byte[] wrPattern = new byte[] { 0xAA, 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 };

                // The full pattern is restored before the tail test, and the 8-byte pattern lands
                // at size - 8, ending exactly at the last byte the inclusive bound allows.
                MBWriteDRAM(writeBuffer, 0); // Reset the entire DRAM to original pattern
                MBWriteDRAM(wrPattern, _szMbDram - wrPattern.Length);
                readBuffer = MBReadDRAM(_szMbDram - wrPattern.Length, wrPattern.Length);

                for (int index = 0; index < wrPattern.Length; index++)
                {
                    if (wrPattern[index] != readBuffer[index])
                        throw new ViperException(ErrorCodes.AlgoSignalTestFailed, $" DRAM readback compare failed");
                }
            }
            finally
            {
                // Runs on success and on a failed compare alike, so the DRAM is left all zero
                // either way.
                Array.Clear(writeBuffer, 0, writeBuffer.Length);
                // Clears out the DRAM after tests by writing 0
                MBWriteDRAM(writeBuffer, 0);
            }
        }

        #endregion DRAM

        //Resets MB Core and freezes the MB core at Reset
        public void MBControl(MBControlE control, bool enable)
        {
            // Read-modify-write keeps the other bits of control register 0. Only MBControlE.Reset
            // is acted on: enable true clears MB_nReset and holds the core in reset, while false
            // clears 0x80 and sets MB_nReset, releasing it.
            UInt32 regValue = _MBCCtrlReg0.Read();

            if (control == MBControlE.Reset)
            {
                regValue &= ~MBCtrlBits.MB_nReset;
                if (!enable)
                {
                    regValue &= ~0x80u;
                    regValue |= MBCtrlBits.MB_nReset;
                }
                _MBCCtrlReg0.Write(regValue);
                Thread.Sleep(1);
                _MBCCtrlReg0.Read();
            }
        }

    } // class VhdlMB3_V03Api
}
