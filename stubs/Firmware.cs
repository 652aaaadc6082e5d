// Stand-in for the MicroBlaze firmware of the STA80xx UART design (its byte code is only a
// placeholder here): it starts when the reset bit is released over a known start code, answers
// the start-up handshake and acts on each command word at once, talking to the chip's bootloader.
using System;
using System.IO.Hashing;
using System.Linq;

namespace Stubs
{
    public partial class Board
    {
        // BRAM byte offsets of the firmware's mailbox
        private const uint StatusWord = 0x00, CommandWord = 0x04, DataLength = 0x08, Address = 0x0C,
            ParamA = 0x18, ParamB = 0x1C, DataOne = 0x30, DataTwo = 0x34;

        private const uint Done = 0, Busy = 2, NoAnswer = 3, OutOfRange = 4, CrcMismatch = 5, Mismatch = 6, UnknownCommand = 7;

        private bool _running;
        private uint _pendingCommand;
        private uint _imageSize, _imageCrc;

        private uint Mailbox(uint offset) => _bram[offset / 4];

        private void SetMailbox(uint offset, uint value) => _bram[offset / 4] = value;

        private void StartFirmware()
        {
            _running = _bram[0] == 0xB0000000 || BitConverter.ToUInt32(Dram, 0) == 0xB0003E00;
            if (_running) SetMailbox(StatusWord, 0x120055AA);
        }

        private void Execute(uint command)
        {
            SetMailbox(CommandWord, 0);
            _pendingCommand = 0;
            uint status = Done;
            switch (command)
            {
                case 0x0F: // start-up handshake
                    status = 0x6700AA55;
                    break;
                case 0x00: // end of the handshake
                case 0x01: // INIT
                    break;
                case 0x20: // READ_FLASH_IDENTIFIER
                    if (ChipAnswers) SetMailbox(DataOne, Chip.Id);
                    else status = NoAnswer;
                    break;
                case 0x21: // CHECK_HOST_READY
                case 0x22: // BOOTLOADER_INIT
                case 0x23: // CHECK_DEVICE_READY
                    status = BootloaderAnswers ? Done : NoAnswer;
                    break;
                case 0x30: // ERASE_CHIP
                    if (!BootloaderAnswers) status = NoAnswer;
                    else
                    {
                        Array.Fill(Chip.Flash, (byte)0xFF);
                        _imageSize = Mailbox(ParamA);
                        _imageCrc = Mailbox(ParamB);
                    }
                    break;
                case 0x10: // READ_DMA
                    status = FlashCheck();
                    if (status == Done) QueueForHost(Chip.Flash.Skip((int)Mailbox(Address)).Take((int)Mailbox(DataLength)).ToArray());
                    break;
                case 0x11: // WRITE_DMA
                case 0x12: // VERIFY_DMA
                    status = FlashCheck();
                    if (status == Done)
                    {
                        _pendingCommand = command;
                        status = Busy;
                    }
                    break;
                default:
                    status = UnknownCommand;
                    break;
            }
            SetMailbox(StatusWord, status);
        }

        private bool BootloaderAnswers => ChipAnswers && Chip.BootloaderReady;

        private uint FlashCheck()
        {
            if (!BootloaderAnswers) return NoAnswer;
            return (ulong)Mailbox(Address) + Mailbox(DataLength) > (ulong)Chip.Flash.Length ? OutOfRange : Done;
        }

        /// <summary>
        /// The host's DMA push of a slice's data, which a waiting WRITE_DMA or VERIFY_DMA takes.
        /// </summary>
        public void PushFromHost(byte[] data)
        {
            if (_pendingCommand == 0) return;
            int address = (int)Mailbox(Address);
            int length = Math.Min((int)Mailbox(DataLength), data.Length);
            uint status = Done;
            if (_pendingCommand == 0x11)
            {
                Array.Copy(data, 0, Chip.Flash, address, length);
                bool lastBlock = (Mailbox(ParamA) & 1) != 0;
                if (lastBlock && Crc32.HashToUInt32(Chip.Flash.AsSpan(0, (int)Math.Min(_imageSize, (uint)Chip.Flash.Length))) != _imageCrc)
                    status = CrcMismatch;
            }
            else
            {
                int differs = Enumerable.Range(0, length).FirstOrDefault(i => data[i] != Chip.Flash[address + i], -1);
                if (differs >= 0)
                {
                    SetMailbox(DataTwo, (uint)(address + differs));
                    status = Mismatch;
                }
            }
            _pendingCommand = 0;
            SetMailbox(StatusWord, status);
        }
    }
}
