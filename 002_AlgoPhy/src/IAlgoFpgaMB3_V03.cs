/*
 * Declares the Microblaze control selectors and the V03 interface, which adds a DUT id query, DRAM
 * block copies by integer offset, an SPI-mode sequencer setup and the DRAM start address.
 */
namespace AlgoPhy
{
    public enum MBControlE
    {
        Reset = 0,
        skipPowerRelay
    }

    public interface IAlgoFpgaMB3_V03 : IAlgoFpgaMB3, IAlgoFpgaApi
    {
        // Diagnostic interface
        int DutId();

        // DRAM Functions
        void MBWriteDRAM(byte[] buffer, int startAddress);
        byte[] MBReadDRAM(int startAddress, int numBytes);

        // Sequencer Functions
        int Seq_Initialize(int frequency, int SPI_Mode, bool bMSB_First = false ,string DataOutPin = "EX6", string DataInPin = "EX5", string CtrlInPin = "EX9", string ClkPin = "EX17");
        uint MBDramStartAddress();
    }
}
