using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using AlbeRo.Logger;
using AlbeRo.Viper;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoPhy;

namespace AlgoStmSTA80xx
{
    /// <summary>
    /// Blank-check operation. It supplies a fixed erased-flash pattern that each page is compared
    /// against, and it reports that it never modifies the device.
    /// </summary>
    [Serializable]
    public class AlgoStm32FxBlankCheck : IRepeatDataV3

    {
        #region Enumerators

        #endregion

        #region Fields

        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        private AlgoSTA80xxParameters _parms;
        private long _pageSize;
        private uint _startOffset;

        private IAlgoFpgaApi _api;

        private byte[] buffer;

        private bool enabled = true;

        #endregion

        #region Constructors

        public AlgoStm32FxBlankCheck(IAlgoFpgaApi api, AlgoSTA80xxParameters parameters, long pageSize)

        {
            _parms = parameters;
            _api = api;
            enabled = true;
            _pageSize = pageSize;
            // The pattern is always 1 KB whatever the page size. RepeatLength reports the same
            // 1024, so the buffer size and that value must change together.
            buffer = new byte[1024];

            // Sets every byte to 0xFF, the erased value, so a page compares equal only when it is
            // fully blank.
            var index = 0;
            foreach (var unused in buffer)
            {
                buffer[index] = 0xFF;
                index++;
            }
        }

        #endregion

        #region Implementation of IOperation

        public bool Optional
        {

            get { return true; }

        }

        public bool Enabled
        {
            get => enabled;
            set => enabled = value;
        }

        #endregion

        #region Implementation of IRepeatData

        public string Name => $"BlankCheck";

        public bool ModifiesDevice => false;

        /// <summary>
        /// Each slice is one flash page, with the size taken from the constructor.
        /// </summary>
        public long SliceSize => _pageSize;

        /// <summary>
        /// The setter discards its value, so the reported length always stays matched to the 1 KB
        /// buffer.
        /// </summary>
        public long RepeatLength
        {
            get => 1024;
            set { }
        }

        /// <summary>
        /// Returns the internal buffer itself rather than a copy. Writes to the returned array
        /// change the pattern for every later comparison.
        /// </summary>
        public byte[] RepeatData
        {
            get => buffer;
            set { }
        }

        #region Slice Operation Methods

        /// <summary>
        /// Called before a single flash page is written.
        /// </summary>
        /// <param name="slice">The flash page which is about to be written.</param>
        public void BeginWrite(IMultiSlice slice)
        {
        }

        /// <summary>
        /// Called after writing has completed (may also be skipped if data is the
        /// same).
        /// </summary>
        /// <param name="slice">The flash page which was written.</param>
        public void EndWrite(IMultiSlice slice)
        {
        }

        #endregion

        /// <summary>
        /// Called when we are starting the write process for a specified flash
        /// region. At this point we don't know the actual flash data.
        /// </summary>
        /// <param name="region"></param>
        /// <param name="startSliceIndex"></param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void EndRange(int[] rangeCrc)
        {
        }

        #endregion

        #region Implementation of IDriver

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region Implementation of INotifyPropertyChanged

        #endregion

        #region Implementation of IDataOperation

        #endregion

        #region Implementation of IXmlSerializable

        #endregion

        #region Public Serialization Methods

        #endregion

        #region Command shell work !

        public string Get(string msg)

        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        #endregion
    }
}
