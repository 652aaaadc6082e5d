/*
 * Drives a program running behind the injected api through a block of shared registers. Each
 * operation writes its parameters into the word offsets in MbRegister, writes a code from
 * MbCommands into the command word, and then polls the status word until it reads 0 or a fixed
 * number of reads runs out. Most methods wait inside themselves. StartWriteBlockDma and
 * StartVerifyBlockDma only issue the command and leave the waiting to WaitBlockDma. ReadBlockDma
 * also starts a host-side DMA transfer into the caller's buffer. GetByteCode hands out the program
 * image that is embedded as a resource.
 */
using AlgoPhy;
using AlbeRo.Logger;
using System.Threading;
using AlgoBase;
using System;
using AlgoUartDesignStmSTA80xx.Properties;

namespace AlgoUartDesignStmSTA80xx;

public class AlgoUartDesignSTA80xx : IMicroBlaze 
{
    protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

    /// <summary>
    /// All register reads and writes go through this instance, and the class keeps no other state,
    /// so the register contents are the only state shared between calls.
    /// </summary>
    private readonly VhdlMB3_V03Api _api;

    public AlgoUartDesignSTA80xx(VhdlMB3_V03Api api)
    {
        this._api = api;
    }

    public byte[] GetByteCode()
    {
        byte[] resource = Resources.SdkUartDesignSTA80xx; 
        // The length is logged in hex, so a 4096-byte image logs as 1000.
        Logger.Info("GetByteCode: MBProgram has len:{0:X} ", resource.Length);
        return resource;
    }

    /// <summary>
    /// Byte offsets of 32-bit words in the register block, 4 apart, from the status word at 0 to
    /// MB_COMMAND_DELAY at 0x64; these are the addresses given to MBReadMemory and MBWriteMemory.
    /// </summary>
    public class MbRegister
    {
        public const uint MB_STATUS_WORD = 0;
        public const uint MB_COMMAND_WORD = 4;
        public const uint MB_DATA_LENGTH = 8;
        public const uint MB_ADDRESS = 12;
        public const uint MB_DATA = 0x10;

        public const uint MB_SPEED_PARAM = 0x14;
        public const uint MB_PARAM_A = 0x18;
        public const uint MB_PARAM_B = 0x1c;
        public const uint MB_PARAM_C = 0x20;
        public const uint MB_PARAM_D = 0x24;
        public const uint MB_PARAM_E = 0x28;
        public const uint MB_PARAM_F = 0x2c;

        public const uint MB_DATA_ONE = 0x30;
        public const uint MB_DATA_TWO = 0x34;

        public const uint MB_INTERFACE_CMD_LENGTH = 0x38;
        public const uint MB_INTERFACE_DATA_LENGTH = 0x3c;
        public const uint MB_INTERFACE_DATA_MSB_FIRST = 0x40;

        public const uint MB_READ_CMD = 0x44;
        public const uint MB_LOAD_CMD = 0x48;
        public const uint MB_PROGRAM_CMD = 0x4c;
        public const uint MB_ADDRESS_INC_CMD = 0x50;
        public const uint MB_ADDRESS_RESET_CMD = 0x54;
        public const uint MB_PAGE_SIZE = 0x58;
        public const uint MB_DATA_MASK = 0x5c;

        public const uint MB_PROGRAMMING_DELAY = 0x60;
        public const uint MB_COMMAND_DELAY = 0x64;

        public const uint HS_CODE1 = 0x120055AA;
        public const uint HS_CODE2 = 0x6700AA55;
    }

    /// <summary>
    /// Codes written to MB_COMMAND_WORD to start an operation.
    /// </summary>
    public class MbCommands
    {
        public const uint INIT               = 0x01;
        public const uint READ_DMA            = 0x10;
        public const uint WRITE_DMA           = 0x11;
        public const uint VERIFY_DMA          = 0x12;
        public const uint READ_FLASH_IDENTIFIER = 0x20;
        public const uint CHECK_HOST_READY = 0x21;
        public const uint BOOTLOADER_INIT = 0x22;
        public const uint CHECK_DEVICE_READY = 0x23;
        public const uint ERASE_CHIP          = 0x30;
        public const uint IDCODE_RD           = 0x50;
        public const uint ENTER_DEBUG_MODE    = 0x55;
    }

    /// <summary>
    /// Waits in two phases. First it reads the command word until it is 0, up to timeout reads with
    /// a 1 ms sleep between them, and returns the nonzero command word at once if it never clears.
    /// Then it makes up to 1000 reads of the status word and stops on 0 or 1. With timeout 0 or
    /// less the first loop never runs and the initial 1 is returned without any read.
    /// </summary>
    public uint WaitCommandExecution(int timeout = 100)
    {
        uint statusCode = 1;

        for (int i = 0; i < timeout; i++)
        {
            statusCode = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD);
            if (statusCode == 0)
                break;
            Thread.Sleep(1);
        }

        if (statusCode != 0)
        {
            return statusCode;
        }

        for (int i = 0; i < 1000; i++)
        {
            statusCode = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);

            if (statusCode == 0 || statusCode == 1) //  idle or done
                break;
            Thread.Sleep(1);
        }
        return statusCode;

    }

    public bool SetupInterface(bool dataMsbFirst)
    {
        // true maps to 1 and false to 0.
        uint msbfirstData = dataMsbFirst ? (uint)1 : 0;

        _api.MBWriteMemory(msbfirstData, MbRegister.MB_INTERFACE_DATA_MSB_FIRST);
        _api.MBWriteMemory(0, MbRegister.MB_COMMAND_DELAY);
        _api.MBWriteMemory(MbCommands.INIT, MbRegister.MB_COMMAND_WORD);
        // The loop below overwrites this result, so only that loop's last status read decides the
        // return value.
        uint statusWord = WaitCommandExecution(100);

        for (int i = 0; i < 1000; i++)
        {
            statusWord = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
            if (statusWord == 0)
                break;
            Thread.Sleep(1);
        }

        Logger.Info("Serial --- Init Interface - Status:{0:X} ", statusWord);
        // Returns true while the status is still nonzero after 1000 polls, and false once it has
        // read 0.
        return statusWord != 0;
    }
    
    
    
    
    
    /// <summary>
    /// Polls up to 100 times for status 0, then reads MB_DATA_ONE whether or not that happened, so
    /// on a time-out the value is whatever that register holds.
    /// </summary>
    public uint GetFlashIdentify()
    {
        uint statusWord = 0;
        _api.MBWriteMemory(MbCommands.READ_FLASH_IDENTIFIER, MbRegister.MB_COMMAND_WORD);
        for (int i = 0; i < 100; i++)
        {
            uint statusCode = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
            if (statusCode == 0)
                break;
            Thread.Sleep(1);
        }

        statusWord = _api.MBReadMemory(MbRegister.MB_DATA_ONE);

        return statusWord;
    }
    
    
    /// <summary>
    /// Same issue-and-poll pattern with up to 5000 reads about 1 ms apart; returns 0 on completion,
    /// otherwise the last nonzero status.
    /// </summary>
    public uint Host_Is_Ready()
    {
        uint statusWord = 0;
        _api.MBWriteMemory(MbCommands.CHECK_HOST_READY, MbRegister.MB_COMMAND_WORD);
        for (int i = 0; i < 5000; i++)
        {
            statusWord = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
            if (statusWord == 0)
                break;
            Thread.Sleep(1);
        }
        return statusWord;
    }

    /// <summary>
    /// Same pattern, with a cap of 6000 polls.
    /// </summary>
    public uint Bootloader_Init()
    {
        uint statusWord = 0;
        _api.MBWriteMemory(MbCommands.BOOTLOADER_INIT, MbRegister.MB_COMMAND_WORD);
        for (uint i = 0; i < 6000; i++)
        {
            statusWord = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
            if (statusWord == 0)
                break;
            Thread.Sleep(1);
        }
        return statusWord;
    }
    
    /// <summary>
    /// Same pattern, with a cap of 100 polls.
    /// </summary>
    public uint Device_Is_Ready()
    {
        uint statusWord = 0;
        _api.MBWriteMemory(MbCommands.CHECK_DEVICE_READY, MbRegister.MB_COMMAND_WORD);
        for (int i = 0; i < 100; i++)
        {
            statusWord = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
            if (statusWord == 0)
                break;
            Thread.Sleep(1);
        }
        return statusWord;
    }

    /// <summary>
    /// Puts the file size in PARAM_A and its CRC in PARAM_B before the command, and allows the
    /// longest wait of this class, 20000 polls.
    /// </summary>
    public uint EraseChip(uint datafileSize,uint datafileCrc)
    {
        uint statusWord = 0;
        _api.MBWriteMemory(datafileSize, MbRegister.MB_PARAM_A);
        _api.MBWriteMemory(datafileCrc, MbRegister.MB_PARAM_B);
        _api.MBWriteMemory(MbCommands.ERASE_CHIP, MbRegister.MB_COMMAND_WORD);
        for (int i = 0; i < 20000; i++)
        {
            statusWord = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
            if (statusWord == 0)
                break;
            Thread.Sleep(1);
        }

        return statusWord;
    }

    /// <summary>
    /// Clears DATA_ONE, DATA_TWO, PARAM_E and PARAM_F, the words that WaitBlockDma reports on
    /// failure. It then sets the address, length, size and CRC, issues READ_DMA, and only after
    /// that starts the host-side transfer into data.
    /// </summary>
    public MbApiResponse ReadBlockDma(uint startAddress, int length, byte[] data, uint datafileSize,uint datafileCrc)
    {
        uint statusWord = 0;

        MbApiResponse response = new MbApiResponse
        { Fail = false, ResponseString = "Read operation in progress" };
        _api.MBWriteMemory(0, MbRegister.MB_DATA_ONE);
        _api.MBWriteMemory(0, MbRegister.MB_DATA_TWO);
        _api.MBWriteMemory(0, MbRegister.MB_PARAM_E);
        _api.MBWriteMemory(0, MbRegister.MB_PARAM_F);
        _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
        // A negative length wraps in this cast, so -1 becomes 0xFFFFFFFF.
        _api.MBWriteMemory((uint)(length), MbRegister.MB_DATA_LENGTH);
        _api.MBWriteMemory(datafileSize, MbRegister.MB_PARAM_A);
        _api.MBWriteMemory(datafileCrc, MbRegister.MB_PARAM_B);
        _api.MBWriteMemory(MbCommands.READ_DMA, MbRegister.MB_COMMAND_WORD);
        _api.StartReadDmaTransfer(data, length);

        // Unlike the other polls, this loop neither sleeps nor stops logging, so its limit is
        // 10000 reads rather than a time span.
        for (int i = 0; i < 10000; i++)
        {
            statusWord = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
            Logger.Info(" Read Block w Dma - Status Value: {0:X8} ", statusWord);

            if (statusWord == 0)
            {
                response.ResponseString = "pass";
                response.Fail = false;
                break;
            }
        }

        if (statusWord != 0)
        {
            // Only the last status word goes into the failure text.
            response.ResponseString = $"Read Fail - Value:0x{statusWord:X}";
            response.Fail = true;
        }

        return response;

    }
    
    
    
    
    /// <summary>
    /// Issues WRITE_DMA and returns at once with Fail false; the outcome is only known by polling
    /// the status word, as WaitBlockDma does. Only DATA_ONE is cleared here, so the other words
    /// WaitBlockDma reports may still hold values from an earlier operation.
    /// </summary>
    public MbApiResponse StartWriteBlockDma(uint startAddress, uint length, uint lastblock)
    {
        MbApiResponse response = new MbApiResponse
        { Fail = false, ResponseString = "Program operation in progress" };
        _api.MBWriteMemory(0, MbRegister.MB_DATA_ONE);
        _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
        _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
        // lastblock goes into PARAM_A, the word that holds the file size for read and verify.
        _api.MBWriteMemory(lastblock, MbRegister.MB_PARAM_A);
        _api.MBWriteMemory(MbCommands.WRITE_DMA, MbRegister.MB_COMMAND_WORD);
        return response;

    }

    /// <summary>
    /// Same register set-up as ReadBlockDma, but with VERIFY_DMA and no host-side transfer; it
    /// returns at once and leaves the wait to WaitBlockDma.
    /// </summary>
    public MbApiResponse StartVerifyBlockDma(uint startAddress, uint length,uint datafileSize,uint datafileCrc)
    {
        MbApiResponse response = new MbApiResponse
            { Fail = false, ResponseString = "Verify operation in progress" };
        _api.MBWriteMemory(0, MbRegister.MB_DATA_ONE);
        _api.MBWriteMemory(0, MbRegister.MB_DATA_TWO);
        _api.MBWriteMemory(0, MbRegister.MB_PARAM_E);
        _api.MBWriteMemory(0, MbRegister.MB_PARAM_F);
        _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
        _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
        _api.MBWriteMemory(datafileSize, MbRegister.MB_PARAM_A);
        _api.MBWriteMemory(datafileCrc, MbRegister.MB_PARAM_B);
        _api.MBWriteMemory(MbCommands.VERIFY_DMA, MbRegister.MB_COMMAND_WORD);
        return response;

    }
    
    
    /// <summary>
    /// Starts from a failed response, so only a status of 0 within 10000 polls, each followed by a
    /// 1 ms sleep, turns it into pass.
    /// </summary>
    public MbApiResponse WaitBlockDma(uint startAddress, uint length)
    {
        uint statusWord = 0;
        MbApiResponse response = new MbApiResponse
            { Fail = true, ResponseString = "DMA Operation in Progress" };

        for (int i = 0; i < 10000; i++)
        {
            statusWord = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
            if (statusWord == 0)
            {
                response.ResponseString = "pass";
                response.Fail = false;
                break;
            }
            Thread.Sleep(1);
        }

        // On a time-out it reads the diagnostic words and writes them with the status into the
        // failure text, all as 8-digit hex.
        if (statusWord != 0)
        {
            uint Rx =_api.MBReadMemory(MbRegister.MB_DATA_ONE);
            uint addr = _api.MBReadMemory(MbRegister.MB_DATA_TWO);
            uint dmaData= _api.MBReadMemory(MbRegister.MB_PARAM_F);
            uint rcvdBytes= _api.MBReadMemory(MbRegister.MB_PARAM_E);
            response.ResponseString = $" WaitBlockDMA Failed: Rx {Rx:X8}, addr: {addr:X8}, dmaData: {dmaData:X8}, rcvdBytes: {rcvdBytes:X8}, status: {statusWord:X8} ";
            response.Fail = true;
        }
        return response;

    }
    
}
