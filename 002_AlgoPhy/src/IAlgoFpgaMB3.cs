using System;

namespace AlgoPhy
{
    #region Logic and Enums

    /// <summary>
    /// SWD_OK is 0. The rest count up from 1 in declaration order, so inserting a value renumbers
    /// every later one.
    /// </summary>
    public enum SWD_ERROR_CODE
    {
        SWD_OK = 0,
        SWD_ACK_WAIT,
        SWD_ACK_FAULT,
        SWD_ACK_NONE,
        SWD_ACK_OTHER,
        SWD_PARITY,
        SWD_TIMEOUT,
    }

    public enum Seq_FrameFields  // for updates to DataIn, CtrlIn, CompData and CompMask
    {
        DataIn,
        CtrlIn,
        CompData,
        CompMask
    };

    public enum Pin_Function
    {
        /// <summary>
        /// Pins start in MANUAL after power-up until SetPinFunction assigns another function.
        /// </summary>
        MANUAL,   // Power up default state; Software Control
        SWDIO,
        SWDCLK,
        UartRxd,
        UartTxd,
        I2C_SCL,
        I2C_SDA,
        SPI_CS,
        SPI_CLK,
        SPI_DATA0,
        SPI_DATAX,
        SeqClk,
        SeqCtrlin,
        SeqDataIn,
        SeqDataOut,
        PULSEGEN,
        SWIM,
        UNUSED0
    }

    public enum VoltageLevels
    {
        /// <summary>
        /// These values are explicit codes, so keep them fixed when reordering.
        /// </summary>
        V33 = 0x00,
        V25 = 0x01,
        V18 = 0x02,
        V15 = 0x03,
        V12 = 0x04,
        Range1_5 = V15,
        Range1_8 = V18
    };

    public enum UART_DATA_FORMAT
    {
        /// <summary>
        /// These are raw format codes passed as uint dataFormat to UART_Setup.
        /// </summary>
        UART_8N1 = 0x3,
        UART_8N2 = 0x7,
        UART_EVEN_PARITY = 0x18, /* 24  */
        UART_ODD_PARITY = 0x8   /*  8  */
    }
    #endregion Enums

    /// <summary>
    /// IAlgoFpgaMB3 extends IAlgoFpgaApi with sequencer, SWD, pin function and UART functions
    /// </summary>
    public interface IAlgoFpgaMB3 : IAlgoFpgaApi
    {
        // Sequencer Functions
        int Seq_Initialize(int frequency, bool bMSB_First = false, bool bClkDefaultValue = true, bool bCtrlInDefaultValue = true, bool bDataInDefaultValue = true, string DataOutPin = "EX6", string DataInPin = "EX5", string CtrlInPin = "EX9", string ClkPin = "EX17");
        int Seq_AddSequence(Seq_FrameData[] frames);
        int Seq_AddSequence(Seq_FrameData[] frames, out int freeBytesLeft);
        int Seq_UpdateSequence(int sequenceId, int frameNumber, Seq_FrameFields frameField, uint value);
        /// <summary>
        /// Pass bWaitBusy false to return at once, then poll with Seq_GetResult.
        /// </summary>
        int Seq_RunSequence(int sequenceId, bool bWaitBusy = true);  // return 0 sequencer not busy; 1 sequencer still not finish
        int Seq_GetResult(bool bThreadSleep = true);  // checks to the result of the Sequencer - does not initiate start and complete
        uint Seq_GetDataOut(int sequenceId, int frameNumber);
        void Seq_ClearSequences();
        void Seq_PrintSequences(int sequenceId = 0); // stderr

        // SwD functions
        SWD_ERROR_CODE SWD_Setup(int frequencyInHertz = 10000000, bool bExtraClocks = false, bool bAbortAfterNokResponse = false);
        SWD_ERROR_CODE SwdWrite32(UInt32 command, UInt32 wData);
        SWD_ERROR_CODE SwdRead32(UInt32 command, out UInt32 rData);

        // Update Pin States
        void SetPinFunction(string pinName, Pin_Function pinFunction);

        /// <summary>
        /// The buffer length decides how many bytes are transferred.
        /// </summary>
        void DmaReadTransfer(byte[] data);

        void UART_Setup(int baudRate, uint dataFormat, string TxdPin, string RxdPin);
    }

    /// <summary>
    ///  interface IAlgoFpgaApi - Common API for MB3 Fpga implementations
    /// </summary>
    public interface IAlgoFpgaApi
    {
        // Pin Functions
        void SetPin(string pinName, bool pinValue);
        bool ReadPin(string pinName);

        // Microblaze Control
        void MBControl(MBControlE control, bool enable);

        // DRAM Functions
        void MBWriteMemory(uint value, uint address, bool bDebugLog = false);
        void MBWriteMemory(byte[] buffer, uint startAddress, bool bDebugLog);
        /// <summary>
        /// areaSize limits the region this write may cover, separate from the buffer's own length.
        /// </summary>
        void MBWriteMemory(byte[] buffer, uint startAddress, uint areaSize);

        uint MBReadMemory(uint address, bool bDebugLog);
        byte[] MBReadMemory(uint startAddress, uint numBytes);

        // DMA Transfer Functions
        void StartReadDmaTransfer(byte[] data, int length);

        // Legacy UART Functions
        void UART_Setup(int baudRate, uint dataFormat); // RXD and TXD pins are fixed in PCBs
        void UART_Write(byte[] data, int length);
        int UART_Read(byte[] data, int length, long timeoutMs, bool delay);

        // Power Pin Functions - On Regulator enable,wait for stabilization time before asserting output from regulator
        void VccPowerUp(float vccVoltage);
        void VioPowerUp(float vioVoltage);
        void VppPowerUp();

        // Power Shut Down Sequence: AssertReset low; power regulator off;
        void VccPowerDown();
        void VioPowerDown();
        void VppPowerDown();
    }
}
