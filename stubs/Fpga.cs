// Stand-in for the host SDK's FPGA register access: the register interface and the register names.
namespace AlbeRo.Viper.Fpga
{
    public interface IRegister
    {
        uint Read();
        void Write(uint value);
    }

    /// <summary>
    /// Register indices of the MicroBlaze design, for IHardware.GetRegister.
    /// </summary>
    public static class Register
    {
        public const int MBCCtrlReg0 = 0;
        public const int BRAMAddr1 = 1;
        public const int BRAMData2 = 2;
        public const int slvReg3 = 3;
        public const int slvReg4 = 4;
        public const int slvReg5 = 5;
        public const int SwdCtrlReg6 = 6;
        public const int SwdStatusReg7 = 7;
        public const int SwdwriteDataReg8 = 8;
        public const int SwdreadDataReg9 = 9;
        public const int GPIO_inReg15 = 15;
        public const int GPIO_triReg16 = 16;
        public const int GPIO_outReg17 = 17;
        public const int RegUartTHR = 24;
        public const int RegUartIER = 25;
        public const int RegUartFCR = 26;
        public const int RegUartLCR = 27;
        public const int RegUartMCR = 28;
        public const int RegUartLSR = 29;
        public const int RegUartMSR = 30;
        public const int RegUartSCR = 31;
    }
}
