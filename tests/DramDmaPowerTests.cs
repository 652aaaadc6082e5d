using System;
using System.Linq;
using AlgoPhy;
using Stubs;
using Xunit;

public class DramDmaPowerTests
{
    [Fact]
    public void DmaReadsCopyWhatTheBoardQueuedForTheHost()
    {
        var board = new Board();
        var api = Socket.Api<VhdlMB3Api>("MB_3_V02", board);
        board.QueueForHost(new byte[] { 1, 2, 3, 4, 5 });
        var data = new byte[3];
        api.DmaReadTransfer(data);
        Assert.Equal(new byte[] { 1, 2, 3 }, data);
        api.StartReadDmaTransfer(data, 1);
        Assert.Equal(new byte[] { 4, 2, 3 }, data);
    }

    [Fact]
    public void SuppliesGoUpAndDownThroughTheControl()
    {
        var board = new Board();
        IAlgoFpgaApi api = Socket.Api<VhdlMB3_V03Api>("MB_3_V03", board);
        api.VioPowerUp(1.8f);
        api.VccPowerUp(3.3f);
        api.VppPowerUp();
        Assert.Equal(new[] { 3.3f, 1.8f, 12f }, new[] { board.Vcc, board.Vio, board.Vpp });
        api.VccPowerDown();
        api.VioPowerDown();
        api.VppPowerDown();
        Assert.Equal(new[] { 0f, 0f, 0f }, new[] { board.Vcc, board.Vio, board.Vpp });
    }

    [Fact]
    public void DramIsWrittenAndReadWithinItsMappedSizeOnly()
    {
        var board = new Board();
        var api = Socket.Api<VhdlMB3_V03Api>("MB_3_V03", board);
        byte[] data = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        api.MBWriteDRAM(data, Board.DramSize - 16);
        Assert.Equal(data, board.Dram.Skip(Board.DramSize - 16));
        Assert.Equal(data, api.MBReadDRAM(Board.DramSize - 16, 16));
        Assert.Throws<ArgumentException>(() => api.MBWriteDRAM(data, Board.DramSize - 15));
        Assert.Throws<ArgumentException>(() => api.MBReadDRAM(Board.DramSize - 15, 16));

        api.MBWriteDRAM(data, 2, Board.DramSize - 4, 3);
        Assert.Equal(new byte[] { 3, 4, 5, 16 }, board.Dram.Skip(Board.DramSize - 4));
        Assert.Throws<ArgumentException>(() => api.MBWriteDRAM(data, 0, Board.DramSize - 4, 4));
        api.MBWriteDRAM(data, 4, 0x2000, 8);
        Assert.Equal(data.Skip(4).Take(8).Concat(new byte[4]), board.Dram.Skip(0x2000).Take(12));
    }
}
