/*
 * Drives one device under test through a memory-mapped FPGA register block: 32 registers, taken by
 * index in the constructor, reach a block RAM, a UART with 16550-style registers, an SWD engine, a
 * JTAG-like sequencer, GPIO and an output pin router. Block RAM is reached through an address
 * register and a data register. The sequencer methods store frame tables in the upper BRAM area
 * and record them in _sequenceInfos. Each table's start address doubles as the ID that
 * Seq_AddSequence returns and that Seq_RunSequence, Seq_UpdateSequence and Seq_GetDataOut expect.
 * Pin routing is a read-modify-write of three route registers, and UART and sequencer setup call
 * SetPinFunction to place their signals. A single Stopwatch is shared by TestBRAM, the logged
 * memory writes, UART_Read and DmaReadTransfer, while power and DMA calls go to the
 * IHardwareControl and IDutData passed to the constructor.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using System.Threading;

using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Fpga;
using ViperExceptions;
using AlgoFoundation;


namespace AlgoPhy
{
    public class VhdlMB3Api : IAlgoFpgaMB3
    {
        #region members

        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger ();
        //Memory Mapped Hardware to Logic HDL Registers
        protected readonly IRegister _MBCCtrlReg0;
        /// <summary>
        /// Each register field is bound in the constructor to hardware register index 0..31 in the
        /// order listed, so the digit in names such as _SwdCtrlReg6 is that index. _BRAMAddr1 and
        /// _BRAMData2 form the BRAM window: the byte address written to the first selects the word
        /// that the second reads or writes.
        /// </summary>
        protected readonly IRegister _BRAMAddr1;
        protected readonly IRegister _BRAMData2;
        protected readonly IRegister _MB_uSecTimer;
        protected readonly IRegister _MB_FIFOWRData;
        protected readonly IRegister _MB_FifoStatus;
        protected readonly IRegister _SwdCtrlReg6;
        protected readonly IRegister _SwdStatusReg7;
        protected readonly IRegister _SwdwriteDataReg8;
        protected readonly IRegister _SwdreadDataReg9;
        protected readonly IRegister _unused28;
        protected readonly IRegister _unused2C;
        protected readonly IRegister _MB_JTAG_CtrlReg;
        protected readonly IRegister _MB_JTAG_StatusReg;
        protected readonly IRegister _MB_DMA_TRANSFER_SIZE_REG;
        protected readonly IRegister _GPIO_inReg15;
        protected readonly IRegister _GPIO_triReg16;
        protected readonly IRegister _GPIO_outReg17;
        protected readonly IRegister _MB_CRC_INIT_REG;
        protected readonly IRegister _MB_CRC_VALUE_REG;
        protected readonly IRegister _MB_CRC_TRANSFER_SIZE_REG;
        protected readonly IRegister _MB_PIN_ROUTE_OUT_REGA;
        protected readonly IRegister _MB_PIN_ROUTE_OUT_REGB;
        protected readonly IRegister _MB_PIN_ROUTE_OUT_REGC;
        /// <summary>
        /// With LCR bit 7 set, UART_Setup loads the divisor low and high bytes through the THR and
        /// IER addresses, as in the 16550 divisor-latch scheme; LSR bit 0 reports received data and
        /// bit 0x20 an empty transmit holding register.
        /// </summary>
        protected readonly IRegister _RegUartTHR;
        protected readonly IRegister _RegUartIER;
        protected readonly IRegister _RegUartFCR;
        protected readonly IRegister _RegUartLCR;
        protected readonly IRegister _RegUartMCR;
        protected readonly IRegister _RegUartLSR;
        protected readonly IRegister _RegUartMSR;
        protected readonly IRegister _RegUartSCR;


        /// <summary>
        /// TestBRAM walks MB_BRAM_Sz bytes, 0x4000 bytes or 4096 words. The sequencer fills frames
        /// downward from JT_bramStartAddress (0x3FFC) and refuses any sequence that would reach
        /// JT_bramEndAddress (0x2000); being virtual, these can be moved by a derived class.
        /// </summary>
        protected virtual int MB_BRAM_Sz => 0x4000;
        /// <summary>
        /// Width mask of the BRAM start field in the JTAG control register, set to 0xFFF in the
        /// constructor: 12 bits of word address, enough for byte address 0x3FFC, which is word
        /// 0xFFF.
        /// </summary>
        protected uint JT_BRAM_start_addr_bitmask;
        protected virtual int JT_bramStartAddress => 0x4000 - 4;
        protected virtual int JT_bramEndAddress => 0x2000;

        protected const int JTAG_BASE_CLK = 100000000; //JTAG_Core 100MHz
        /// <summary>
        /// Upper clamp for the wait-state count in both Seq_Initialize and SWD_Setup; 255 gives the
        /// slowest clocks, 100 MHz / 512 for the sequencer and 100 MHz / 514 for SWD.
        /// </summary>
        protected const int JTAG_MAX_WAITSTATES = 0xFF;
        /// <summary>
        /// Seq_SetFrameValues rejects longer frames; the frame control word keeps ShiftLength - 1
        /// in 16 bits, so 0x10000 is stored as 0xFFFF.
        /// </summary>
        protected const int MAX_NUM_BITS_PER_FRAME = 0x10000; // per DUT
        /// <summary>
        /// Also the value the constructor gives DmaTimeoutMs, 1000.
        /// </summary>
        protected const int JTAG_MAX_NUM_FRAMES = 1000; // per sequence
        /// <summary>
        /// Poll limit for Seq_GetResult when it reads the status register back to back without
        /// sleeping.
        /// </summary>
        protected const int JTAG_MAX_BUSY_CNTR = 251658;

        // to improve readability

        protected static class JT_CtrlBits
        {
            /// <summary>
            /// Bit layout of the JTAG control register: flags in bits 0..6, an 8-bit wait-state
            /// field from bit 12, and the BRAM start word address from bit 20 up. Seq_Initialize
            /// writes the flags and wait states; Seq_RunSequence rewrites only the start field and
            /// then sets start.
            /// </summary>
            public const uint start = 0x00000001;
            public const uint reset = 0x00000002;
            public const uint JTAG_continuous_cycle = 0x00000004;
            public const uint JTAG_MSB_first = 0x00000008;
            public const uint TCK_default_val = 0x00000010; //default_val before start or after seq is finished
            public const uint TMS_default_val = 0x00000020;
            public const uint TDI_default_val = 0x00000040;
            public const int waitstates_offset = 12;
            public const uint waitstates_bitmask = 0x000000FF;
            public const int BRAM_start_addr_offset = 20;
        }

        /// <summary>
        /// Bit layout of the JTAG status register as used here: busy in bit 0, the compare result
        /// in bit 2 that Seq_GetResult returns, a state value in bits 4..7 that Seq_GetResult
        /// reports as an error when it is 1, and a 5-bit output-pin index in bits 16..20 that
        /// SetPinFunction writes for SeqDataOut.
        /// </summary>
        protected static class JT_StatusBits
        {
            public const uint busy = 0x00000001;
            public const uint toggleBusy = 0x00000002;
            public const uint CompareResult = 0x00000004;
            public const int CompareResult_offset = 2;
            public const uint PollResult = 0x00000008;
            public const int TDO_pin_sel_offset = 16;
            public const uint TDO_pin_sel_bitmask = 0x001F0000;
        }

        /// <summary>
        /// Bits of control register 0; MBControl and UART_Setup change them by read-modify-write,
        /// so the other bits, including the UART tune value M in bits 24..31, are kept.
        /// </summary>
        protected static class MBCtrlBits
        {
            /// <summary>
            /// MBControl(Reset, true) clears this bit and so puts MB into reset; MBControl(Reset,
            /// false) sets it again.
            /// </summary>
            public const uint MB_nReset = 0x00000001;  //this is negated mbReset for consistency with ViperV1 names
            public const uint UART_Reset = 0x00000002; 
        }

        /// <summary>
        /// 4-bit route codes, one nibble per pin in the pin route registers, so exactly 16 codes
        /// fit. Code 0 is the manual setting that the constructor and SetPinFunction("ALLPINS",
        /// MANUAL) put on every pin.
        /// </summary>
        protected static class PinRouteOutFunction
        {
            public const uint PINROUTE_OUT_MANUAL = 0;
            public const uint PINROUTE_OUT_SWDIO = 1;
            public const uint PINROUTE_OUT_SWDCLK = 2;
            public const uint PINROUTE_OUT_UART_TXD = 3;
            public const uint PINROUTE_OUT_I2C_SCL = 4;
            public const uint PINROUTE_OUT_I2C_SDA = 5;
            public const uint PINROUTE_OUT_SPI_CS = 6;
            public const uint PINROUTE_OUT_SPI_CLK = 7;
            public const uint PINROUTE_OUT_SPI_DATA0 = 8;
            public const uint PINROUTE_OUT_SPI_DATAX = 9;
            public const uint PINROUTE_OUT_JTAG_TCK = 10;
            public const uint PINROUTE_OUT_JTAG_TMS = 11;
            public const uint PINROUTE_OUT_JTAG_TDI = 12;
            public const uint PINROUTE_OUT_PULSEGEN = 13;
            public const uint PINROUTE_OUT_SWIM = 14;
            public const uint PINROUTE_OUT_UNUSED0 = 15;
        }

        /// <summary>
        /// Flag bits of the SWD control register; SwdOperation sets START_OP together with the
        /// command byte in bits 8..15, and SWD_Setup places the wait states from bit 16.
        /// </summary>
        protected static class SWD_CtrlBits
        {
            public const uint START_OP = 0x00000001;
            public const uint UNUSED_0x2 = 0x00000002;
            public const uint ABORT_AFTER_NOK_RESPONSE = 0x00000004;
            public const uint EXTRA_CLOCKS = 0x00000008;    //additional 8 rising edges before Op
        }

        /// <summary>
        /// Bookkeeping for one stored sequence: its highest BRAM byte address, which serves as its
        /// ID, and its size. Each frame takes six 32-bit words, 24 bytes, at descending addresses,
        /// so a 3-frame sequence uses 72 bytes; an empty frames array gives 0 bytes and 0 frames.
        /// </summary>
        protected class JT_SequenceInfo
        {
            public int _bramStartAddr;
            public int _totalBytesUsed;
            public int _totalframes;
            public JT_SequenceInfo(Seq_FrameData[] framesData, int bramStartAddr)
            {
                _bramStartAddr = bramStartAddr;
                _totalBytesUsed = 0;
                _totalframes = 0;
                foreach (var frame in framesData)
                {
                    _totalBytesUsed += 6 * 4;
                    _totalframes++;
                }
            }
        }
        /// <summary>
        /// _control supplies the pin resources and power switching for _dut, and _dutData carries
        /// out the DMA reads; all three are kept for the object's lifetime.
        /// </summary>
        protected readonly IHardwareControl _control;
        protected readonly IDut _dut;
        protected readonly IDutData _dutData;
        /// <summary>
        /// One Stopwatch is restarted by several methods and stopped by UART_Read, so overlapping
        /// calls on one instance would disturb each other's timing and timeouts.
        /// </summary>
        protected readonly Stopwatch _timer;
        /// <summary>
        /// Kept in insertion order; Seq_AddSequence subtracts the sizes of all entries from
        /// JT_bramStartAddress to find where the next sequence begins, and Seq_ClearSequences
        /// empties it.
        /// </summary>
        protected readonly Collection<JT_SequenceInfo> _sequenceInfos = new Collection<JT_SequenceInfo>();
        #endregion

        #region constructors

        //Default: RunTest 
        public VhdlMB3Api (IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data)
            : this(dutHardware, control, dut, data, true)
        { }

        //Option: if Test is not desired
        protected VhdlMB3Api (IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data, bool RunTests)
        {
            // Registers are taken by index 0..31 in field order before anything is written; the
            // optional tests then run first, and TestBRAM leaves MB held in reset when
            // construction finishes.
            _MBCCtrlReg0 = dutHardware.GetRegister (0);
            _BRAMAddr1 = dutHardware.GetRegister (1);
            _BRAMData2 = dutHardware.GetRegister (2);
            _MB_uSecTimer = dutHardware.GetRegister (3);
            _MB_FIFOWRData = dutHardware.GetRegister (4);
            _MB_FifoStatus = dutHardware.GetRegister (5);
            _SwdCtrlReg6 = dutHardware.GetRegister (6);
            _SwdStatusReg7 = dutHardware.GetRegister (7);
            _SwdwriteDataReg8 = dutHardware.GetRegister (8);
            _SwdreadDataReg9 = dutHardware.GetRegister (9);
            _unused28 = dutHardware.GetRegister (10);
            _unused2C = dutHardware.GetRegister (11);
            _MB_JTAG_CtrlReg = dutHardware.GetRegister (12);
            _MB_JTAG_StatusReg = dutHardware.GetRegister (13);
            _MB_DMA_TRANSFER_SIZE_REG = dutHardware.GetRegister (14);
            _GPIO_inReg15 = dutHardware.GetRegister (15);
            _GPIO_triReg16 = dutHardware.GetRegister (16);
            _GPIO_outReg17 = dutHardware.GetRegister (17);
            _MB_CRC_INIT_REG = dutHardware.GetRegister (18);
            _MB_CRC_VALUE_REG = dutHardware.GetRegister (19);
            _MB_CRC_TRANSFER_SIZE_REG = dutHardware.GetRegister (20);
            _MB_PIN_ROUTE_OUT_REGA = dutHardware.GetRegister (21);
            _MB_PIN_ROUTE_OUT_REGB = dutHardware.GetRegister (22);
            _MB_PIN_ROUTE_OUT_REGC = dutHardware.GetRegister (23);
            _RegUartTHR = dutHardware.GetRegister (24);
            _RegUartIER = dutHardware.GetRegister (25);
            _RegUartFCR = dutHardware.GetRegister (26);
            _RegUartLCR = dutHardware.GetRegister (27);
            _RegUartMCR = dutHardware.GetRegister (28);
            _RegUartLSR = dutHardware.GetRegister (29);
            _RegUartMSR = dutHardware.GetRegister (30);
            _RegUartSCR = dutHardware.GetRegister (31);
            _timer = new Stopwatch ();

            _dut = dut;
            _control = control;
            _dutData = data;
            // TestUART throws on a scratch register mismatch, which stops construction; TestBRAM
            // only logs its failures.
            if (RunTests)
            {
                TestUART();
                TestBRAM();
            }


            // 12-bit field mask that Seq_RunSequence uses when it replaces the BRAM start word
            // address.
            JT_BRAM_start_addr_bitmask = 0xFFF;

            // DMA timeout starts at 1000 ms, taken from the frame-count constant.
            DmaTimeoutMs = JTAG_MAX_NUM_FRAMES;


            // GPIO tri-state and output registers start at 0, and every pin route nibble at 0, the
            // manual code, until SetPinFunction assigns a function.
            _GPIO_triReg16.Write ( 0x0);
            _GPIO_outReg17.Write ( 0x0);

            _MB_PIN_ROUTE_OUT_REGA.Write ( 0x0);
            _MB_PIN_ROUTE_OUT_REGB.Write ( 0x0);
            _MB_PIN_ROUTE_OUT_REGC.Write ( 0x0);
        }
        #endregion

        #region Test

        public void TestUART()
        {
            // 0x55 and 0xAA are complementary bit patterns, so together they drive every bit of
            // the scratch register to both 0 and 1; the final 0 leaves it cleared.
            _RegUartSCR.Write( 0x55);
            if (_RegUartSCR.Read() != 0x55)
                throw new ArgumentException("_RegUartSCR");

            _RegUartSCR.Write(0xAA);
            if (_RegUartSCR.Read() != 0xAA)
                throw new ArgumentException("_RegUartSCR");

            _RegUartSCR.Write(0);
            if (_RegUartSCR.Read() != 0x00)
                throw new ArgumentException("_RegUartSCR");
        }

        /// <summary>
        /// Two passes over all MB_BRAM_Sz bytes with a pattern that counts up from 0x12345678: the
        /// first reads each word back at once, the second writes everything before reading, which
        /// also catches a write that lands on another address. Each pass logs its first mismatch
        /// and stops; nothing is thrown.
        /// </summary>
        public void TestBRAM()
        {
            uint o;
            uint dat = 0x12345678;

            _timer.Restart();
            // MB is put into reset before the BRAM writes and stays in reset when the test
            // returns.
            MBControl(MBControlE.Reset, true);

            // Example: offset 0 gets 0x12345678, offset 4 gets 0x12345679, and the last offset
            // 0x3FFC gets 0x12345678 + 0xFFF = 0x12346677.
            for (o = 0, dat = 0x12345678; o < MB_BRAM_Sz; o += 4)
            {
                MBWriteMemory(dat, o);
                uint data = MBReadMemory(o, false);
                if (data != dat)
                {
                    Logger.Info(" *****  BRAMTest #1 FAILED at offset {0:X}: Expected {1:X} actual {2:X}", o, dat, data);
                    break;
                }
                dat++;
            }

            //Test #2
            for (o = 0, dat = 0x12345678; o < MB_BRAM_Sz; o += 4)
                MBWriteMemory(dat++, o);

            // dat restarts at the same value so the expected pattern matches what the previous
            // loop wrote.
            for (o = 0, dat = 0x12345678; o < MB_BRAM_Sz; o += 4)
            {
                uint data = MBReadMemory(o, false);
                if (data != dat)
                {
                    Logger.Info(" *****  BRAMTest #2 FAILED at offset {0:X}: Expected {1:X} actual {2:X}", o, dat, data);
                    break;
                }
                dat++;
            }
        }


        #endregion Test

        #region pin functions
        /// <summary>
        /// The pin is found by exact name in the control's pin resources; an unknown name is only
        /// reported on the console and nothing changes.
        /// </summary>
        public void SetPin(string pinName, bool pinValue)
        {
            IPinResource pin = _control.PinResources.Find(x => x.PinName == pinName);
            if (pin != null)
            {
                pin.SetPin(_dut, _control, pinValue);
            }
            else
            {
                Console.WriteLine("DUT{0} - Pin does not exist - Value:{1} can not be set.", _dut.Id, pinValue);
            }
        }

        /// <summary>
        /// Returns false both for a low pin and for an unknown name, which is only reported on the
        /// console.
        /// </summary>
        public bool ReadPin(string pinName)
        {
            bool readVal = false;
            IPinResource pin = _control.PinResources.Find(x => x.PinName == pinName);
            if (pin != null)
            {
                readVal = pin.ReadPin(_dut, _control);
            }
            else
            {
                Console.WriteLine("DUT{0} - Pin does not exist - Can not be read.", _dut.Id, readVal);
            }
            return readVal;
        }
        #endregion pin functions

        #region controller functions

        /// <summary>
        /// Only MBControlE.Reset is acted on; for other values register 0 is read and nothing
        /// changes. enable = true clears MB_nReset, putting MB into reset; false sets it and
        /// releases reset. All other bits of register 0 are kept.
        /// </summary>
        public void MBControl(MBControlE control, bool enable)
        {
            uint reg = _MBCCtrlReg0.Read();
            if (control == MBControlE.Reset)
            {
                reg &= ~MBCtrlBits.MB_nReset;
                if (!enable)
                    reg |= MBCtrlBits.MB_nReset;
                _MBCCtrlReg0.Write(reg);
            }
        }

        ///<summary> Write  a 32-bit-value to the specified address in MicroBlaze-memory </summary>
        /// <param name="value">32-bit-value that will be written to the memory location</param>
        ///<param name="address"> MicroBlaze-memory location pointer. It has to be a multiple of 4 (byte-address)</param>
        public void MBWriteMemory(uint value, uint address, bool bDebugLog = false)
        {
            // Address first, then data: the data write goes to whatever address the address
            // register holds at that moment.
            _BRAMAddr1.Write(address);
            _BRAMData2.Write(value);
            if (bDebugLog)
                Logger.Info("DUT{0} MBWriteMemory 0x{1:X}=0x{2:X} ", _dut.Id, address, value);
        }
        
        /// <summary> Write m 32-bit-values from buffer to the specified address in MicroBlaze-memory </summary>
        ///<param name="buffer">32-bit-values that will be written to the memory location</param>
        ///<param name="startAddress"> MicroBlaze-memory location pointer. It has to be a multiple of 4 (byte-address)</param>
        public void MBWriteMemory(byte[] buffer, uint startAddress, bool bDebugLog = false)
        {
            // Rounds the byte count up to whole words: 10 bytes give n = 3.
            int n = (buffer.Length / 4) + (buffer.Length % 4 == 0 ? 0 : 1);
            int _idx = 0;

            if (buffer.Length % 4 != 0)
            {
                // Array.Resize gives the local a new zero-padded array, so a 10-byte buffer
                // becomes 12 bytes with two trailing zeros, and the caller's array is left as it
                // was.
                Array.Resize(ref buffer, n * 4);
            }

            if (bDebugLog)
                _timer.Restart();

            // The address is written once and every word then goes through the data register, so
            // this depends on the hardware advancing the BRAM address after each data write.
            _BRAMAddr1.Write(startAddress);

            while (n-- > 0)
            {
                // Words are assembled in host byte order by BitConverter, so buffer[0] becomes the
                // low byte of the first word on a little-endian host.
                var val = BitConverter.ToUInt32(buffer, _idx);
                _idx += 4;
                _BRAMData2.Write(val);
            }
            if (bDebugLog)
                Logger.Info("DUT{0} MBWriteMemory copy {1} bytes to 0x{2:X} in {3}ms in {4} ticks", 
                    _dut.Id, buffer.Length, startAddress, _timer.ElapsedMilliseconds, _timer.ElapsedTicks);
        }

        /// <summary>
        /// Writes buffer, then zero words until areaSize bytes are covered. Example: 10 bytes into
        /// a 32-byte area give n = 3 data words and n2 = 8 - 3 = 5 zero words. When areaSize is
        /// below the rounded buffer size, n2 is negative and no zeros follow, but the buffer is
        /// still written in full.
        /// </summary>
        public void MBWriteMemory(byte[] buffer, uint startAddress, uint areaSize)
        {
            int n = (buffer.Length / 4) + (buffer.Length % 4 == 0 ? 0 : 1);
            int n2 = ((int)areaSize / 4) - n;
            
            MBWriteMemory(buffer, startAddress);
            while (n2-- > 0)
            {
                // These zeros continue where the buffer ended, again relying on the address
                // advancing with each data write.
                _BRAMData2.Write(0);
            }
        }

        /// <summary>
        /// Pairs with MBWriteRegister: that one writes the BRAM address register, this one reads
        /// the data register at the address last written there.
        /// </summary>
        public uint MBReadRegister(uint address)
        {
            return _BRAMData2.Read();
        }
        public void MBWriteRegister(uint value)
        {
            _BRAMAddr1.Write(value);
        }
        /// <summary> Read a 32-bit-value from the specified address in MicroBlaze-memory </summary>
        /// <param name="address"> MicroBlaze memory location pointer. It has to be a multiple of 4 (byte-address)</param>
        ///<returns>Read 32-bit-value</return>
        public uint MBReadMemory(uint address, bool bDebugLog=false)
        {
            // Unlike the buffered write, every single-word read sets the address itself before
            // reading.
            _BRAMAddr1.Write(address);
            uint val = _BRAMData2.Read();
            if (bDebugLog)
                Logger.Info($"MBReadMemory 0x{address:X}=0x{val:X8}");

            return val;
        }

        /// <summary> Read a 32-bit-values from the specified address in MicroBlaze-memory </summary>
        /// <param name="address"> MicroBlaze memory location pointer. It has to be a multiple of 4 (byte-address)</param>
        ///<returns>Read 32-bit-value</return>
        public byte[] MBReadMemory(uint startAddress, uint numBytes)
        {
            // Reads word by word, setting the address each time, and rounds numBytes up to whole
            // words: numBytes = 5 returns 8 bytes, taken from startAddress and startAddress + 4.
            int n = (int)numBytes / 4 + (numBytes % 4 == 0 ? 0 : 1);
            byte[] data = new byte[n * 4];
            int idx = 0;

            while (n-- > 0)
            {
                uint val = MBReadMemory(startAddress);
                startAddress += 4;
                BitConverter.GetBytes(val).CopyTo(data, idx);
                idx += 4;
            }
            return data;
        }
        public int DmaTimeoutMs { get; set; }
        /// <summary>
        /// Hands the read to IDutData for this DUT's Id with the requested length; DmaReadTransfer
        /// does the same for a whole array and logs its duration.
        /// </summary>
        public void StartReadDmaTransfer(byte[] data, int length)
        {
            _dutData.ReadFromDut(_dut.Id, data, length);
        }

        /// <summary>
        /// LOBYTE(0x0706) is 0x06 and HIBYTE(0x0706) is 0x07; UART_Setup uses the pair to split the
        /// divisor into its two bytes.
        /// </summary>
        public byte LOBYTE (uint val)
        {
            return (byte)(val & 0xff);
        }

        public byte HIBYTE (uint val)
        {
            return (byte)((val >> 8) & 0xff);
        }

        #endregion controller functions

        #region UART
        /// <summary>
        /// Setup Uart Baud Rate Generator
        /// </summary>
        public void UART_Setup (int baudRate, uint dataFormat)
        {
            // Uses EX8 for transmit and EX7 for receive.
            UART_Setup (baudRate, dataFormat, "EX8", "EX7");
        }
        /// <summary>
        /// Pulses the UART reset, derives a divisor from the 6.25 MHz base clock with baud = base /
        /// (divisor + 1), puts an 8-bit tune value M into register 0, loads the divisor and line
        /// format, and routes the pins. Below a raw divisor of 254 a half-step divisor is used;
        /// above it a plain divisor clamped to 0xFFFF.
        /// </summary>
        public void UART_Setup (int baudRate, uint dataFormat, string TxdPin, string RxdPin)
        {
            const int UART_BASE_CLK = 6250000;
            uint mbCtrlReg, div;
            float rawDiv, actualBaud, baudTune, errorPercentage;
            uint _bt;

            // Sets and then clears UART_Reset in register 0, keeping its other bits; the logged
            // reads show the register after each write.
            mbCtrlReg = _MBCCtrlReg0.Read();
            mbCtrlReg |= MBCtrlBits.UART_Reset;
            _MBCCtrlReg0.Write(mbCtrlReg);
            Logger.Info($"UARTInit: _MBCCtrlReg0={_MBCCtrlReg0.Read()}");
            mbCtrlReg &= ~MBCtrlBits.UART_Reset;
            _MBCCtrlReg0.Write(mbCtrlReg);
            Logger.Info($"UARTInit: _MBCCtrlReg0={_MBCCtrlReg0.Read()}");

            _RegUartMCR.Write(0);
            // Zero and negative rates throw, and so do rates above the 6.25 MHz base clock.
            if( baudRate <= 0 )
                throw new ArgumentException("baudRate<=0");
            if (baudRate > UART_BASE_CLK)
                throw new ArgumentException("baudRate>UART_BASE_CLK");

            // Example: 115200 baud gives 6250000 / 115200 - 1 = 53.25.
            rawDiv = ((float)UART_BASE_CLK / baudRate) - 1.0f;

            // Half steps come from two byte divisors that differ by at most one: 800000 baud gives
            // rawDiv 6.8125, x2 = 13, div1 = 6, div2 = 7, div = 0x0706, logged divisor 7.5 and
            // 6250000 / 7.5 = 833333 baud. For 115200, x2 = 106 and div1 = div2 = 53, so div =
            // 0x3535 and 6250000 / 54 = 115741 baud.
            if (rawDiv < 0xFE)
            {
                //enable M-Tuneable Baudrate, non-standard but allow fine-tuning
                _RegUartMCR.Write( 0x40);
                uint x2 = (uint)(rawDiv * 2.0f);
                uint div1 = x2 / 2;
                uint div2 = div1 + x2 % 2;
                div = (uint)((LOBYTE(div1) | LOBYTE(div2) << 8)); //Even 2-254 Odd 3-255
                Logger.Info($"UARTInit: baudrate_divisor={(div1 + div2) / 2 + 1}.{(((div1 + div2) % 2) == 0 ? 0 : 5)}   (0x{div1:X4}_0x{div2:X4})");
                actualBaud = (float)UART_BASE_CLK / ((((float)div1 + div2)/2) + 1);
            }
            else  //1xbaudrate
            {
                // Truncates the raw divisor: 9600 baud gives rawDiv 650.04, div 650 and 6250000 /
                // 651 = 9600.6 baud.
                div = (uint)rawDiv;
                if (div > 0xFFFF)
                    div = 0xFFFF;

                actualBaud = (float)UART_BASE_CLK / (div + 1);
                Logger.Info($"UARTInit: baudrate_divisor={div + 1}");
            }

            // M trims the rate by the factor 1 - M / 512 toward the request. For 115200: 115740.74
            // / 115200 = 1.00469, inverse 0.99533, M = round(512 * 0.00467) = 2, and 115740.74 *
            // (1 - 2/512) = 115288.6 baud, an error near +0.077%. M is clamped to 255.
            baudTune = actualBaud / baudRate;
            float baudTune2 = 1.0f / baudTune;
            uint M = (uint)Math.Round((512.0f * (1.0f - baudTune2)));
            if (M > 0xFF)
                M = 0xFF;
            if (M == 0)
                baudTune2 = 1.0f;
            actualBaud *= 1.0f - ((float)M / 512);

            errorPercentage = 100.0f * (actualBaud - baudRate) / baudRate;
            Logger.Info($"UARTInit: baudrate_tune: factor={baudTune2:F5}, M={M}");

            Logger.Info($"UARTInit: baudrate={actualBaud}Hz Error={(errorPercentage >= 0.0f ? '+' : ' ')}{errorPercentage:F5}%");
            // M goes into bits 24..31 of register 0; the lower 24 bits, including the reset and
            // UART reset flags, are kept.
            _bt = _MBCCtrlReg0.Read();
            _bt &= 0x00ffffff;
            _bt |= (M & 0xFF) << 24;
            _MBCCtrlReg0.Write(_bt);


            // LCR bit 7 opens the divisor latch so the THR and IER addresses take the low and high
            // divisor bytes; LCR is cleared again before the normal registers are used.
            _RegUartLCR.Write( 0x80);
            _RegUartTHR.Write(LOBYTE(div));
            _RegUartIER.Write(HIBYTE(div));
            _RegUartLCR.Write( 0);
            _RegUartLCR.Write( 0x80);
            _RegUartFCR.Write( 0x20);
            _RegUartLCR.Write( 0);
            // dataFormat is masked with 0x7F so it cannot set the divisor-latch bit; its low bits
            // carry word length, stop bits and parity in the usual LCR layout. FCR 0x07 then
            // enables the FIFOs and clears both.
            _RegUartLCR.Write(LOBYTE(dataFormat & 0x7f));
            _RegUartFCR.Write (0x07);

            // Transmit gets the UART_TXD route code, and its pin index is also stored in register
            // C bits 13..17; receive maps to the manual code, as GetPinRouteOutFunctionBit gives
            // UartRxd no output function.
            SetPinFunction(TxdPin, Pin_Function.UartTxd);
            SetPinFunction(RxdPin, Pin_Function.UartRxd);
        }

        /// <summary>
        /// Waits until LSR bit 0x20 reports an empty transmit holding register, writes all length
        /// bytes to THR back to back, then waits for bit 0x20 again, so it returns once the
        /// hardware has taken the bytes from THR.
        /// </summary>
        public void UART_Write ( byte[] data, int length )
        {
            uint lsr;

            bool bFlushTx = true;
            uint testLoopCntr = 0;
            while (((lsr = _RegUartLSR.Read()) & 0x20) == 0)
            {
                testLoopCntr++;
            }
            testLoopCntr = 0;
            for (uint i = 0; i < length; i++)
            {
                byte val = data[i];
                _RegUartTHR.Write(val);
            }
            if (bFlushTx)
            {
                testLoopCntr = 0;
                while (((lsr = _RegUartLSR.Read()) & 0x20) == 0)
                {
                    testLoopCntr++;
                }

            }
        }
        /// <summary>
        /// Read from Uart
        /// </summary>
        public int UART_Read(byte[] data, int length, long timeoutMs, bool delay = true)
        {
            // Two modes sharing _timer, which is restarted on entry and stopped on return. With
            // length > 0 it collects length bytes or stops once more than timeoutMs have passed
            // since the call began, returning the count read; length above data.Length throws.
            // With length 0 it reads until data is full or timeoutMs have passed since the start,
            // not since the last byte. Thread.Sleep(0) only yields between empty polls.
            const int RawAssert_DataReady_Flag = 0x01;
            int idx = 0;

            _timer.Restart();
            if (length != 0)
            {
                if (length > data.Length)
                {
                    throw new ViperException(ErrorCodes.NOTSET, $" Expected packet size ({length}) exceeds buffer size ({data.Length})!");
                }
                 //Serial port try read
                while (idx < length)
                {
                    // Drains every byte the data-ready bit reports before looking at the clock, so
                    // bytes already received are taken even when the timeout has just passed.
                    while ((_RegUartLSR.Read() & RawAssert_DataReady_Flag) != 0)
                    {
                        // Received bytes come from the same register address that UART_Write
                        // writes to.
                        byte byteFromBus = (byte)_RegUartTHR.Read();
                        data[idx++] = byteFromBus;

                        if (idx >= length)
                        {
                            break;
                        }

                    }
                    //Reduce CPU overhead if there is nothing to do
                    if (idx < length)
                    {
                        if (_timer.ElapsedMilliseconds > timeoutMs)
                            break;
                        if (delay)
                            Thread.Sleep(0);
                    }
                }
            }
            else  //length == 0 max no-data timeout based reading
            {
                //Serial port try read
                while (_timer.ElapsedMilliseconds < timeoutMs)
                {
                    while ((_RegUartLSR.Read() & RawAssert_DataReady_Flag) != 0)
                    {
                        byte byteFromBus = (byte)_RegUartTHR.Read();
                        data[idx++] = byteFromBus;

                        if (idx >= data.Length)
                            break;
                    }
                    if (idx >= data.Length)
                        break;
                    if (delay)
                        Thread.Sleep(0);
                }
            }

            _timer.Stop();
            return (idx);
        }
        #endregion UART

        #region pinRouteOut

        /// <summary>
        /// Translate Pin Names (EX1..EX18) to bit offset (0..17)
        /// </summary>
        /// <returns>bit offset</returns>
        /// <param name="pinName">"EX1"=="EX1" == "EX18"</param>
        private int PinName2BitNumber(string pinName)
        {
            // Takes the digits after "EX" as a number, so "EX10" returns 10, and SetPinFunction
            // subtracts one for the 0-based index. A name without the prefix throws
            // ViperException, and a non-numeric suffix makes Int32.Parse throw.
            if (!pinName.StartsWith("EX"))
                throw new ViperException(ErrorCodes.NOTSET, "unexpected pinName " + pinName + ", expecting \"EX1\"..\"EX18\"");
            var num = Int32.Parse(pinName.Substring(2));
            return num;
        }


        /// <summary>
        /// Each pin owns a 4-bit field: indices 0..7 in register A, 8..15 in B, 16 and 17 in C, at
        /// bit (index - first index of that register) * 4. Example: index 9 (EX10) replaces bits
        /// 4..7 of B, index 17 (EX18) bits 4..7 of C. The other two registers pass through
        /// unchanged.
        /// </summary>
        private void PinRouteOut_CalcRegVal(int pinNumber, uint pinFunction, ref uint regA, ref uint regB, ref uint regC)
        {
            uint val = pinFunction;
            if (pinNumber < 8)
                regA = (regA & ~(0xFu << pinNumber * 4)) | (val <<= pinNumber * 4);
            else if (pinNumber < 16)
                regB = (regB & ~(0xFu << (pinNumber - 8) * 4)) | (val <<= (pinNumber - 8) * 4);
            else
                regC = (regC & ~(0xFu << (pinNumber - 16) * 4)) | (val <<= (pinNumber - 16) * 4);
        }

        /// <summary>
        /// UartRxd and SeqDataOut get the manual code 0, and any Pin_Function value not listed also
        /// falls back to 0.
        /// </summary>
        private uint GetPinRouteOutFunctionBit(Pin_Function pinFunction)
        {
            uint ret = 0;
            switch (pinFunction)
            {
                case Pin_Function.MANUAL: ret = PinRouteOutFunction.PINROUTE_OUT_MANUAL; break;
                case Pin_Function.SWDIO: ret = PinRouteOutFunction.PINROUTE_OUT_SWDIO; break;
                case Pin_Function.SWDCLK: ret = PinRouteOutFunction.PINROUTE_OUT_SWDCLK; break;
                case Pin_Function.UartRxd: ret = PinRouteOutFunction.PINROUTE_OUT_MANUAL; break;
                case Pin_Function.UartTxd: ret = PinRouteOutFunction.PINROUTE_OUT_UART_TXD; break;
                case Pin_Function.I2C_SCL: ret = PinRouteOutFunction.PINROUTE_OUT_I2C_SCL; break;
                case Pin_Function.I2C_SDA: ret = PinRouteOutFunction.PINROUTE_OUT_I2C_SDA; break;
                case Pin_Function.SPI_CS: ret = PinRouteOutFunction.PINROUTE_OUT_SPI_CS; break;
                case Pin_Function.SPI_CLK: ret = PinRouteOutFunction.PINROUTE_OUT_SPI_CLK; break;
                case Pin_Function.SPI_DATA0: ret = PinRouteOutFunction.PINROUTE_OUT_SPI_DATA0; break;
                case Pin_Function.SPI_DATAX: ret = PinRouteOutFunction.PINROUTE_OUT_SPI_DATAX; break;
                case Pin_Function.SeqClk: ret = PinRouteOutFunction.PINROUTE_OUT_JTAG_TCK; break;
                case Pin_Function.SeqCtrlin: ret = PinRouteOutFunction.PINROUTE_OUT_JTAG_TMS; break;
                case Pin_Function.SeqDataIn: ret = PinRouteOutFunction.PINROUTE_OUT_JTAG_TDI; break;
                case Pin_Function.SeqDataOut: ret = PinRouteOutFunction.PINROUTE_OUT_MANUAL; break;
                case Pin_Function.PULSEGEN: ret = PinRouteOutFunction.PINROUTE_OUT_PULSEGEN; break;
                case Pin_Function.SWIM: ret = PinRouteOutFunction.PINROUTE_OUT_SWIM; break;
                case Pin_Function.UNUSED0: ret = PinRouteOutFunction.PINROUTE_OUT_UNUSED0; break;
            }
            return ret;
        }
        /// <summary>
        ///  set PinRoute of EX1..EX18 to one of 16 predefined pin functions or manual
        ///  if SeqDataOut is selected also MB3 internal pinSelect is set
        ///  if SeqClk or SeqData is selected MB3 internal pinSelect remains unchanged
        ///  So to route SeqX to another FPGA pin call SetPinFunction twice;
        ///  first to setup special pin then to set SeqX function  - order is important
        /// </summary>
        /// <param name="pinName">EX1..EX18 or ALLPINS</param>
        /// <param name="pinFunction">one of the supported 16 modes</param>
        public void SetPinFunction(string pinName, Pin_Function pinFunction)
        {

            // Reads all three route registers, changes one pin's nibble and writes all three back,
            // so every other pin keeps its route. ALLPINS is accepted only together with MANUAL
            // and then zeroes all three registers, including the pin-index fields in register C;
            // ALLPINS with any other function throws in PinName2BitNumber.
            var RegA = _MB_PIN_ROUTE_OUT_REGA.Read();
            var RegB = _MB_PIN_ROUTE_OUT_REGB.Read();
            var RegC = _MB_PIN_ROUTE_OUT_REGC.Read();
            int num = 0;
            if ("ALLPINS" == pinName && pinFunction == Pin_Function.MANUAL)
            {
                RegC = RegB = RegA = 0;
            }
            else
            {
                // Example: "EX6" gives num = 5, the nibble at bits 20..23 of register A.
                num = PinName2BitNumber(pinName) - 1;   //number 1..18 -> 0..17
                PinRouteOut_CalcRegVal(num, GetPinRouteOutFunctionBit(pinFunction), ref RegA, ref RegB, ref RegC);
            }
            _MB_PIN_ROUTE_OUT_REGA.Write(RegA);
            _MB_PIN_ROUTE_OUT_REGB.Write(RegB);
            _MB_PIN_ROUTE_OUT_REGC.Write(RegC);
            uint tempVal;
            // For SeqDataOut the 0-based pin index is also written into bits 16..20 of the JTAG
            // status register, the field that names the data-output pin; EX6 stores 5.
            if (pinFunction == Pin_Function.SeqDataOut)
            {
                tempVal = _MB_JTAG_StatusReg.Read();
                tempVal &= ~JT_StatusBits.TDO_pin_sel_bitmask; //erase current pinNum
                tempVal |= (uint)(num << JT_StatusBits.TDO_pin_sel_offset);
                _MB_JTAG_StatusReg.Write(tempVal);

            }
            // SWDIO also records its pin index in register C bits 8..12, after the nibble write
            // above; this second read-modify-write of C keeps the nibble just set.
            if (pinFunction == Pin_Function.SWDIO)
            {
                tempVal = _MB_PIN_ROUTE_OUT_REGC.Read();
                // Only the SWDIO pin number field, bits 8..12 of register C, is cleared before the
                // pin number is stored there.
                tempVal &= ~(0x1Fu << 8); //erase current pinNum
                tempVal |= (uint)(num << 8);
                _MB_PIN_ROUTE_OUT_REGC.Write(tempVal);

            }
            // UartTxd records its pin index in register C bits 13..17 the same way; EX8 stores 7.
            if (pinFunction == Pin_Function.UartTxd)
            {
                tempVal = _MB_PIN_ROUTE_OUT_REGC.Read();
                // Only the TXD pin number field, bits 13..17 of register C, is cleared before the
                // pin number is stored there.
                tempVal &= ~(0x1Fu << 13); //erase current pinNum
                tempVal |= (uint)(num << 13);
                _MB_PIN_ROUTE_OUT_REGC.Write(tempVal);
            }
        }
        #endregion pinRouteOut  (SVN Backup)

        #region JTAG

        //********************Begin: JTAG Ckt*********************//

        public int Seq_Initialize(
            int frequency,
            bool bMSB_First = false,
            bool ClkDefaultValue = true,
            bool CtrlInDefaultValue = true,
            bool DataInDefaultValue = true,
            string DataOutPin = "EX6",
            string DataInPin = "EX5",
            string CtrlInPin = "EX9",
            string ClkPin = "EX17")
        {
            // Converts frequency into wait states on a 100 MHz clock, where one clock period is 2
            // * waitState + 2 base cycles. Example: 10 MHz gives 100000000 / 10000000 = 10, val 8,
            // waitState 4 and 10 MHz; 3 MHz gives 33, 31, 15 and 3.125 MHz. Integer division keeps
            // the result at or above the request until the 255 cap; zero or negative frequency
            // ends at that cap, 0.195 MHz, and requests above 50 MHz at 0 wait states, 50 MHz.
            int base_freq = JTAG_BASE_CLK; //100MHz
            if (frequency > 0)
            {
                //integer division
                base_freq = JTAG_BASE_CLK / frequency;
            }

            int val = base_freq - 2;
            if (val < 0)
                val = 0;
            int waitState = val / 2;
            if (waitState > JTAG_MAX_WAITSTATES)
                waitState = JTAG_MAX_WAITSTATES;

            float calc_freq = (float)JTAG_BASE_CLK / ((2 * waitState + 2) * 1000000);

            Logger.Info("Seq_Initialize: frequency {0:f} MHz  ({1} WS)", calc_freq, waitState);
            // Pulsing reset and then writing 0 clears the sequencer before the new settings go in;
            // the settings write replaces the whole register, so the BRAM start field stays 0
            // until Seq_RunSequence fills it.
            _MB_JTAG_CtrlReg.Write(JT_CtrlBits.reset);
            _MB_JTAG_CtrlReg.Write(0);
            uint ctrlbits = (uint)(waitState << JT_CtrlBits.waitstates_offset);
            if (bMSB_First)
                ctrlbits |= JT_CtrlBits.JTAG_MSB_first;
            if (ClkDefaultValue)
                ctrlbits |= JT_CtrlBits.TCK_default_val;
            if (CtrlInDefaultValue)
                ctrlbits |= JT_CtrlBits.TMS_default_val;
            if (DataInDefaultValue)
                ctrlbits |= JT_CtrlBits.TDI_default_val;

            _MB_JTAG_CtrlReg.Write(ctrlbits);

            //route the pins of instreamer
            SetPinFunction(ClkPin,      Pin_Function.SeqClk);      //TCK
            // Each call is its own read-modify-write of the route registers; the data-out call
            // also stores its pin index in the JTAG status register.
            SetPinFunction(DataInPin,   Pin_Function.SeqDataIn);   //TDI
            SetPinFunction(CtrlInPin,   Pin_Function.SeqCtrlin);   //TMS
            SetPinFunction(DataOutPin,  Pin_Function.SeqDataOut);  //TDO

            // Always returns 0; failures surface as exceptions from SetPinFunction.
            return (0);
        }

        /// <summary>
        /// Same as the overload below with the free-space result dropped; returns the sequence ID.
        /// </summary>
        public int Seq_AddSequence(Seq_FrameData[] frames)
        {
            int freeSpaceLeft;
            return Seq_AddSequence(frames, out freeSpaceLeft);
        }
        /// <summary>
        /// Places the frames right below the sequences already stored and returns their start byte
        /// address, the ID for later calls. Example with an empty list and two frames: start
        /// 0x3FFC, 48 bytes, 0x3FCC is above 0x2000 so it fits; frame 0 fills 0x3FFC down to
        /// 0x3FE8, frame 1 0x3FE4 down to 0x3FD0; the ID is 0x3FFC, freeSpaceLeft 0x3FCC - 0x2000 =
        /// 8140, and the next sequence starts at 0x3FCC.
        /// </summary>
        public int Seq_AddSequence(Seq_FrameData[] frames, out int freeSpaceLeft)
        {
            int curInsertAddr = JT_bramStartAddress;
            JT_SequenceInfo newSeq;

            foreach (var seq in _sequenceInfos)
            {
                curInsertAddr -= seq._totalBytesUsed;
            }

            newSeq = new JT_SequenceInfo(frames, curInsertAddr);

            // A sequence whose end would reach or pass JT_bramEndAddress is refused after logging
            // the used and needed byte counts; nothing is stored or written then.
            if ((curInsertAddr - newSeq._totalBytesUsed) <= JT_bramEndAddress)
            {
                Logger.Error($"Seq_AddSequence: ({JT_bramStartAddress - curInsertAddr}) bytes already used," +
                    $"\t({JT_bramStartAddress - JT_bramEndAddress}) bytes free");
                Logger.Error($"Seq_AddSequence: \"frames\" requires additional ({newSeq._totalBytesUsed}) bytes");

                throw new ViperException(ErrorCodes.NOTSET, "Seq_AddSequence Not enough BRAM to add sequence !");
            }

            uint lastReturnedAddr = (uint)curInsertAddr;

            // An empty frames array is only logged: it is not registered, no BRAM is written, and
            // the returned address is where the next sequence would begin.
            if (newSeq._totalBytesUsed > 0)
            {
                _sequenceInfos.Add(newSeq);
                for (int idx = 0; idx < frames.Length; idx++)
                {
                    // Only the final frame gets the last-frame bit, bit 27 of its control word.
                    bool bLastFrame = (idx == (frames.Length-1));
                    Seq_SetFrameValues(frames[idx], curInsertAddr, bLastFrame);
                    curInsertAddr -= 24;
                }
            }
            else
                Logger.Info("Seq_AddSequence: ignoring empty parameter Seq_FrameData[]");

            freeSpaceLeft = curInsertAddr - JT_bramEndAddress;
            return (int)lastReturnedAddr;
        }


        /// <summary>
        /// Update specified Dataway of specified frame in Sequence
        /// </summary>
        public int Seq_UpdateSequence(int sequenceId, int frameNumber, Seq_FrameFields frameField, uint value)
        {
            // Finds the sequence by ID and rewrites one of the four writable words of one frame.
            // The address is ID - frameNumber * 24 plus the field offset: DataIn 0, CtrlIn -4,
            // CompData -8, CompMask -12, the order Seq_SetFrameValues writes them. Example: ID
            // 0x3FFC, frame 1, CompData gives 0x3FFC - 24 - 8 = 0x3FDC. An unknown ID or field
            // throws ArgumentException.
            int calcAddr = 0;
            int foundAddr = -1;

            foreach (var seq in _sequenceInfos)
            {
                if (seq._bramStartAddr != sequenceId)
                    continue;   // skip

                foundAddr = seq._bramStartAddr;
                switch (frameField)
                {
                    case Seq_FrameFields.DataIn:
                        calcAddr = 0;
                        break;
                    case Seq_FrameFields.CtrlIn:
                        calcAddr = -4;
                        break;
                    case Seq_FrameFields.CompData:
                        calcAddr = -8;
                        break;
                    case Seq_FrameFields.CompMask:
                        calcAddr = -12;
                        break;
                    default:
                        throw new ArgumentException("unknown frameField");
                }
                break; //found
            }
            if (-1 == foundAddr)
                throw new ArgumentException("sequenceId not found");
            //6 datawords (Dataout is read only)
            foundAddr -= frameNumber * 6 * 4;
            foundAddr += calcAddr;

            MBWriteMemory(value, (uint)foundAddr);
            Logger.Info("Seq_UpdateSequence: 0x{0:X}=0x{1:X}", foundAddr, value);

            return (0);
        }

        /// <summary>
        /// Add next Frame Data to JTAG BRAM
        /// </summary>
        private int Seq_SetFrameValues(Seq_FrameData FrameData, int _BankNumber, bool bLastFrame)
        {
            // Writes five words of one frame at descending addresses from _BankNumber, the frame's
            // top byte address: DataIn, CtrlIn, CompData, CompMask and the control word. The sixth
            // word below them is the DataOut slot that Seq_GetDataOut reads and this method leaves
            // alone. ShiftLength outside 1..0x10000 throws ViperException before any write.
            uint bramAddr = (uint)_BankNumber;
            // ---- Data In ----
            if (FrameData.ShiftLength == 0)
                throw new ViperException(ErrorCodes.NOTSET, "Parameter ShiftLength must be > 0");
            if (FrameData.ShiftLength > MAX_NUM_BITS_PER_FRAME)
                throw new ViperException(ErrorCodes.NOTSET, $"Parameter ShiftLength={FrameData.ShiftLength} must be <= {MAX_NUM_BITS_PER_FRAME}");

            MBWriteMemory(FrameData.DataIn, bramAddr);
            bramAddr -= 4;
            // ---- Control Out -----
            MBWriteMemory(FrameData.CtrlIn, bramAddr);
            bramAddr -= 4;  //point to next entry

            // ---- Compare Data ----
            MBWriteMemory(FrameData.CompData, bramAddr);
            bramAddr -= 4;  //point to next entry
            // ---- Compare Mask ----
            MBWriteMemory(FrameData.CompMask, bramAddr);
            bramAddr -= 4;  //point to next entry
            // ---- Ctrl ----
            uint JT_FrameCtrl = (uint)(FrameData.ShiftLength - 1) & 0xFFFF;
            JT_FrameCtrl |= (uint)((FrameData.bTristateClk ? 1 : 0) << 23);
            JT_FrameCtrl |= (uint)((FrameData.bTristateDataIn ? 1 : 0) << 24);
            JT_FrameCtrl |= (uint)((FrameData.bTristateCtrlIn ? 1 : 0) << 25);
            JT_FrameCtrl |= (uint)((FrameData.bDisableClk ? 0 : 1) << 26);
            JT_FrameCtrl |= (uint)((bLastFrame ? 1 : 0) << 27);
            JT_FrameCtrl |= (uint)((FrameData.OperationType & 0x0f) << 28);

            MBWriteMemory(JT_FrameCtrl, bramAddr);
            return 0;
        }

        /// <summary>
        /// Polls the busy bit and, once it clears, returns the compare result bit as 0 or 1. With
        /// sleeping the limit is just over 2000 polls separated by Thread.Sleep(1), so two seconds
        /// or more; without, 251658 back-to-back reads. On timeout it logs both registers, reports
        /// a state value of 1 in bits 4..7 as an error, and throws ViperException.
        /// </summary>
        public int Seq_GetResult(bool bThreadSleep = true)
        {
            int wctr = 0;
            int maxBusyCntr = JTAG_MAX_BUSY_CNTR;  //no thread sleep
            if (bThreadSleep)
                maxBusyCntr = 2000;    //2s for Thread.Sleep(1)

            uint JTAG_StatusReg;
            while (((JTAG_StatusReg = _MB_JTAG_StatusReg.Read())
                   & JT_StatusBits.busy) != 0)
            {
                if (bThreadSleep)
                    Thread.Sleep(1);
                if (wctr++ > maxBusyCntr)
                {
                    if((JTAG_StatusReg>>4 & 0xF) == 1)
                        Logger.Error("Seq_GetResult: Seq SM is in ERROR state");
                    Logger.Info("JTAG_StatusReg=0x{0:X} JTAG_CtrlReg=0x{1:X} ",JTAG_StatusReg, _MB_JTAG_CtrlReg.Read());
                    throw new ViperException(ErrorCodes.NOTSET, "Seq_GetResult: Seq SM timeout");
                }
            };
            Logger.Info($"Seq_GetResult done after {wctr} ticks");
            return (((int)JTAG_StatusReg & (int)JT_StatusBits.CompareResult) >> JT_StatusBits.CompareResult_offset);
        }

        /// <summary>
        /// Reads the sixth word of a frame, the DataOut slot, at ID - frameNumber * 24 - 20; ID
        /// 0x3FFC, frame 0 gives 0x3FE8. A frameNumber past the last frame or an unknown ID throws
        /// ViperException.
        /// </summary>
        public uint Seq_GetDataOut(int sequenceId, int frameNumber)
        {
            int foundAddr = -1;

            foreach (var seq in _sequenceInfos)
            {
                if (seq._bramStartAddr == sequenceId)
                {
                    foundAddr = seq._bramStartAddr;
                    if (frameNumber > (seq._totalframes-1))
                    {
                        throw new ViperException(ErrorCodes.NOTSET, $"frameNumber {frameNumber} not found in sequenceId 0x{sequenceId:X}");
                    }
                    foundAddr -= frameNumber * 6 * 4;
                    foundAddr -= 5 * 4;
                    return (MBReadMemory((uint)foundAddr));
                }
            }

            throw new ViperException(ErrorCodes.NOTSET, "sequenceId not found");
        }

        /// <summary>
        /// Turns the ID, a byte address, into the word address for the control register's start
        /// field: 0x3FFC becomes 0xFFF. The field is replaced in one write and the start bit set in
        /// a second, so the start address is already in place when start is raised. With bWaitBusy
        /// it returns Seq_GetResult(true); otherwise 0 at once, and the caller polls Seq_GetResult
        /// itself.
        /// </summary>
        public int Seq_RunSequence(int sequenceId, bool bWaitBusy = true)
        {
            int foundAddr = -1;
            int BramWordAddr = -1;
            uint JTAG_CtrlReg;

            // IDs are distinct start addresses, because each stored sequence begins below the
            // previous one, so at most one entry matches.
            foreach (var seq in _sequenceInfos)
            {
                if (seq._bramStartAddr == sequenceId)
                    foundAddr = seq._bramStartAddr;
            }
            if (-1 != foundAddr)
            {
                BramWordAddr = foundAddr / 4;
            }
            else
            {
                throw new ViperException(ErrorCodes.NOTSET, $"sequenceId 0x{sequenceId:X} not found");
            }

            JTAG_CtrlReg = _MB_JTAG_CtrlReg.Read();
            JTAG_CtrlReg &= ~(JT_BRAM_start_addr_bitmask << JT_CtrlBits.BRAM_start_addr_offset);
            JTAG_CtrlReg |= (uint)(BramWordAddr << JT_CtrlBits.BRAM_start_addr_offset);
            _MB_JTAG_CtrlReg.Write(JTAG_CtrlReg);
            JTAG_CtrlReg |= JT_CtrlBits.start;
            _MB_JTAG_CtrlReg.Write(JTAG_CtrlReg);

            if (!bWaitBusy)
                return (0);

            return (Seq_GetResult(true));
        }

        /// <summary>
        /// Logs every stored sequence, or only the one whose ID equals sequenceId; 0 selects all
        /// and cannot clash with an ID, since stored sequences start above 0x2000. For each frame
        /// the six BRAM words are printed, DataOut from word 5 and the length as control-word bits
        /// 0..15 plus one, so a stored 0x1F shows as 32.
        /// </summary>
        public void Seq_PrintSequences(int sequenceId = 0)
        {
            Logger.Info($"Seq_PrintSequences: {_sequenceInfos.Count} sequences");

            uint[] dwords = new uint[6];

            foreach (var seq in _sequenceInfos)
            {
                if (sequenceId != 0 && seq._bramStartAddr != sequenceId)
                    continue;   // skip
                Logger.Info($"Seq 0x{seq._bramStartAddr:X} with {seq._totalframes} frames");
                uint bramAddr = (uint)seq._bramStartAddr;
                Logger.Info($"  Frame    DataIn    CtrlIn  CompData  CompMask   DataOut  Len ");
                for (int i = 0; i < seq._totalframes; i++)
                {
                    for (int d = 0; d < 6; d++)
                    {
                        dwords[d] = MBReadMemory(bramAddr);
                        bramAddr -= 4;
                    }

                    Logger.Info($"\t[{i,3}]  {dwords[0],8:X}  {dwords[1],8:X}  {dwords[2],8:X}  {dwords[3],8:X}  {dwords[5],8:X}  {(dwords[4] & 0xffff) + 1,3} ");
                }
            }
        }

        /// <summary>
        /// Forgets every sequence and zeroes BRAM from JT_bramEndAddress upward with one address
        /// write and (0x3FFC - 0x2000) / 4 = 2047 data writes, relying on the address advancing
        /// after each write. The next Seq_AddSequence starts again at JT_bramStartAddress.
        /// </summary>
        public void Seq_ClearSequences()
        {
            _sequenceInfos.Clear();
            _BRAMAddr1.Write((uint)JT_bramEndAddress);
            int len = (int)(JT_bramStartAddress - JT_bramEndAddress) / 4;
            for (int i = 0; i < len; i++)
                _BRAMData2.Write(0);    //dword write
        }
        #endregion JTAG

        #region SWD

        /// <summary>
        /// Used both as the busy-poll limit in SwdOperation and as the lowest frequency in hertz
        /// that SWD_Setup accepts.
        /// </summary>
        const int TIMEOUT_SWD_POLL = 10000;
        
        /// <summary>
        /// One SWD clock period is 2 * waitstates + 4 cycles of 100 MHz. Example: the default 10
        /// MHz gives (10 - 4) / 2 = 3 wait states and exactly 10 MHz; 1 MHz gives 48 and 1 MHz; 10
        /// kHz gives 4998, clamped to 255, about 194.5 kHz. Requests below 10 kHz are raised to 10
        /// kHz first, and above 25 MHz the count ends at 0, giving 25 MHz. Always returns SWD_OK.
        /// </summary>
        public SWD_ERROR_CODE SWD_Setup(int FrequencyInHertz = 10000000, bool bExtraclocks = false, bool bAbortAfterNokResponse = false)
        {
            if (FrequencyInHertz < TIMEOUT_SWD_POLL) FrequencyInHertz = TIMEOUT_SWD_POLL;   //pin-polling-loop max-freq
            int waitstates = (JTAG_BASE_CLK/FrequencyInHertz - 4) / 2;
            uint tmp;

            if (waitstates < 0) tmp = 0;
            else if (waitstates > JTAG_MAX_WAITSTATES) tmp = JTAG_MAX_WAITSTATES;
            else tmp = (uint) waitstates;
            waitstates = (int) tmp;

            // Wait states go in bits 16 and up; this write replaces the whole register, so the
            // command field and start bit begin cleared.
            uint reg = (uint)(waitstates << 16);
            if (bExtraclocks)
                reg |= SWD_CtrlBits.EXTRA_CLOCKS;
            if(bAbortAfterNokResponse)
                reg |= SWD_CtrlBits.ABORT_AFTER_NOK_RESPONSE;
            _SwdCtrlReg6.Write(reg);
            Logger.Info($"SWD_Setup: _SwdCtrlReg6=0x{_SwdCtrlReg6.Read():X8}");
            float swdFreq = ((float)JTAG_BASE_CLK / (waitstates * 2 + 4));
            Logger.Info($"SWD_Setup: SWD-Frequency={swdFreq}Hz");
            return SWD_ERROR_CODE.SWD_OK;
        }
        /// <summary>
        /// Field readers for the SWD status register: busy bit 0, error bit 1, expected parity bit
        /// 2, data parity bit 3, and the three ACK bits 4..6.
        /// </summary>
        public uint SWD_STATUS_BUSY(uint x)                 { return x                & 0x01; }
        public uint SWD_STATUS_SWD_ERROR(uint x)            { return (x >> 1)         & 0x01; }
        public uint SWD_STATUS_EXPECTED_PARITY(uint x)      { return (x >> 2)         & 0x01; }
        public uint SWD_STATUS_DATA_PARITY(uint x)          { return (x >> 3)         & 0x01; }
        public uint SWD_STATUS_ACK_BITS(uint x)             { return (x >> 4)         & 0x07; }
        
        /// <summary>
        /// Puts Command into bits 8..15 of the control register with START_OP, keeping the wait
        /// states and flags, then polls busy for up to 10001 reads before returning SWD_TIMEOUT. A
        /// clear error bit means SWD_OK; otherwise the ACK value is checked first (0b010 wait,
        /// 0b100 fault, 0b111 none), then parity, and anything else is SWD_ACK_OTHER.
        /// </summary>
        private SWD_ERROR_CODE SwdOperation(uint Command)
        {
            uint status;
            int waitctr = 0;
            SWD_ERROR_CODE ret;

            //write control reg
            uint swdCtrl  = _SwdCtrlReg6.Read();
            swdCtrl &= ~(0xFFu << 8);
            // Only the low 8 bits of Command are used; higher bits are masked off.
            swdCtrl |= (Command << 8) & (0xFFu << 8);
            swdCtrl |= SWD_CtrlBits.START_OP;
            _SwdCtrlReg6.Write(swdCtrl);

            //poll status reg busy
            while (SWD_STATUS_BUSY(status = _SwdStatusReg7.Read()) != 0)
            {
                if (waitctr++ > TIMEOUT_SWD_POLL)
                    return SWD_ERROR_CODE.SWD_TIMEOUT;
            }

            //check if ok
            if (SWD_STATUS_SWD_ERROR(status) == 0)
                ret = SWD_ERROR_CODE.SWD_OK;
            else if (SWD_STATUS_ACK_BITS(status) == 0b010)
                ret = SWD_ERROR_CODE.SWD_ACK_WAIT;
            else if (SWD_STATUS_ACK_BITS(status) == 0b100)
                ret = SWD_ERROR_CODE.SWD_ACK_FAULT;
            else if (SWD_STATUS_ACK_BITS(status) == 0b111)
                ret = SWD_ERROR_CODE.SWD_ACK_NONE;
            else if (SWD_STATUS_DATA_PARITY(status) != SWD_STATUS_EXPECTED_PARITY(status))
                ret = SWD_ERROR_CODE.SWD_PARITY;
            else
                ret = SWD_ERROR_CODE.SWD_ACK_OTHER;

            return ret;
        }

        //write data to the target and return the result of the operation
        public SWD_ERROR_CODE SwdWrite32(uint Command, uint wData)
        {
            // wData goes into the data register before SwdOperation raises start, so the operation
            // sends the new value.
            _SwdwriteDataReg8.Write(wData);
            return SwdOperation(Command);
        }

        //read data from target and return the result of the operation
        public SWD_ERROR_CODE SwdRead32(uint Command, out uint rData)
        {
            // rData is read whatever the result, including timeout, so callers check the returned
            // code before using it.
            SWD_ERROR_CODE retCode = SwdOperation(Command);
            rData = _SwdreadDataReg9.Read();
            return retCode;
        }
        #endregion

        #region CRC
        /// <summary>
        /// Reads data.Length bytes from the DUT through IDutData and logs the elapsed milliseconds
        /// from the shared _timer.
        /// </summary>
        public void DmaReadTransfer(byte[] data)
        {
            _timer.Restart();
            Logger.Info("VhdlMB3Api: DmaReadTransfer: start {0} bytes",data.Length);
            _dutData.ReadFromDut(_dut.Id, data);
            Logger.Info("VhdlMB3Api: DmaReadTransfer: done in {0}ms",_timer.ElapsedMilliseconds);
        }

        #endregion CRC
        #region power functions

        /// <summary>
        /// The power methods pass this instance's DUT to the hardware control object; VppPowerUp
        /// always requests 12.
        /// </summary>
        public void VccPowerUp ( float vccVoltage )
        {
            _control.VccPowerUp(_dut, vccVoltage);
        }

        public void VioPowerUp ( float vioVoltage )
        {
            _control.VioPowerUp(_dut, vioVoltage);
        }
        public void VppPowerUp()
        {
            _control.VppPowerUp ( _dut, 12 );
        }
        public void VccPowerDown()
        {
            _control.VccPowerDown(_dut);
        }

        public void VioPowerDown()
        {
            _control.VioPowerDown(_dut);
        }
        public void VppPowerDown()
        {
            _control.VppPowerDown(_dut);
        }
        #endregion power functions

    } //class VhdlMB3Api
}     //namespace AlgoPhy
