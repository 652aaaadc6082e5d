using AlbeRo.Viper.DriverInterface.Driver;

namespace AlgoBase
{
    /// <summary>
    /// Algo performance parameters
    /// </summary>
    public class AlgoPerformance : IDriverPerformance
    {
    }
}
