/*
 * Holds a boolean status flag plus optional, nullable response text together.
 */
namespace AlgoFoundation
{
    public class MicResponse
    {
        public bool StatusFlag { get; set; }
        public string? ResponseText { get; set; }
    }
}
