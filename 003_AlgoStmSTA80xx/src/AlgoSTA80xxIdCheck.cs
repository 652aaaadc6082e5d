using System;
using System.Collections.ObjectModel;
using AlgoPhy;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.DataInterface;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace AlgoStmSTA80xx
{
    /// <summary>
    /// Confirms the chip's identity, then starts its bootloader over the UART link. Every step must
    /// succeed in order; any failure throws a ViperException with JtagIdError.
    /// </summary>
    [Serializable]
    public class AlgoSTA80xxIdCheck: IRun
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
        #region IRun Members

        private readonly VhdlMB3_V03Api _api;
        private bool _enabled;
        private AlgoSTA80xxParameters _params;
        private AlgoSTA80xxData _STA80xxData;

        public AlgoSTA80xxIdCheck(VhdlMB3_V03Api api, AlgoSTA80xxParameters param, AlgoSTA80xxData STA80xxData)
        {
            _enabled = true;
            _api = api;
            _params = param;
            _STA80xxData = STA80xxData;
        }

        public void Run()
        {
            Logger.Info(" ***STA80xx - IDCheck");
            uint APIRet = 0;
            uint McuID = 0;
            byte[] TestByte = new byte[1];
            byte _ACK = 0xCC;
            _STA80xxData.SetUpMicroBlaze();

            // Polls the identity up to 100 times with no delay between attempts and stops at the
            // first match, so the time spent depends on GetFlashIdentify.
            for (int i = 0; i< 100; i++)
            {
                McuID = _params.AlgoUartDesignSta80xx.GetFlashIdentify();
                if(McuID == _params.McuId)
                {
                    Logger.Info("Flash ID from device {0:X8}", McuID);
                    break;
                }
            }

            // McuID holds the last value read, so a mismatch here means all 100 attempts failed.
            if(McuID != _params.McuId)
            {
                throw new ViperException(ErrorCodes.JtagIdError, "IDCheck error.");
            }

            // Each command is answered by one ACK byte (0xCC). The read waits up to 1000 in
            // UART_Read's timeout units.
            byte[] cmd_71 = new byte[1] { 0x71 };
            _api.UART_Write(cmd_71, 1);
            _api.UART_Read(TestByte, 1, 1000);
            if (TestByte[0] != _ACK) throw new ViperException(ErrorCodes.JtagIdError, "send cmd 0x71 can't get ACK.");

            byte[] set_921600_baud = new byte[4] { 0x00, 0x10, 0x0E, 0x00 };
            _api.UART_Write(set_921600_baud, 4);
            _api.UART_Read(TestByte, 1, 1000);
            if (TestByte[0] != _ACK) throw new ViperException(ErrorCodes.JtagIdError, "set baud rate 921600 can't get ACK.");
            // The host switches to 921600 only after the ACK, because the chip sends that ACK at
            // the old rate. All later traffic runs at 921600.
            _api.UART_Setup(921600, (uint)UART_DATA_FORMAT.UART_8N1, "EX1", "EX6");

            byte[] cmd_38 = new byte[1] { 0x38 };
            _api.UART_Write(cmd_38, 1);
            _api.UART_Read(TestByte, 1, 1000);
            if (TestByte[0] != _ACK) throw new ViperException(ErrorCodes.JtagIdError, "send 0x38 can't get ACK.");

            // These three handshakes run in this order, and each must return 0; any nonzero result
            // aborts.
            APIRet = _params.AlgoUartDesignSta80xx.Host_Is_Ready();
            if (APIRet != 0)
            {
                throw new ViperException(ErrorCodes.JtagIdError, "Host is not Ready.");
            }

            APIRet = _params.AlgoUartDesignSta80xx.Bootloader_Init();
            if (APIRet != 0)
            {
                throw new ViperException(ErrorCodes.JtagIdError, "Bootloader Init failed.");
            }

            APIRet = _params.AlgoUartDesignSta80xx.Device_Is_Ready();
            if (APIRet != 0)
            {
                throw new ViperException(ErrorCodes.JtagIdError, "Device_Is_Ready failed.");
            }

            return;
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
                return "ID Check";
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
