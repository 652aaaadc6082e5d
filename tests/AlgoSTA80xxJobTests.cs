using System;
using System.IO;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoFoundation;
using Example;
using Stubs;
using ViperExceptions;
using Xunit;

/// <summary>
/// The STA80xx algorithm's jobs, run on a stand-in board as the example's host runs them.
/// </summary>
public class AlgoSTA80xxJobTests
{
    private readonly Board _board = new Board(0, 0x8090);
    /// <summary>
    /// 3 * 4096 + 100 is 12388 bytes, so the image ends in a partial block.
    /// </summary>
    private readonly byte[] _image = Enumerable.Range(0, 3 * 4096 + 100).Select(i => (byte)(i * 7 + 1)).ToArray();

    private Host Host(byte[] image = null) => new Host(_board, 0x8090, image ?? _image, TextWriter.Null);

    private Host Started(byte[] image = null)
    {
        var host = Host(image: image);
        host.Algo.PowerUp.Run();
        host.Algo.PreRegionOperations.Single().Run();
        return host;
    }

    private Host Erased()
    {
        var host = Started();
        host.Algo.EraseOperation.Run();
        return host;
    }

    private static void Throws(ErrorCodes expected, Action operation)
    {
        Assert.Equal(expected, Assert.Throws<ViperException>(operation).ErrorCode);
    }

    private bool Pin(string name) => _board.PinResources.Single(p => p.PinName == name).ReadPin(_board, _board);

    [Fact]
    public void PowerUpRaisesVioVccAndThePins()
    {
        Host().Algo.PowerUp.Run();
        Assert.Equal(new[] { 3.3f, 3.3f }, new[] { _board.Vio, _board.Vcc });
        Assert.Equal(new[] { true, true, false }, new[] { Pin("EX10"), Pin("EX1"), Pin("EX2") });
    }

    [Fact]
    public void IdCheckStartsTheBootloaderOfTheExpectedChipOnly()
    {
        Started();
        Assert.True(_board.Chip.BootloaderReady);
        Assert.Equal(new byte[] { 0x71, 0x00, 0x10, 0x0E, 0x00, 0x38 }, _board.UartSent);

        var other = new Board(0, 0x8091);
        var host = new Host(other, 0x8090, _image, TextWriter.Null);
        host.Algo.PowerUp.Run();
        Throws(ErrorCodes.JtagIdError, host.Algo.PreRegionOperations.Single().Run);
        // The ID check of the wrong chip fails before anything goes out on the UART.
        Assert.Empty(other.UartSent);
    }

    [Fact]
    public void EraseBlanksTheFlashAndNeedsADataFile()
    {
        Erased().Algo.PowerDown.Run();
        Assert.All(_board.Chip.Flash, b => Assert.Equal(0xFF, b));

        // An empty image sets DataFileSize to 0.
        Throws(ErrorCodes.AlgoNoDataFileSelectedToTest, Started(new byte[0]).Algo.EraseOperation.Run);
    }

    [Fact]
    public void BlankCheckPassesOnlyOnAnErasedRegion()
    {
        var host = Started();
        Throws(ErrorCodes.VerifyError, () => host.BlankCheck(host.Algo.User));
        host.Algo.EraseOperation.Run();
        host.BlankCheck(host.Algo.User);
    }

    [Fact]
    public void ProgramWritesTheImageAndTheLastBlockMustMatchTheFileCrc()
    {
        var host = Erased();
        host.Write(host.Algo.User, host.Algo.User.Program);
        Assert.Equal(_image, _board.Chip.Flash.Take(_image.Length));

        // Flipping the low bit makes the CRC mismatch; erasing again leaves the CRC as the only
        // difference from the first programming.
        host.Algo.Parameters.DataFileCRC ^= 1;
        host.Algo.EraseOperation.Run();
        Throws(ErrorCodes.ProgrammingError, () => host.Write(host.Algo.User, host.Algo.User.Program));
    }

    [Fact]
    public void VerifyFindsAFlashByteChangedBehindTheAlgorithmsBack()
    {
        var host = Erased();
        host.Write(host.Algo.User, host.Algo.User.Program);
        host.Write(host.Algo.User, host.Algo.User.Verify);

        // Offset 5000 is 0x1388, the address the verify error has to report.
        _board.Chip.Flash[5000] ^= 0x10;
        var e = Assert.Throws<ViperException>(() => host.Write(host.Algo.User, host.Algo.User.Verify));
        Assert.Equal(ErrorCodes.VerifyError, e.ErrorCode);
        Assert.Contains("addr: 00001388", e.Message);
    }

    [Fact]
    public void ReadGivesTheImageThenErasedFlash()
    {
        var host = Erased();
        host.Write(host.Algo.User, host.Algo.User.Program);
        byte[] content = host.Read(host.Algo.User);
        // Read covers the whole flash region, not just the image.
        Assert.Equal(_board.Chip.Flash.Length, content.Length);
        Assert.Equal(_image, content.Take(_image.Length));
        Assert.All(content.Skip(_image.Length), b => Assert.Equal(0xFF, b));
    }

    [Fact]
    public void PowerDownDropsThePinsAndSuppliesAndTheBootloader()
    {
        var host = Started();
        host.Algo.PowerDown.Run();
        Assert.Equal(new[] { 0f, 0f }, new[] { _board.Vio, _board.Vcc });
        Assert.Equal(new[] { false, false }, new[] { Pin("EX1"), Pin("EX2") });
        Assert.False(_board.Chip.BootloaderReady);
    }

    [Fact]
    public void TheExampleRunsTheWholeJobAndWritesTheReadBack()
    {
        string image = Path.GetTempFileName(), readBack = Path.GetTempFileName();
        File.WriteAllBytes(image, _image);
        Assert.Equal(0, Program.Main(new[] { "8090", image, readBack }));
        byte[] content = File.ReadAllBytes(readBack);
        // 0x100000 is the board's default flash size, so the read back covers the whole flash.
        Assert.Equal(0x100000, content.Length);
        Assert.Equal(_image, content.Take(_image.Length));
        Assert.All(content.Skip(_image.Length), b => Assert.Equal(0xFF, b));

        Assert.Equal(1, Program.Main(new[] { "8091", image, readBack }));
    }
}
