/*
 * Configures the STA80xx algorithm for one socket and runs a job on it the way a host would. The
 * constructor stores the MCU id and the image's size and CRC-32 in the shared parameters, then
 * initialises the algorithm on a board that serves all four hardware interfaces. RunJob walks the
 * IDriverV3 view in order: power up, the pre-region operations, an optional erase, then for each
 * region a blank check, program, verify and read back, then the post-region operations. Power down
 * comes last, in a finally block. Every step goes through Run, which logs the result and rethrows
 * a ViperException, so the first failure ends the job. Write and Read move data in SliceSizeBytes
 * slices through the region's operations.
 */
using System;
using System.IO;
using System.IO.Hashing;
using AlbeRo.Viper.DriverInterface.DataInterface;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoBase;
using AlgoStmSTA80xx;
using Stubs;
using ViperExceptions;

namespace Example
{
    /// <summary>
    /// Does the programming system's part for one socket: configures and loads the STA80xx
    /// algorithm on a board and runs a job through its operations in the host's order.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// The same board is handed to InitDut as hardware, control, DUT and DUT data. Write also
        /// calls it directly, using PushFromHost as the host's DMA transfer.
        /// </summary>
        private readonly Board _board;
        private readonly byte[] _image;
        private readonly TextWriter _out;

        public Host(Board board, uint mcuId, byte[] image, TextWriter output)
        {
            _board = board;
            _image = image;
            _out = output;
            Algo = new AlgoSTA80xx();
            Algo.Parameters.McuId = mcuId;
            // The erase hands the size and CRC-32 of the whole image to the bootloader, so both
            // must describe exactly the bytes that Write sends later.
            Algo.Parameters.DataFileSize = (uint)image.Length;
            Algo.Parameters.DataFileCRC = Crc32.HashToUInt32(image);
            Algo.Init();
            // The board is passed four times because Board implements IHardware, IHardwareControl,
            // IDut and IDutData. InitDut builds the operations and the User region that RunJob
            // walks.
            Algo.InitDut(board, board, board, board);
        }

        public AlgoSTA80xx Algo { get; }

        /// <summary>What the job read back from the region, or null when it failed before.</summary>
        public byte[] ReadBack { get; private set; }

        /// <summary>Runs the job; false when an operation failed, after the power down.</summary>
        public bool RunJob()
        {
            IDriverV3 driver = Algo;
            // JobBceProcessEnum is typed as Enum, so it is cast back here. For STA80xx it is
            // BlankCheckErase: the erase runs once before the regions, and each region is then
            // blank-checked.
            var bce = (JobBceProcess)driver.JobBceProcessEnum;
            try
            {
                Run(driver.PowerUp.Name, driver.PowerUp.Run);
                foreach (IRun operation in driver.PreRegionOperations) Run(operation.Name, operation.Run);
                if (bce == JobBceProcess.Erase || bce == JobBceProcess.BlankCheckErase)
                    Run(driver.EraseOperation.Name, driver.EraseOperation.Run);
                foreach (IMemoryRegion region in driver.MemoryRegions)
                {
                    if (bce == JobBceProcess.BlankCheck || bce == JobBceProcess.BlankCheckErase)
                        Run(region.BlankCheck.Name, () => BlankCheck(region));
                    // Programming runs only when the job is ProgrammingVerify. Otherwise the
                    // verify below compares the image with what the chip already holds.
                    if ((JobProgVerifyProcess)driver.JobProcessEnum == JobProgVerifyProcess.ProgrammingVerify)
                        Run(region.Program.Name, () => Write(region, region.Program));
                    Run(region.Verify.Name, () => Write(region, region.Verify));
                    // ReadBack is assigned only once the whole read has passed, so it stays null
                    // after any earlier failure.
                    Run(region.Read.Name, () => ReadBack = Read(region));
                }
                foreach (IRun operation in driver.PostRegionOperations) Run(operation.Name, operation.Run);
                return true;
            }
            catch (ViperException)
            {
                // Run has already logged the failing operation. After this return, the finally
                // block still powers the chip down.
                return false;
            }
            finally
            {
                // If the power down itself fails, Run logs it and its exception leaves RunJob,
                // because nothing here catches it.
                Run(driver.PowerDown.Name, driver.PowerDown.Run);
            }
        }

        /// <summary>
        /// Run logs only ViperException failures. Any other exception passes through without a log
        /// line and without being turned into false by RunJob.
        /// </summary>
        private void Run(string name, Action operation)
        {
            try
            {
                operation();
                _out.WriteLine($"{name}: passed");
            }
            catch (ViperException e)
            {
                _out.WriteLine($"{name}: failed with {e.ErrorCode}: {e.Message}");
                throw;
            }
        }

        /// <summary>Compares the region with the blank check's pattern, repeated.</summary>
        public void BlankCheck(IMemoryRegion region)
        {
            byte[] content = Read(region);
            byte[] pattern = region.BlankCheck.RepeatData;
            for (int i = 0; i < content.Length; i++)
            {
                // The pattern is repeated over the region: with a one-byte pattern of 0xFF every
                // byte must be 0xFF, and with two bytes the first is expected at even offsets. An
                // empty pattern makes the modulo throw DivideByZeroException.
                if (content[i] != pattern[i % pattern.Length])
                    throw new ViperException(AlgoFoundation.ErrorCodes.VerifyError, $"Not blank at 0x{i:X}");
            }
        }

        /// <summary>Hands the image to a program or verify operation, slice by slice.</summary>
        public void Write(IMemoryRegion region, IConsumeDataV3 operation)
        {
            // The range always starts at slice 0, and the region's size does not limit how much of
            // the image is sent.
            operation.BeginRange(region, 0);
            // This loops until the image is covered: a 0x2500-byte image with 0x1000-byte slices
            // gives slices 0, 1 and 2, and the last one holds 0x500 bytes. An empty image sends no
            // slice but still opens and closes the range.
            for (long offset = 0; offset * region.SliceSizeBytes < _image.Length; offset++)
            {
                long start = offset * region.SliceSizeBytes;
                // ToArray copies the bytes, so each slice owns its data. The int casts restrict
                // the image to what an int can index.
                var slice = new Slice(offset, _image.AsSpan((int)start, (int)Math.Min(region.SliceSizeBytes, _image.Length - start)).ToArray());
                operation.BeginWrite(slice);
                // The push sits between BeginWrite and EndWrite, so the operation can start the
                // transfer before the data arrives and collect its result after.
                _board.PushFromHost(slice.Data);
                operation.EndWrite(slice);
            }
            operation.EndRange(new int[0]);
        }

        public byte[] Read(IMemoryRegion region)
        {
            // For STA80xx the region is 0x100000 bytes in 0x1000-byte slices, so 256 slices are
            // read.
            var content = new byte[region.SizeBytes];
            region.Read.BeginRange(region, 0);
            for (long offset = 0; offset * region.SliceSizeBytes < region.SizeBytes; offset++)
            {
                var slice = new Slice(offset, new byte[region.SliceSizeBytes]);
                region.Read.Read(slice);
                // CopyTo needs the whole slice to fit. If SizeBytes were not a multiple of
                // SliceSizeBytes, the last copy would throw ArgumentException.
                slice.Data.CopyTo(content, offset * region.SliceSizeBytes);
            }
            region.Read.EndRange(new int[0]);
            return content;
        }

        /// <summary>
        /// Each Slice carries exactly one slice. SliceOffset is the slice index, not a byte
        /// address, and Length is the size of its data.
        /// </summary>
        private class Slice : IMultiSlice
        {
            public Slice(long sliceOffset, byte[] data)
            {
                SliceOffset = sliceOffset;
                Data = data;
            }

            public byte[] Data { get; }
            public ulong Length => (ulong)Data.Length;
            public long NumberOfSlices => 1;
            public long SliceOffset { get; }
        }
    }
}
