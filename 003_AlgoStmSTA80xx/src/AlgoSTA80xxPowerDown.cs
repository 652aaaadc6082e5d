using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoPhy;
using AlbeRo.Viper.DriverInterface.DataInterface;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlgoStmSTA80xx
{
    /// <summary>
    /// Removes power from the device: EX1 and EX2 go low, then Vcc, then Vio.
    /// </summary>
    [Serializable]
    public class AlgoSTA80xxPowerDown : IRun
    {
        #region IRun Members

        private readonly VhdlMB3_V03Api _api;
        private bool _enabled;
        private AlgoSTA80xxParameters _parameters;

        public bool DeviceProgrammingSuccessful { get; set; }

        public AlgoSTA80xxPowerDown(VhdlMB3_V03Api api, AlgoSTA80xxParameters parameter)
        {
            _api = api;
            _enabled = true;
            _parameters = parameter;
        }

        public void Run()
        {
            // This is the reverse of AlgoSTA80xxPowerUp, which raises Vio before Vcc. Keep the
            // pins going low before either supply is switched off.
            _api.SetPin("EX1", false);
            _api.SetPin("EX2", false);
            // A 50 ms pause follows each step. If the delays are changed, keep the order of the
            // steps.
            Thread.Sleep(50);
            _api.VccPowerDown();
            Thread.Sleep(50);
            _api.VioPowerDown();
            Thread.Sleep(50);
        }

        #endregion

        #region IBase Members

        /// <summary>
        ///  Implement the specific validation logic for the interface.
        /// </summary>
        /// <param name="errors">out parameter containing the error list.</param>
        /// <returns>True if validation passes; false otherwise.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        /// <summary>
        /// Optionality of this operation.
        /// Boolean value Optional indicating if this operation is required or optional.
        /// The Driver implements this interface and returns true if the operation is optional, false if it's required for programming.
        /// Execution of a workflow will fail if a required operation fails.  Operation failure will not abort a workflow if the operation is optional.
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Defines if this driver is required for this programming operation
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value;}
        }


        /// <summary>
        /// Returns descriptive string about this interface.
        /// </summary>
        public string Name
        {
            get
            {
                return "Power Down";
            }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        #endregion

        #region IBase Members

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

        #endregion
    }
}
