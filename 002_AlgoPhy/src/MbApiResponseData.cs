/*
 * Same result fields, plus a byte array of returned data.
 */
namespace AlgoPhy
{
    public class MbApiResponseData
    {
        public bool Fail { get; set; }

        public uint ResponseValue { get; set; }

        public string ResponseString { get; set; }

        public byte[] ResponseData { get; set; }
    }
}
