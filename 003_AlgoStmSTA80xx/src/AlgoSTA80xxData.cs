/*
 * Runs the MicroBlaze bring-up in a fixed order: load the UART design's byte code, run the
 * start-up handshake over its data, status and command mailbox registers, set up the interface,
 * and only then configure the FPGA UART as 8N1 on pins EX1 and EX6.
 */
using System;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoUartDesignStmSTA80xx;
using ViperExceptions;

namespace AlgoStmSTA80xx
{
    /// <summary>
    /// Brings up the MicroBlaze with the UART design's byte code and sets up the UART link to the
    /// chip at 115200 baud.
    /// </summary>
    [Serializable]
    public class AlgoSTA80xxData
    {
        private readonly VhdlMB3_V03Api _api;
        private readonly AlgoSTA80xxParameters _params;

        public AlgoSTA80xxData(VhdlMB3_V03Api api, AlgoSTA80xxParameters param)
        {
            _api = api;
            _params = param;
        }

        public void SetUpMicroBlaze()
        {
            MicroBlazeHandler.LoadByteCode(_params.AlgoUartDesignSta80xx, _api);
            MicroBlazeHandler.HandshakeWithMbCodeAtStartup(AlgoUartDesignSTA80xx.MbRegister.MB_DATA,
                AlgoUartDesignSTA80xx.MbRegister.MB_STATUS_WORD, AlgoUartDesignSTA80xx.MbRegister.MB_COMMAND_WORD, _api);
            // A true result from SetupInterface counts as failure and aborts the bring-up before
            // the UART is configured.
            if (_params.AlgoUartDesignSta80xx.SetupInterface(false))
            {
                throw new ViperException(ErrorCodes.AlgorithmFpgaInterfaceError, "MB - Setup interface failed.");
            }

            _api.UART_Setup(115200, (uint)UART_DATA_FORMAT.UART_8N1, "EX1", "EX6");
        }
    }
}
