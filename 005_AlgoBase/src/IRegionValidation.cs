/*
 * Contract for validating and testing a configuration, reporting errors through a by-reference
 * collection and returning a flag.
 */
using System.Collections.ObjectModel;
using AlbeRo.Viper.DriverInterface.Driver;


namespace AlgoBase
{
    public interface IRegionValidation
    {
        bool Validate(ref Collection<DriverValidationError> errors);
        bool Test(ref Collection<DriverValidationError> errors);
    }

}
