using System;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoUartDesignStmSTA80xx;
using Stubs;
using ViperExceptions;
using Xunit;

public class MicroBlazeHandlerTests
{
    private class ByteCode : IMicroBlaze
    {
        private readonly uint _startCode;
        public ByteCode(uint startCode) { _startCode = startCode; }
        public byte[] GetByteCode()
        {
            var code = new byte[128];
            BitConverter.GetBytes(_startCode).CopyTo(code, 0);
            "MBAPP"u8.ToArray().CopyTo(code, 48);
            return code;
        }
    }

    private static void Handshake(IAlgoFpgaApi api) => MicroBlazeHandler.HandshakeWithMbCodeAtStartup(
        AlgoUartDesignSTA80xx.MbRegister.MB_DATA, AlgoUartDesignSTA80xx.MbRegister.MB_STATUS_WORD, AlgoUartDesignSTA80xx.MbRegister.MB_COMMAND_WORD, api);

    [Fact]
    public void ByteCodeWithTheDramStartCodeLoadsIntoDramAndAnswersTheHandshake()
    {
        var board = new Board();
        var api = Socket.Api<VhdlMB3_V03Api>("MB_3_V03", board);
        var design = new AlgoUartDesignSTA80xx(api);
        MicroBlazeHandler.LoadByteCode(design, api);
        Assert.Equal(design.GetByteCode(), api.MBReadDRAM(0, 128));
        Assert.Equal(1u, board.Reg(0) & 1);
        Handshake(api);
        Assert.Equal(0u, api.MBReadMemory(AlgoUartDesignSTA80xx.MbRegister.MB_STATUS_WORD, false));
    }

    [Fact]
    public void ByteCodeWithTheBramStartCodeLoadsIntoBram()
    {
        var api = Socket.Api<VhdlMB3Api>("MB_3_V02", new Board());
        MicroBlazeHandler.LoadByteCode(new ByteCode(0xB0000000), api);
        Assert.Equal(0x5041424Du, api.MBReadMemory(48, false));
        Handshake(api);
    }

    [Fact]
    public void UnknownStartCodesAndDramCodeWithoutDramAreRefused()
    {
        var board = new Board();
        var api = Socket.Api<VhdlMB3Api>("MB_3_V02", board);
        var e = Assert.Throws<ViperException>(() => MicroBlazeHandler.LoadByteCode(new ByteCode(0x12345678), api));
        Assert.Equal(ErrorCodes.AlgorithmFpgaInterfaceError, e.ErrorCode);
        Assert.Throws<ArgumentException>(() => MicroBlazeHandler.LoadByteCode(new ByteCode(0xB0003E00), api));
        Assert.Equal(0u, board.Reg(0) & 1);
    }

    [Fact]
    public void HandshakeFailsWhenNoFirmwareAnswers()
    {
        var api = Socket.Api<VhdlMB3_V03Api>("MB_3_V03", new Board());
        var e = Assert.Throws<ViperException>(() => Handshake(api));
        Assert.Equal(ErrorCodes.AlgorithmFpgaInterfaceError, e.ErrorCode);
        Assert.Contains("did not start up", e.Message);
    }
}
