/*
 * Public fields only, no logic: data and control inputs, compare data and mask, shift length,
 * tristate and clock-disable flags, operation type.
 */
namespace AlgoPhy
{
    public class Seq_FrameData
    {
        public uint DataIn;
        public uint CtrlIn;
        public uint CompData;
        public uint CompMask;
        public uint ShiftLength;
        public bool bTristateClk;
        public bool bTristateDataIn;
        public bool bTristateCtrlIn;
        public bool bDisableClk;
        public uint OperationType;
    }
}
