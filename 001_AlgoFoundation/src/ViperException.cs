using System;
using AlgoFoundation;

namespace ViperExceptions
{
    /// <summary>
    /// An algorithm failure with its error code.
    /// </summary>
    [Serializable]
    public class ViperException : Exception
    {
        public ErrorCodes ErrorCode { get; }

        public ViperException(ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
