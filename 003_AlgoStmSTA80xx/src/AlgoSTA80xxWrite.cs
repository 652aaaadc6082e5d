/*
 * Programs the data file into the device one slice at a time through DMA block writes on the UART
 * design. BeginRange stores the range's byte offset. BeginWrite computes the slice address, marks
 * the slice that reaches the file end and starts the write. EndWrite then waits on the DMA using
 * the stored offset. A failure from either step becomes a ProgrammingError, and the file size used
 * for the end test is read once at construction.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using AlgoFoundation;
using AlgoPhy;
using AlbeRo.Viper.DriverInterface.DataInterface;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlbeRo.Logger;


namespace AlgoStmSTA80xx
{
    [Serializable]
    public class AlgoSTA80xxWrite : IConsumeDataV3
    {
        private readonly Stopwatch _timer;
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
        #region IConsumeData Members
        private AlgoSTA80xxParameters _params;
        private IAlgoFpgaApi _api;
        private uint _startOffset;
        /// <summary>
        /// Snapshot of the data file size taken in the constructor; later changes to the parameters
        /// are not seen by BeginWrite.
        /// </summary>
        private uint acturaldatafilesize;

        public long SliceSize { get; set; }

        private bool _enabled = true;

        public AlgoSTA80xxWrite(IAlgoFpgaApi api, AlgoSTA80xxParameters parameters, long writePageSize)
        {
            _params = parameters;
            _api = api;

            _timer = new Stopwatch();
            SliceSize = writePageSize;
            acturaldatafilesize = _params.DataFileSize;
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
            get { return "Program"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            uint flags = 0;
            // Both factors are cast to uint before multiplying, so the product wraps at 32 bits
            // instead of being computed as a long.
            uint MemStartAddr = (uint)((uint)slice.SliceOffset * (uint)SliceSize);
            // Flags the slice that reaches or passes the file end. For example, SliceSize 0x1000,
            // offset 3 and length 0x1000 give 0x4000, which sets flag 1 against a 0x3800-byte
            // file. A slice ending exactly at the file size is flagged too, and earlier slices
            // send 0.
            if (((ulong)MemStartAddr + slice.Length >= acturaldatafilesize))
            {
                flags = 0x1;
            }
            Logger.Info("***DUT{0} BeginWrite - SliceLength:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X}, BufferSize:{4:X} ",
                _params.DutId, slice.Length, slice.NumberOfSlices, slice.SliceOffset, slice.Data.Length);
            // The start address, length and end flag go to the DMA write in one call. The transfer
            // is finished by the matching EndWrite call, so the two must be paired.
            MbApiResponse ret = _params.AlgoUartDesignSta80xx.StartWriteBlockDma(MemStartAddr, (uint)slice.Length, flags);
            if (ret.Fail)
            {
                throw new ViperException(ErrorCodes.ProgrammingError, ret.ResponseString);
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Relies on _startOffset from BeginRange, so BeginRange must run before the first
            // EndWrite.
            MbApiResponse ret = _params.AlgoUartDesignSta80xx.WaitBlockDma(_startOffset, (uint)slice.Length);
            if (ret.Fail)
            {
                throw new ViperException(ErrorCodes.ProgrammingError, ret.ResponseString);
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("***DUT{0} BeginRange {1:X4}, SliceIndex={2:X4}, region.SliceSizeBytes={3:X4}",
                _params.DutId, region.Name, startSliceIndex, region.SliceSizeBytes);
            // Byte offset of the range start, cast to uint. For example, index 2 with 0x1000-byte
            // slices gives 0x2000.
            _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
        }

        public void EndRange(int[] rangeCrcs)
        {
            Logger.Info("***DUT{0} EndRange", _params.DutId);
        }

        public void EndRange()
        {
        }
        #endregion

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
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
