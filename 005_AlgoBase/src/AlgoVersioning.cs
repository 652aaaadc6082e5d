using AlbeRo.Viper.DriverInterface.Driver;

namespace AlgoBase
{
    /// <summary>
    /// Algo versioning - names the FPGA design the algo runs on
    /// </summary>
    public class AlgoVersioning : IDriverVersioning
    {
        public AlgoVersioning(string fpgaId)
        {
            FpgaId = fpgaId;
        }

        public string FpgaId { get; }
    }
}
