/*
 * Provides one fixed register address through a static read-only property.
 */
using System;

namespace AlgoStmSTA80xx
{
    public class Stm32FRegisters
    {
        public static UInt32 FLASH_SR
        {
            // Each read returns the same constant, so no instance is needed.
            get { return 0x40023c0C; }
        }
    }
}
