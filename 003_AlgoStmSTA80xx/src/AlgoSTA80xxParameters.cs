using System;
using AlgoUartDesignStmSTA80xx;

namespace AlgoStmSTA80xx
{
    /// <summary>
    /// all algo parameter will pass to here
    /// algo set here, other object can read it
    /// </summary>
    [Serializable]
    public class AlgoSTA80xxParameters
    {
        /// <summary>
        /// Starts as null, so whoever reads it must check that a design object has been assigned.
        /// </summary>
        public AlgoUartDesignSTA80xx AlgoUartDesignSta80xx = null;
  
        /// <summary>
        /// reference to algo object
        /// </summary>
        public AlgoSTA80xx AlgoRef { set; get; } = null;

        public bool IsDebug { set; get; } = false;

        /// <summary>
        /// Defaults to 0, so unless it is set every job acts on the first device slot.
        /// </summary>
        public int DutId { set; get; } = 0;

        public int JobProcess { set; get; } = 0;

        public uint ApCswInitValue { set; get; }

        public uint FlashStartAddress { set; get; }

        /// <summary>
        /// Size of the flash area that starts at FlashStartAddress; both values are in bytes of
        /// target address space.
        /// </summary>
        public uint McuFlashSize { set; get; }

        /// <summary>
        /// expect mcu ID
        /// </summary>
        /// <remarks>
        /// the mcu id selected in MMI GUI
        /// </remarks>
        public uint McuId { set; get; }

        /// <summary>
        /// user setup data file size, include crc value
        /// </summary>
        public uint DataFileSize { set; get; } = 0;

        /// <summary>
        /// user setup data file crc value
        /// </summary>
        /// <remarks>
        /// setup in setup data buffer
        /// </remarks>
        public uint DataFileCRC { set; get; }

        /// <summary>
        /// flash register programming wait time between each transaction
        /// </summary>
        public uint ProgDelay = 20;
    }
}
