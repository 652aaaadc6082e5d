/*
 * Holds a command result: fail flag, numeric value and text.
 */
namespace AlgoPhy
{
    public class MbApiResponse
    {
        public bool Fail { get; set; }

        public uint ResponseValue { get; set; }

        public string ResponseString { get; set; }
    }
}
