/*
 * Reads device memory in slices through the UART design's DMA block read and hands each slice's
 * bytes back to the framework. The constructor fixes the slice size and a base address. BeginRange
 * records the region and an offset from that base. Each Read call then works out its own address
 * from the slice's offset and the slice size, and lets ReadBlockDma fill the slice buffer. The
 * EndRange overloads only log, and a failed DMA response stops the read with a ReadError.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoPhy;
using AlbeRo.Viper.DriverInterface.DataInterface;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Logger;

namespace AlgoStmSTA80xx
{
    [Serializable]
    public class AlgoSTA80xxRead : IProduceDataV3
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
        #region IProduceData Members

        private IAlgoFpgaApi _api;
        private AlgoSTA80xxParameters _params;
        private IMemoryRegion _currentRegion;

        //Maximum size of element to be read in one data slice.
        private long _pageSize;
        /// <summary>
        /// Bytes per slice. Read multiplies the slice offset by this to get its start address, so
        /// changing it between calls shifts every later address.
        /// </summary>
        public long SliceSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        private bool _enabled = true;
        private uint _startOffset;
        private uint _memStartAddr;

        public AlgoSTA80xxRead(IAlgoFpgaApi api, AlgoSTA80xxParameters parameters, long pageSize, uint startAddress)
        {
            _api = api;
            _params = parameters;
            _pageSize = pageSize;
            _memStartAddr = startAddress;
        }
        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   ***DUT{0} UART Read @ 0x{1:X} ", _params.DutId, _startOffset);
            Logger.Info("   ***DUT{0} UART Read - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", _params.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);
            // The address comes from the slice offset times SliceSize, not from the range offset
            // set in BeginRange. For example, offset 3 with SliceSize 0x1000 gives 0x3000, and a
            // length of 0x1000 makes endAddr 0x3FFF, which is used only in the log line.
            uint startAddr = (uint)(dataSlice.SliceOffset * SliceSize);
            uint endAddr = (uint)(startAddr + dataSlice.Length - 1);
            Logger.Info("    ***DUT{0} UART Read - Start address: 0x{1:X8} - EndAddress 0x{2:X8} ", _params.DutId, startAddr, endAddr);
            // ReadBlockDma is handed dataSlice.Data as the destination along with Length, so the
            // slice buffer must be large enough for the requested length. The flash size from the
            // parameters and the fixed constant are passed through unchanged.
            MbApiResponse ret = _params.AlgoUartDesignSta80xx.ReadBlockDma(startAddr, (int)dataSlice.Length, dataSlice.Data, _params.McuFlashSize, 104788357u);
            if (ret.Fail)
            {
                // The device's response text becomes the exception message, so the caller sees the
                // DMA layer's own description of the failure.
                throw new ViperExceptions.ViperException(ErrorCodes.ReadError, ret.ResponseString);
            }
            return;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("   DUT{0}  ****   JTAG Read **** - BeginRange ", _params.DutId);
            _currentRegion = region;
            // The operands are widened to ulong before the multiply and the result is cut back to
            // uint, so sums past 32 bits wrap. For example, base 0x100, index 2 and 0x400-byte
            // slices give 0x900.
            _startOffset = (uint)((ulong)_memStartAddr + (ulong)startSliceIndex * (ulong)region.SliceSizeBytes);
        }

        public void EndRange(int[] rangeCrcs)
        {
            Logger.Info("   DUT{0}  ****   JTAG Read **** - EndRange ", _params.DutId);
        }

        public void EndRange()
        {
            Logger.Info("   DUT{0}  ****   JTAG Read **** - EndRange ", _params.DutId);
        }

        #endregion

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Read"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

    }
}
