using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoPhy;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.DataInterface;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlgoStmSTA80xx
{
    /// <summary>
    /// Powers the device with Vio first and Vcc second, then raises EX10 once both supplies have
    /// settled.
    /// </summary>
    [Serializable]
    public class AlgoSTA80xxPowerUp : IRun
    {
        #region IRun Members
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
        private readonly VhdlMB3_V03Api _api;
        private bool _enabled=true;

        private AlgoSTA80xxParameters _parameters;

        /// <summary>
        /// Both voltages default to 3.3 in the constructor. Set them before Run to use other
        /// levels.
        /// </summary>
        public float VccVoltage { get; set; }

        public float VioVoltage { get; set; }

        public AlgoSTA80xxPowerUp(VhdlMB3_V03Api api, AlgoSTA80xxParameters parameter)
        {
            VccVoltage = 3.3f;
            VioVoltage = 3.3f;
            _api = api;
            _parameters = parameter;
        }

        public void Run()
        {
            Logger.Info(" *** STA80xx - PowerUp");
            _api.MBControl(MBControlE.skipPowerRelay, true);
            // EX10 is held low while the supplies come up and goes high only after both have had
            // 100 ms to settle. EX1 (high) and EX2 (low) are set before power arrives, so their
            // levels are already fixed when it does.
            _api.SetPin("EX10", false);
            _api.SetPin("EX1", true);
            _api.SetPin("EX2", false);
            _api.VioPowerUp(VioVoltage);
            Thread.Sleep(100);
            // Vcc follows Vio. AlgoSTA80xxPowerDown switches them off in the opposite order.
            _api.VccPowerUp(VccVoltage);
            Thread.Sleep(100);
            _api.SetPin("EX10", true);
            Thread.Sleep(100);
           _api.ReadPin("EX1");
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
                return "Power Up";
            }
        }

        /// <summary>
        /// Returns true if this operation has the possibility of changing the state of 
        /// the device.
        /// </summary>
        /// 
        public bool ModifiesDevice
        {
            get { return true; }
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
