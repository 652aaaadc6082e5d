using System;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Fpga;
using AlgoPhy;
using Stubs;
using Xunit;

public class BringUpAndMemoryTests
{
    /// <summary>A board whose UART scratch register has bit 0 stuck low.</summary>
    private class StuckScratch : IHardware, IRegister
    {
        private readonly IRegister _scratch;
        public StuckScratch(Board board) { Board = board; _scratch = board.GetRegister(Register.RegUartSCR); }
        public Board Board { get; }
        public IRegister GetRegister(int index) => index == Register.RegUartSCR ? this : Board.GetRegister(index);
        public uint Read() => _scratch.Read() & ~1u;
        public void Write(uint value) => _scratch.Write(value);
    }

    [Fact]
    public void BringUpFillsTheBramAndStopsOnAScratchRegisterThatDoesNotEcho()
    {
        var board = new Board();
        var i2c = Socket.Api<VhdlI2CApi>("MB_3_V01", board);
        var mb3 = Socket.Api<VhdlMB3Api>("MB_3_V02", new Board());
        Assert.Equal(0x12345678u + 4095, i2c.MBReadMemory(0x3FFC, false));
        Assert.Equal(0x12345678u + 4095, mb3.MBReadMemory(0x3FFC, false));
        Assert.Equal(0u, board.Reg(Register.MBCCtrlReg0) & 1);

        var stuck = new StuckScratch(new Board());
        Assert.Throws<ArgumentException>(() => new VhdlI2CApi(stuck, stuck.Board, stuck.Board, stuck.Board));
        Assert.Throws<ArgumentException>(() => new VhdlMB3Api(stuck, stuck.Board, stuck.Board, stuck.Board));
    }

    [Fact]
    public void DramTestLeavesTheDramZeroedBehindTheIdleLoop()
    {
        var board = new Board();
        board.Dram[500] = 0x5A;
        var api = new VhdlMB3_V03Api(board, board, board, board);
        Assert.Equal(new byte[] { 0x00, 0x00, 0x00, 0x80 }, board.Dram.Take(4));
        Assert.Equal(0xB800FFF4u, BitConverter.ToUInt32(board.Dram, 12));
        Assert.All(board.Dram.Skip(16), b => Assert.Equal(0, b));
        var untested = new Board();
        untested.Dram[0] = 0x5A;
        Socket.Api<VhdlMB3_V03Api>("MB_3_V03", untested);
        Assert.Equal(board.Dram.Take(16), untested.Dram.Take(16));

        board.Dram[7] = 1;
        api.MBTestDRAM();
        Assert.All(board.Dram, b => Assert.Equal(0, b));
    }

    [Theory]
    [InlineData("MB_3_V01")]
    [InlineData("MB_3_V02")]
    public void MicroBlazeMemoryTakesWordsBuffersAndAreasAndReadsThemBack(string fpgaId)
    {
        var api = Socket.Api<IAlgoFpgaApi>(fpgaId, new Board());
        api.MBWriteMemory(0xCAFEF00Du, 0x100);
        Assert.Equal(0xCAFEF00Du, api.MBReadMemory(0x100, false));

        byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        api.MBWriteMemory(data, 0x200, false);
        Assert.Equal(data.Concat(new byte[2]), api.MBReadMemory(0x200, 10u));
        Assert.Equal(0x0A09u, api.MBReadMemory(0x208, false));

        for (uint a = 0x300; a < 0x330; a += 4) api.MBWriteMemory(0xFFFFFFFFu, a);
        api.MBWriteMemory(new byte[] { 1, 2, 3, 4, 5, 6 }, 0x300, 32u);
        Assert.Equal(new uint[] { 0x04030201, 0x0605, 0, 0, 0, 0, 0, 0, 0xFFFFFFFF },
            Enumerable.Range(0, 9).Select(i => api.MBReadMemory(0x300 + (uint)i * 4, false)));
    }
}
