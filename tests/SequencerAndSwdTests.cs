using System;
using System.Linq;
using AlgoPhy;
using Stubs;
using ViperExceptions;
using Xunit;

public class SequencerAndSwdTests
{
    private const int SwdCtrl = 6, SwdStatus = 7, SwdWriteData = 8, SwdReadData = 9, JtagCtrl = 12, JtagStatus = 13;

    private static Seq_FrameData Frame(uint dataIn, uint shiftLength = 8) =>
        new Seq_FrameData { DataIn = dataIn, CtrlIn = 0x11, CompData = 0x22, CompMask = 0x33, ShiftLength = shiftLength };

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void V03SequencerInitializeSetsClockPhaseAndPolarityOfTheSpiMode(int mode)
    {
        var board = new Board();
        var api = Socket.Api<VhdlMB3_V03Api>("MB_3_V03", board);
        api.Seq_Initialize(1000000, mode);
        uint ctrl = board.Reg(JtagCtrl);
        Assert.Equal((uint)mode, (ctrl >> 4) & 3);
        Assert.Equal(49u, (ctrl >> 12) & 0xFF);
        Assert.Equal(10u, board.Reg(23) & 0xF);
    }

    [Fact]
    public void V03SequencerRefusesAnUnknownSpiMode()
    {
        var api = Socket.Api<VhdlMB3_V03Api>("MB_3_V03", new Board());
        Assert.Throws<ArgumentException>(() => api.Seq_Initialize(1000000, 4));
    }

    [Fact]
    public void SequencesAreLaidDownwardInBramUpdatedRunAndRead()
    {
        var board = new Board();
        var api = Socket.Api<VhdlMB3_V03Api>("MB_3_V03", board);
        int first = api.Seq_AddSequence(new[] { Frame(0xA1), Frame(0xA2, 32) });
        int second = api.Seq_AddSequence(new[] { Frame(0xB1) }, out int free);
        Assert.Equal(8124, first);
        Assert.Equal(8124 - 48, second);
        Assert.Equal(8124 - 72, free);
        Assert.Equal(new uint[] { 0xA2, 0x11, 0x22, 0x33, 31u | 1u << 26 | 1u << 27 },
            Enumerable.Range(0, 5).Select(i => api.MBReadMemory((uint)(first - 24 - 4 * i), false)));
        Assert.Equal(7u | 1u << 26, api.MBReadMemory((uint)(first - 16), false));

        api.Seq_UpdateSequence(first, 1, Seq_FrameFields.CompMask, 0x44);
        Assert.Equal(0x44u, api.MBReadMemory((uint)(first - 36), false));

        api.MBWriteMemory(0x5555u, (uint)(first - 44));
        Assert.Equal(0x5555u, api.Seq_GetDataOut(first, 1));
        Assert.Throws<ViperException>(() => api.Seq_GetDataOut(first, 2));

        board.GetRegister(JtagStatus).Write(4);
        Assert.Equal(1, api.Seq_RunSequence(second));
        Assert.Equal((uint)second / 4 << 20 | 1u, board.Reg(JtagCtrl) & 0xFFF00001);
        board.GetRegister(JtagStatus).Write(1);
        Assert.Equal(0, api.Seq_RunSequence(first, false));
        Assert.Throws<ViperException>(() => api.Seq_GetResult(false));

        api.Seq_PrintSequences();
        api.Seq_ClearSequences();
        Assert.Throws<ViperException>(() => api.Seq_RunSequence(first));
        Assert.Equal(0u, api.MBReadMemory((uint)(first - 4), false));
    }

    [Fact]
    public void SequencerRefusesAFullBramAndAnEmptyFrame()
    {
        var api = Socket.Api<VhdlMB3_V03Api>("MB_3_V03", new Board());
        Assert.Equal(8124, api.Seq_AddSequence(Enumerable.Range(0, 338).Select(i => Frame(1)).ToArray()));
        Assert.Throws<ViperException>(() => api.Seq_AddSequence(new[] { Frame(1) }));

        var empty = Socket.Api<VhdlMB3_V03Api>("MB_3_V03", new Board());
        Assert.Throws<ViperException>(() => empty.Seq_AddSequence(new[] { Frame(1, 0) }));
    }

    [Fact]
    public void SwdSetupSetsWaitStatesAndOperationsCarryTheCommand()
    {
        var board = new Board();
        var api = Socket.Api<VhdlMB3Api>("MB_3_V02", board);
        Assert.Equal(SWD_ERROR_CODE.SWD_OK, api.SWD_Setup(10000000, true, true));
        Assert.Equal(3u << 16 | 0xC, board.Reg(SwdCtrl));
        api.SWD_Setup(5000);
        Assert.Equal(255u << 16, board.Reg(SwdCtrl));

        Assert.Equal(SWD_ERROR_CODE.SWD_OK, api.SwdWrite32(0xA5, 0x12345678));
        Assert.Equal(0x12345678u, board.Reg(SwdWriteData));
        Assert.Equal(255u << 16 | 0xA5u << 8 | 1, board.Reg(SwdCtrl));

        board.GetRegister(SwdReadData).Write(0xCAFE);
        Assert.Equal(SWD_ERROR_CODE.SWD_OK, api.SwdRead32(0x8D, out uint data));
        Assert.Equal(0xCAFEu, data);
        Assert.Equal(0x8Du, board.Reg(SwdCtrl) >> 8 & 0xFF);
    }

    [Theory]
    [InlineData(0x20u, SWD_ERROR_CODE.SWD_OK)]
    [InlineData(0x22u, SWD_ERROR_CODE.SWD_ACK_WAIT)]
    [InlineData(0x42u, SWD_ERROR_CODE.SWD_ACK_FAULT)]
    [InlineData(0x72u, SWD_ERROR_CODE.SWD_ACK_NONE)]
    [InlineData(0x1Au, SWD_ERROR_CODE.SWD_PARITY)]
    [InlineData(0x1Eu, SWD_ERROR_CODE.SWD_ACK_OTHER)]
    [InlineData(0x01u, SWD_ERROR_CODE.SWD_TIMEOUT)]
    public void SwdStatusIsDecoded(uint status, SWD_ERROR_CODE expected)
    {
        var board = new Board();
        var api = Socket.Api<VhdlMB3Api>("MB_3_V02", board);
        board.GetRegister(SwdStatus).Write(status);
        Assert.Equal(expected, api.SwdRead32(0x8D, out _));
    }
}
