/*
 * Runs the chip erase step for the STA80xx algorithm. Run logs the step, rejects a parameter set
 * whose data file size is zero, and then asks the UART design object held in the parameters to
 * erase the chip using the data file size and CRC. Any nonzero result from that call becomes an
 * erase error. The constructor only stores its arguments, so the parameters are read when Run is
 * called and must be filled in by then. Validate returns true, and the data and command shell
 * methods return null.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlbeRo.Logger;
using AlbeRo.Viper;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoStmSTA80xx
{
    [Serializable]
    public class AlgoSTA80xxErase : IRun
    {
        #region Fields

        protected static readonly AlbeRo.Logger.FENBENOLogger Logger =
            AlbeRo.Logger.FENBENOLogManager.GetCurrentClassLogger();

        private readonly IAlgoFpgaApi _api;

        private AlgoSTA80xxParameters _params;
        private AlgoSTA80xxData _STA80xxData;

        private bool _enabled = true;


        #endregion

        #region Constructors

        /// <summary>
        /// Stores references only and does not touch the device.
        /// </summary>
        public AlgoSTA80xxErase
        (
            VhdlMB3_V03Api api,
            AlgoSTA80xxParameters param,
            AlgoSTA80xxData STA80xxData
        )
        {
            _enabled = true;
            _api = api;
            _params = param;
            _STA80xxData = STA80xxData;
        }

        #endregion

        #region Implementation of IRun

        public void Run()
        {
            Logger.Info(" *** STA80xx - Erase");

            // A size of zero means no data file was chosen. This check runs before the erase
            // because EraseChip receives this size.
            if (_params.DataFileSize == 0)
            {
                throw new ViperException(ErrorCodes.AlgoNoDataFileSelectedToTest,
                    "Must select a data file for the Erase Operation!");
            }


            var result =
                _params.AlgoUartDesignSta80xx.EraseChip(_params.DataFileSize, _params.DataFileCRC);

            // Zero from EraseChip means success, and any other value raises the error.
            if (result != 0)
            {
                throw new ViperException(ErrorCodes.EraseError,
                    "Erase error.");
            }
        }

        #endregion

        #region Implementation of IDriver

        public bool Validate ( Collection<DriverValidationError> errors )
        {
            return true;
        }

        public bool Optional => false;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => $"Chip Erase";

        public bool ModifiesDevice => true;

        /// <summary>
        /// This property has no setter and nothing assigns it, so it stays false.
        /// </summary>
        public bool RunSerial { get; }

        public virtual bool Test(Collection<DriverValidationError> errors)

        {
            return false;
        }

        #endregion

        #region Implementation of IDataOperation

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        #endregion

        #region Implementation of IXmlSerializable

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
