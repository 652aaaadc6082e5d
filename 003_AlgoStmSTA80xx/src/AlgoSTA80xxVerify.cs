/*
 * Checks device content against the data file slice by slice, using a DMA verify driven through
 * the UART design. BeginRange stores a byte offset for the range. BeginWrite starts a verify of
 * the slice's address and length, passing the whole file's size and CRC from the parameters.
 * EndWrite then waits on that DMA with the stored offset, so each BeginWrite must be followed by
 * its EndWrite. A failed response from either step is raised as a VerifyError.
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
    public class AlgoSTA80xxVerify : IConsumeDataV3
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
        #region IConsumeData Members
        private AlgoSTA80xxParameters _params;
        private long _pageSize;
        private uint _startOffset;
        private IAlgoFpgaApi _api;

        public string Name
        {
            get { return "Verify"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// The SliceSize used for verify.  This does not have to be the same value
        /// that was used for Program or Sect Erase.
        /// </summary>
        public long SliceSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // The start address is the slice offset times SliceSize, truncated to 32 bits. For
            // example, offset 2 with a 0x800 slice size gives 0x1000.
            uint MemStartAddr = (uint)(slice.SliceOffset * SliceSize);
            Logger.Info("   ***DUT{0} BeginVerify -@ 0x{1:X} Length:0x{2:X}, NumOfSlice:0x{3:X}, SliceOffset:{4:X}, SliceSize:{5:X} ", _params.DutId, MemStartAddr, slice.Length, slice.NumberOfSlices, slice.SliceOffset, SliceSize);
            // The file size and CRC describe the whole data file, not this slice, and are sent
            // with every slice. The matching EndWrite call completes this step.
            MbApiResponse ret = _params.AlgoUartDesignSta80xx.StartVerifyBlockDma(MemStartAddr, (uint)slice.Length, _params.DataFileSize, _params.DataFileCRC);
            if (ret.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.VerifyError, ret.ResponseString);
            }
        }
        public void EndWrite(IMultiSlice slice)
        {
            // Uses the range offset from BeginRange rather than the slice address BeginWrite
            // computed, so BeginRange has to run first; before it, the offset is zero.
            MbApiResponse ret = _params.AlgoUartDesignSta80xx.WaitBlockDma(_startOffset, (uint)slice.Length);
            if (ret.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.VerifyError, ret.ResponseString);
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("***DUT{0} - BeginRange ", _params.DutId);
            // Byte offset of the range start, cast to uint. For example, index 4 with 0x200-byte
            // slices gives 0x800.
            _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
        }

        public void EndRange(int[] rangeCrcs)
        {
        }

        public void EndRange()
        {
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
        private bool _enabled = true;

        public AlgoSTA80xxVerify(IAlgoFpgaApi api, AlgoSTA80xxParameters parameters, long writePageSize)
        {
            _params = parameters;
            _api = api;
            // Assigned through the property, so verify slices start at the page size given to the
            // constructor until the setter changes it.
            SliceSize = writePageSize;
        }
    }
}
