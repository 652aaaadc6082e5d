using System;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoUartDesignStmSTA80xx;

namespace AlgoStmSTA80xx
{
    /// <summary>
    /// STA80xx algorithm: programs the chip's flash through its UART bootloader, driven by the
    /// MicroBlaze UART design on the MB_3_V03 FPGA interface.
    /// </summary>
    [Serializable]
    public class AlgoSTA80xx : BaseAlgo
    {
        /// <summary>
        /// Parameters shared by all operations of this algorithm
        /// </summary>
        public AlgoSTA80xxParameters Parameters { get; set; }

        public AlgoSTA80xx()
        {
            AlgoVersioning = new AlgoVersioning("MB_3_V03");
            Manufacturer = ManufacturerList.Stm;
            DeviceMenuName = "STA80xx";
            PartNamesString = "STA80xx";
            PageSize = 0x1000;

            // The erase hands the data file's size and CRC to the bootloader, so it runs before
            // programming.
            JobBceProcessEnum = JobBceProcess.BlankCheckErase;

            Parameters = new AlgoSTA80xxParameters { AlgoRef = this, McuFlashSize = 0x100000 };
        }

        public override void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData)
        {
            base.InitDut(dutHardware, control, dut, dutData);
            Parameters.DutId = DutId;

            var api = (VhdlMB3_V03Api)FpgaApi;
            Parameters.AlgoUartDesignSta80xx = new AlgoUartDesignSTA80xx(api);
            var sta80xxData = new AlgoSTA80xxData(api, Parameters);

            PowerUp = new AlgoSTA80xxPowerUp(api, Parameters);
            PreRegionOperations.Add(new AlgoSTA80xxIdCheck(api, Parameters, sta80xxData));
            EraseOperation = new AlgoSTA80xxErase(api, Parameters, sta80xxData);
            User = new MemoryRegionV3("User", Parameters.McuFlashSize, PageSize)
            {
                Program = new AlgoSTA80xxWrite(api, Parameters, PageSize),
                Verify = new AlgoSTA80xxVerify(api, Parameters, PageSize),
                Read = new AlgoSTA80xxRead(api, Parameters, PageSize, Parameters.FlashStartAddress),
                BlankCheck = new AlgoStm32FxBlankCheck(api, Parameters, PageSize)
            };
            MemoryRegions.Add(User);
            PowerDown = new AlgoSTA80xxPowerDown(api, Parameters);
        }
    }
}
