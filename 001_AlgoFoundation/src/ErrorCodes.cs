/*
 * Lists the error codes a ViperException carries; values count up from Undefined at zero, so
 * inserting a member renumbers every later one.
 */
namespace AlgoFoundation
{
    /// <summary>
    /// Error codes carried by a ViperException.
    /// </summary>
    public enum ErrorCodes
    {
        Undefined = 0,
        NOTSET,
        InvalidPinName,
        ExecutionFailed,
        AlgorithmFpgaInterfaceError,
        AlgoSignalTestFailed,
        AlgoNoDataFileSelectedToTest,
        JtagIdError,
        ProgrammingError,
        VerifyError,
        ReadError,
        EraseError
    }
}
