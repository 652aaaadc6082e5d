/*
 * Drives one DUT's FPGA through named registers that the constructor fetches once: a control
 * register, a BRAM address/data pair, GPIO and SWD registers, and a UART register set. The
 * constructor checks the UART scratch register, then fills and reads back the whole BRAM before it
 * stores the DUT and control objects, so it does real hardware I/O and takes time. Each memory
 * access writes the address register first and then moves words through the data register.
 * UART_Setup programs the divisor and line format that UART_Write and UART_Read then use. Pin and
 * power calls forward to the hardware control object with this instance's DUT.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Fpga;

namespace AlgoPhy
{
    public class VhdlI2CApi : IAlgoFpgaApi
    {
        // ReSharper disable InconsistentNaming
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        // ReSharper restore InconsistentNaming
        private readonly IDut _dut;
        /// <summary>
        /// Control word: bit 0 is the reset bit, UART_Setup pulses bit 1, and bits 24-31 hold the
        /// baud tune value M.
        /// </summary>
        private readonly IRegister _MBCCtrlReg0;
        /// <summary>
        /// Together with _BRAMData2 this forms an address/data window: the byte address is written
        /// here, then the word is read or written through _BRAMData2.
        /// </summary>
        private readonly IRegister _BRAMAddr1;
        private readonly IRegister _BRAMData2;
        private readonly IRegister _slvReg3;
        private readonly IRegister _slvReg4;
        private readonly IRegister _slvReg5;
        private readonly IRegister _SwdCtrlReg6;
        private readonly IRegister _SwdStatusReg7;
        private readonly IRegister _SwdwriteDataReg8;
        private readonly IRegister _SwdreadDataReg9;
        private readonly IRegister _GPIO_inReg15;
        private readonly IRegister _GPIO_triReg16;
        private readonly IRegister _GPIO_outReg17;
        private readonly IRegister _RegUartTHR;
        private readonly IRegister _RegUartIER;
        private readonly IRegister _RegUartFCR;
        private readonly IRegister _RegUartLCR;
        private readonly IRegister _RegUartMCR;
        private readonly IRegister _RegUartLSR;
        private readonly IRegister _RegUartMSR;
        private readonly IRegister _RegUartSCR;
        private readonly IDutData _dutData;
        private readonly IHardwareControl _control;
        /// <summary>
        /// Shared by the self-test, the debug timing in MBWriteMemory and the UART_Read timeout, so
        /// these uses must not overlap.
        /// </summary>
        private readonly Stopwatch _timer;


        /// <summary>
        /// Set to 1000 by the constructor.
        /// </summary>
        public int DmaTimeoutMs { get; set; }


        /// <summary>
        /// Runs in this order: fetch all registers, check the scratch register, run the BRAM
        /// self-test, then store the DUT, the control object, the timeout and a fresh stopwatch.
        /// The self-test calls use only register fields, so _dut and _control can still be unset
        /// while it runs.
        /// </summary>
        public VhdlI2CApi(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data)
        {
            _timer = new Stopwatch();
            _MBCCtrlReg0    = dutHardware.GetRegister(Register.MBCCtrlReg0);
            _BRAMAddr1      = dutHardware.GetRegister(Register.BRAMAddr1);
            _BRAMData2      = dutHardware.GetRegister(Register.BRAMData2);
            _slvReg3        = dutHardware.GetRegister(Register.slvReg3);
            _slvReg4        = dutHardware.GetRegister(Register.slvReg4);
            _slvReg5        = dutHardware.GetRegister(Register.slvReg5);
            _SwdCtrlReg6    = dutHardware.GetRegister(Register.SwdCtrlReg6);
            _SwdStatusReg7  = dutHardware.GetRegister(Register.SwdStatusReg7);
            _SwdwriteDataReg8 = dutHardware.GetRegister(Register.SwdwriteDataReg8);
            _SwdreadDataReg9 = dutHardware.GetRegister(Register.SwdreadDataReg9);
            _GPIO_inReg15      = dutHardware.GetRegister(Register.GPIO_inReg15);
            _GPIO_triReg16     = dutHardware.GetRegister(Register.GPIO_triReg16);
            _GPIO_outReg17     = dutHardware.GetRegister(Register.GPIO_outReg17);
            Logger.Info(" *****  GPIO_inReg15 Address {0} ", _GPIO_inReg15);
            _RegUartTHR = dutHardware.GetRegister(Register.RegUartTHR);
            _RegUartIER = dutHardware.GetRegister(Register.RegUartIER);
            _RegUartFCR = dutHardware.GetRegister(Register.RegUartFCR);
            _RegUartLCR = dutHardware.GetRegister(Register.RegUartLCR);
            _RegUartMCR = dutHardware.GetRegister(Register.RegUartMCR);
            _RegUartLSR = dutHardware.GetRegister(Register.RegUartLSR);
            _RegUartMSR = dutHardware.GetRegister(Register.RegUartMSR);
            _RegUartSCR = dutHardware.GetRegister(Register.RegUartSCR);
            _dutData    = data;
            // Writes three values to the UART scratch register and reads each back; any mismatch
            // throws ArgumentException before the BRAM test starts.
            _RegUartSCR.Write(0x55);
            if (_RegUartSCR.Read() != 0x55) throw new ArgumentException("_RegUartSCR");
            _RegUartSCR.Write(0xAA);
            if (_RegUartSCR.Read() != 0xAA) throw new ArgumentException("_RegUartSCR");
            _RegUartSCR.Write(0x00);
            if (_RegUartSCR.Read() != 0x00) throw new ArgumentException("_RegUartSCR");
            Logger.Info(" *****  _RegUartSCR PASSED");

            uint initVal = 0x12345678;
            Logger.Info(" *****  VhdlI2CApi test BRAM ");
            _timer.Restart();
            // enable=true clears the reset bit (bit 0) of the control register before the memory
            // test.
            MBControl(MBControlE.Reset, true);
            Logger.Info(" *****  VhdlI2CApi Reset FPGA ");
            // FullMemSize is 16384, so addresses 0, 4, ..., 16380 get 4096 words counting up from
            // initVal, each with one address write and one data write.
            for (uint i = 0; i < (uint)MBMemoryBits.FullMemSize; i += 4)
              MBWriteMemory(initVal++, i);
            Logger.Info(" *****  VhdlI2CApi BRAM filled with pattern. ");
            initVal = 0x12345678;
            // Reads back the same sequence. The first mismatch is logged and ends the loop without
            // throwing, so construction still succeeds.
            for (uint i = 0; i < (uint)MBMemoryBits.FullMemSize; i += 4)
            {
              uint val = MBReadMemory(i);
              if (val != initVal)
              {
                Logger.Info(" *****  BRAMTest FAILED at offset {0:X}: Expected {1:X} actual {2:X}", i, initVal, val);
                break;
              }
              initVal++;
            }
            Logger.Info("*****  VhdlI2CApi test BRAM took {0}ms", _timer.ElapsedMilliseconds);
            _dut             = dut;
            _control         = control;
            DmaTimeoutMs     = 1000;
            // Replaces the self-test stopwatch with a fresh, stopped one.
            _timer           = new Stopwatch();
        }

        /// <summary>
        /// Looks up the first pin whose name matches exactly in the control's pin list. An unknown
        /// name only prints a console message and sets nothing.
        /// </summary>
        public void SetPin(string pinName, bool pinValue)
        {
            IPinResource pin = _control.PinResources.Find(x => x.PinName == pinName);
            if (pin != null)
            {
                pin.SetPin(_dut, _control, pinValue);
            }
            else
                Console.WriteLine("DUT{0} - Pin does not exist - Value:{1} can not be set.", _dut.Id, pinValue);
        }

        /// <summary>
        /// Returns false both for a low pin and for an unknown name; the unknown name also prints a
        /// console message.
        /// </summary>
        public bool ReadPin(string pinName)
        {
            bool ret = false;
            IPinResource pin = _control.PinResources.Find(x => x.PinName == pinName);
            if (pin != null)
            {
                ret  = pin.ReadPin(_dut, _control);
            }
            else
                Console.WriteLine("DUT{0} - Pin does not exist - Can not be read.", _dut.Id, ret);
            return ret;
        }

        /// <summary>
        /// Read-modify-write, so the other bits of the control register survive. Only Reset is
        /// handled: enable=true clears bit 0 and enable=false sets it. For any other value the
        /// register is read but not written.
        /// </summary>
        public void MBControl(MBControlE control, bool enable)
        {
            uint registerVal = _MBCCtrlReg0.Read();
            if (control == MBControlE.Reset)
            {
                registerVal = registerVal & 0xFFFFFFfe;
                if (!enable)
                    registerVal |= (int)MBCtrlBits.Reset;
                _MBCCtrlReg0.Write(registerVal);
            }
        }

        /// <summary>
        /// Single word: the address is written first, then the data.
        /// </summary>
        public void MBWriteMemory(uint value, uint address, bool bDebugLog = false)
        {
            _BRAMAddr1.Write(address);
            _BRAMData2.Write(value);
        }

        /// <summary>
        /// Pads a length not divisible by 4 with zero bytes; for example 6 bytes become 2 words,
        /// the last 2 bytes zero. The address is written once, and every word then goes to the data
        /// register in turn with no address write between words.
        /// </summary>
        public void MBWriteMemory(byte[] buffer, uint startAddress, bool bDebugLog = false)
        {
            // ReSharper disable once RedundantCast
            int bufferUintLen = buffer.Length / 4 + (buffer.Length % 4 == 0 ? 0 : 1);
            int offset        = 0;      // byte offset
            if (buffer.Length % 4 != 0)
            {
                // Array.Resize swaps in a new array for this parameter only; the caller's array
                // keeps its length.
                Array.Resize(ref buffer, bufferUintLen * 4);
            }

            if (bDebugLog)
                _timer.Restart();

            _BRAMAddr1.Write(startAddress);
            while (bufferUintLen-- > 0)
            {
                // BitConverter forms each word in the machine's byte order.
                uint val = BitConverter.ToUInt32(buffer, offset);
                offset += 4;
                _BRAMData2.Write(val);
            }
            // The logged byte count is the padded length.
            if (bDebugLog)
                Logger.Info("DUT{0} MBWriteMemory copy {1} bytes to 0x{2:X} in {3}ms in {4} ticks",
                    _dut.Id, buffer.Length, startAddress,
                    _timer.ElapsedMilliseconds, _timer.ElapsedTicks);
        }

        /// <summary>
        /// Writes the buffer, then zero words until areaSize/4 words in total are written. For
        /// example, 6 bytes into a 16-byte area write 2 data words and 2 zeros. A buffer that
        /// already fills the area gets no zeros, and a partial last word of areaSize is dropped.
        /// </summary>
        public void MBWriteMemory(byte[] buffer, uint startAddress, uint areaSize)
        {
            // ReSharper disable once RedundantCast
            int bufferUintLen = buffer.Length / 4 + (buffer.Length % 4 == 0 ? 0 : 1);
            int remainder     = (int)(areaSize / 4) - bufferUintLen;
            MBWriteMemory(buffer, startAddress, false);
            while (remainder-- > 0)
            {
                _BRAMData2.Write(0x00);
            }
        }

        /// <summary>
        /// Sets the address, then reads one word from the data register.
        /// </summary>
        public uint MBReadMemory(uint address, bool bDebugLog = false)
        {
            _BRAMAddr1.Write(address);
            uint val = _BRAMData2.Read();
            if (bDebugLog)
                Logger.Info("MBReadMemory 0x{0:X}=0x{1:X}", address, val);
            return val;
        }

        /// <summary>
        /// Reads whole words and rounds numBytes up to a multiple of 4. Each word is read at a
        /// byte address 4 higher than the last, as in the self-test.
        /// </summary>
        public byte[] MBReadMemory(uint startAddress, uint numBytes)
        {
            // For example, numBytes 5 gives 2 words and an 8-byte buffer.
            int bufferUintLen = (int)numBytes / 4 + (numBytes % 4 == 0 ? 0 : 1);
            byte[] buffer = new byte[bufferUintLen * 4];
            int offset = 0;      // byte offset
            while (bufferUintLen-- > 0)
            {
                uint val = MBReadMemory(startAddress, false);
                startAddress += 4;
                // Each word is stored in the machine's byte order through BitConverter.
                BitConverter.GetBytes(val).CopyTo(buffer, offset);
                offset += 4;
            }
            return buffer;
        }

        /// <summary>
        /// Passes the buffer and length straight to the DUT data object with this DUT's id.
        /// </summary>
        public void StartReadDmaTransfer(byte[] data, int length)
        {
            _dutData.ReadFromDut(_dut.Id, data, length);
        }

        /// <summary>
        /// Bits 0-7; for example 0x3E3D gives 0x3D.
        /// </summary>
        public byte LOBYTE(uint val)
        {
            return (byte)(val & 0xFF);
        }

        /// <summary>
        /// Bits 8-15; for example 0x3E3D gives 0x3E.
        /// </summary>
        public byte HIBYTE(uint val)
        {
            return (byte)((val >> 8) & 0xFF);
        }

        /// <summary>
        /// Pulses bit 1 of the control register and clears MCR. It then computes a divisor from a
        /// base of 6250000, which the exception text calls UART_BASE_CLK, plus a fine-tune value M,
        /// and loads the divisor and line format. A baud rate of 0 or less, or above 6250000,
        /// throws ArgumentException.
        /// </summary>
        public void UART_Setup(int baudRate, uint dataFormat)
        {
            //enable mausterclock
            Logger.Info(" *****  VhdlI2CApi UART_Setup DUT{0}  ", _dut.Id);
            uint valCtRL = _MBCCtrlReg0.Read();
            // Sets bit 1 and then clears it; the other bits are kept.
            valCtRL |= (1 << 1);
            _MBCCtrlReg0.Write(valCtRL);
            valCtRL &= 0xFFFFFFFD;
            _MBCCtrlReg0.Write(valCtRL);
            _RegUartMCR.Write(0);
            //calculate divisor
            if (baudRate <= 0)
                throw new ArgumentException("baudRate<=0");
            if (baudRate > 6250000L)
                throw new ArgumentException("baudRate>UART_BASE_CLK");

            // Divisor minus one; for example 100000 baud gives 61.5 and 9600 baud gives 650.04.
            float div_f = 6250000f / (float)baudRate - 1.0f;

            float baudRateReal;
            uint div;
            // Below 254 the fraction is kept to a half step: MCR bit 6 is set, and the two divisor
            // bytes differ by one when the half is present. For 61.5, val is 123, valBelow 61,
            // valEqualOrHigher 62 and div 0x3E3D. The logged divisor is 62.5 and the real rate
            // 6250000/62.5 = 100000. A fraction under one half, as in 61.3, gives two equal bytes.
            if (div_f < 254)
            {
                _RegUartMCR.Write(1 << 6);
                float  val       = div_f * 2.0f;
                uint   valAsUint = (uint)val;
                uint   valBelow  = valAsUint / 2;
                uint   valEqualOrHigher = valBelow + valAsUint % 2;

                div = LOBYTE(valBelow) | (uint)LOBYTE(valEqualOrHigher) << 8;
                Logger.Info("UARTInit: baudrate_divisor={0}.{1}   (0x{2:X4}_0x{3:X4})", (valBelow + valEqualOrHigher) / 2 + 1,
                         (valBelow + valEqualOrHigher) % 2 == 0 ? 0 : 5, valBelow, valEqualOrHigher);
                //correct resulting baudrate
                baudRateReal = 6250000f / ((valBelow + valEqualOrHigher) / 2.0f + 1.0f);
            }
            else
            {
                // Whole divisor only, capped at 0xFFFF. For example 9600 baud gives div 650 and a
                // real rate of 6250000/651, about 9600.6.
                div = (uint)div_f;
                if (div > 0xFFFF)
                    div = 0xFFFF;
                baudRateReal = 6250000f / (div + 1.0f);
                Logger.Info("UARTInit: baudrate_divisor={0}", div + 1);
            }

            // M lowers the real rate by M/512 toward the target. Example at 115200 baud: both
            // divisor bytes are 53, the real rate is 115740.7, tuneFactor is 0.99533, M =
            // round(2.39) = 2, the tuned rate is about 115288.6 and the error about +0.077%. At
            // 100000 baud the real rate is exact and M is 0.
            float divRemainder = baudRateReal / baudRate;
            float tuneFactor   = 1.0f / divRemainder;
            uint  M            = (uint)Math.Round(512.0f * (1.0f - tuneFactor));       // M value in a range 0...255
            if (M > 255)
                M = 255;
            // When M is 0, only the logged factor changes.
            if (M == 0)
                tuneFactor = 1.0F;

            baudRateReal *= 1.0f - (M / 512.0f);
            float baudErrorPercent = 100.0f * (baudRateReal - baudRate) / (float)baudRate; //  [%]
            Logger.Info("UARTInit: baudrate_tune: factor={0:F5}, M={1}", tuneFactor, M);
            Logger.Info("UARTInit: baudrate={0}Hz Error={1}{2:F5}%", baudRateReal,
                     (baudErrorPercent >= 0) ? '+' : ' ', baudErrorPercent);

            //write tune factor to bit 24..31
            valCtRL = _MBCCtrlReg0.Read();
            // Keeps bits 0-23 and puts M in bits 24-31.
            valCtRL &= 0x00FFFFFF;
            valCtRL |= (M & 0xFF) << 24;
            _MBCCtrlReg0.Write(valCtRL);

            // While LCR bit 7, the divisor latch access bit, is set, the THR and IER writes load
            // the divisor's low and high byte.
            _RegUartLCR.Write (1 << 7);
            _RegUartTHR.Write(LOBYTE(div));
            _RegUartIER.Write(HIBYTE(div));
            _RegUartLCR.Write(0x00);
            // Sets bit 7 again around the FCR bit 5 write, then clears LCR before the line format
            // is written.
            _RegUartLCR.Write(1 << 7);
            _RegUartFCR.Write(1 << 5);                                // refresh fifo
            _RegUartLCR.Write(0x00);
            _RegUartLCR.Write(LOBYTE(dataFormat & 0x7F));             // write control register without the divisor latch_access_bit
            _RegUartFCR.Write(7);                                     // Ressets of FIFO are removed, till FIFOs are activated
        }

        /// <summary>
        /// Spins with no time limit until LSR bit 5 is set, then writes the first length bytes to
        /// THR back to back. Because delay is always true, it then spins on bit 5 again. length
        /// must not exceed data.Length.
        /// </summary>
        public void UART_Write(byte[] data, int length)
        {
            uint reg;
            bool delay   = true;

            uint retries = 0;
            //Wait until FIFO empty
            while (((reg = _RegUartLSR.Read()) & 0x20) == 0x00)
            {
                retries++;
            }
            retries = 0; 
            for (int i = 0; i < length; i++)
            {
                var val = data[i];
                _RegUartTHR.Write(val);
            }

            if (delay)
            {
                while (((reg = _RegUartLSR.Read()) & 0x20) == 0x00)
                {
                    retries++;
                }
            }
        }

        /// <summary>
        /// Returns the number of bytes read, which can be fewer than asked when timeoutMs runs out.
        /// Each byte is read from THR's register while LSR bit 0 is set. With length above 0 it
        /// stops at length bytes; with length 0 it reads until data is full or the timeout passes.
        /// delay only adds a Thread.Sleep(0) yield between polls.
        /// </summary>
        public int UART_Read(byte[] data, int length, long timeoutMs, bool delay)
        {
            int count = 0;
            _timer.Restart();
            if (length != 0)
            {
                // Asking for more bytes than the buffer holds throws before any read.
                if (length > data.Length)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.Undefined, $" Expected packet size ({length}) exceeds buffer size ({data.Length})!");
                }
                while (count < length)
                {
                    // ReSharper disable once RedundantIfElseBlock
                    while ((_RegUartLSR.Read() & 0x01) != 0x00)
                    {
                        var val = (byte) _RegUartTHR.Read();
                        data[count++] = val;
                        if (count >= length)
                            break;
                    }

                    // The timeout is checked only after the receive register runs dry, so a steady
                    // stream keeps reading past timeoutMs until length is reached.
                    if (count < length)
                    {
                        if (_timer.ElapsedMilliseconds > timeoutMs)
                        {
                            break;
                        }

                        if (delay)
                        {
                            Thread.Sleep(0);
                        }
                    }
                }
            }
            else
            {
                // With length 0, whatever arrives is collected until the buffer is full or
                // timeoutMs has passed.
                while (_timer.ElapsedMilliseconds < timeoutMs)
                {
                    while ((_RegUartLSR.Read() & 0x01) != 0x00)
                    {
                        var val = (byte) _RegUartTHR.Read();
                        data[count++] = val;
                        if (count >= data.Length) break;
                    }

                    if (count >= data.Length) break;

                    if (delay)
                    {
                        Thread.Sleep(0);
                    }
                }
            }

            _timer.Stop();
            return count;
        }

        /// <summary>
        /// Bit masks for the control register; only bit 0 is named.
        /// </summary>
        private enum MBCtrlBits
        {
            Reset = (1 << 0),
        }

        private enum MBMemoryBits
        {
            /// <summary>
            /// Bytes covered by the constructor's BRAM self-test: 16384, that is 4096 words.
            /// </summary>
            FullMemSize = (16 * 1024),
        }

        /// <summary>
        /// Each power call forwards to the control object for this DUT.
        /// </summary>
        public void VccPowerUp(float vccVoltage) 
        {
            _control.VccPowerUp(_dut, vccVoltage);
        }

        public void VioPowerUp(float vioVoltage) 
        {
            _control.VioPowerUp(_dut, vioVoltage);
        }

        /// <summary>
        /// Always passes a fixed level of 12.
        /// </summary>
        public void VppPowerUp() 
        {
            _control.VppPowerUp(_dut, 12);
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
    }
}
