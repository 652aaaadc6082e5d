using System;
using AlgoFoundation;
using AlgoPhy;
using Stubs;
using ViperExceptions;
using Xunit;

public class PinAndUartTests
{
    private const int RouteA = 21, RouteC = 23, JtagStatus = 13, Lcr = 27, Mcr = 28, Fcr = 26;

    private static uint Field(uint value, int offset, int bits) => (value >> offset) & ((1u << bits) - 1);

    [Fact]
    public void PinsKeepTheirLevelAndUnknownPinsAreIgnored()
    {
        var api = Socket.Api<VhdlMB3Api>("MB_3_V02", new Board());
        api.SetPin("EX4", true);
        Assert.True(api.ReadPin("EX4"));
        Assert.False(api.ReadPin("EX5"));
        api.SetPin("EX99", true);
        Assert.False(api.ReadPin("EX99"));
    }

    [Fact]
    public void PinFunctionsRouteEachPinWithoutDisturbingTheOthers()
    {
        var board = new Board();
        var api = Socket.Api<VhdlMB3Api>("MB_3_V02", board);
        api.SetPinFunction("EX17", Pin_Function.SeqClk);
        api.SetPinFunction("EX3", Pin_Function.SWDIO);
        Assert.Equal(10u, Field(board.Reg(RouteC), 0, 4));
        Assert.Equal(1u, Field(board.Reg(RouteA), 8, 4));
        Assert.Equal(2u, Field(board.Reg(RouteC), 8, 5));

        api.SetPinFunction("EX8", Pin_Function.UartTxd);
        Assert.Equal(3u, Field(board.Reg(RouteA), 28, 4));
        Assert.Equal(7u, Field(board.Reg(RouteC), 13, 5));
        Assert.Equal(2u, Field(board.Reg(RouteC), 8, 5));
        Assert.Equal(10u, Field(board.Reg(RouteC), 0, 4));

        api.SetPinFunction("EX4", Pin_Function.I2C_SCL);
        api.SetPinFunction("EX3", Pin_Function.SWDCLK);
        Assert.Equal(2u, Field(board.Reg(RouteA), 8, 4));
        api.SetPinFunction("EX3", Pin_Function.MANUAL);
        Assert.Equal(0u, Field(board.Reg(RouteA), 8, 4));
        Assert.Equal(4u, Field(board.Reg(RouteA), 12, 4));

        api.SetPinFunction("EX6", Pin_Function.SeqDataOut);
        Assert.Equal(5u, Field(board.Reg(JtagStatus), 16, 5));
        Assert.Equal(0u, Field(board.Reg(RouteA), 20, 4));

        api.SetPinFunction("ALLPINS", Pin_Function.MANUAL);
        Assert.Equal(new uint[] { 0, 0, 0 }, new[] { board.Reg(RouteA), board.Reg(22), board.Reg(RouteC) & 0xFF });
        Assert.Throws<ViperException>(() => api.SetPinFunction("ALLPINS", Pin_Function.SeqClk));
        Assert.Throws<ViperException>(() => api.SetPinFunction("PIN3", Pin_Function.SWDIO));
    }

    [Fact]
    public void UartSetupProgramsHalfStepDivisorTuneFormatAndRouting()
    {
        var board = new Board();
        var api = Socket.Api<VhdlMB3Api>("MB_3_V02", board);
        api.UART_Setup(115200, (uint)UART_DATA_FORMAT.UART_8N1);
        Assert.Equal(0x40u, board.Reg(Mcr));
        Assert.Equal(2u, board.Reg(0) >> 24);
        Assert.Equal(3u, board.Reg(Lcr));
        Assert.Equal(7u, board.Reg(Fcr));
        Assert.Equal(3u, Field(board.Reg(RouteA), 28, 4));
        Assert.Equal(0u, Field(board.Reg(RouteA), 24, 4));
        Assert.Equal(7u, Field(board.Reg(RouteC), 13, 5));
        Assert.Equal(0x3535u, Divisor(board));

        api.UART_Setup(9600, (uint)UART_DATA_FORMAT.UART_8N2, "EX1", "EX6");
        Assert.Equal(0u, board.Reg(Mcr));
        Assert.Equal(0u, board.Reg(0) >> 24);
        Assert.Equal(650u, Divisor(board));
        Assert.Equal(3u, Field(board.Reg(RouteA), 0, 4));
        Assert.Equal(0u, Field(board.Reg(RouteA), 20, 4));

        Assert.Throws<ArgumentException>(() => api.UART_Setup(0, 3));
        Assert.Throws<ArgumentException>(() => api.UART_Setup(6250001, 3));
    }

    private static uint Divisor(Board board)
    {
        board.GetRegister(Lcr).Write(0x80);
        uint divisor = board.Reg(24) | board.Reg(25) << 8;
        board.GetRegister(Lcr).Write(3);
        return divisor;
    }

    [Fact]
    public void UartWritesBytesAndReadsByLengthOrUntilTimeout()
    {
        var board = new Board();
        var api = Socket.Api<VhdlMB3Api>("MB_3_V02", board);
        api.UART_Write(new byte[] { 0x71, 0x38, 0x00 }, 2);
        Assert.Equal(new byte[] { 0x71, 0x38 }, board.UartSent);

        var data = new byte[4];
        board.UartReceive(1, 2, 3);
        Assert.Equal(2, api.UART_Read(data, 2, 100));
        Assert.Equal(1, api.UART_Read(data, 3, 10));
        Assert.Equal(new byte[] { 3, 2, 0, 0 }, data);

        board.UartReceive(4, 5, 6, 7, 8);
        Assert.Equal(4, api.UART_Read(data, 0, 1000));
        Assert.Equal(new byte[] { 4, 5, 6, 7 }, data);
        Assert.Equal(1, api.UART_Read(data, 0, 10));
        Assert.Equal(0, api.UART_Read(data, 0, 10, false));

        var e = Assert.Throws<ViperException>(() => api.UART_Read(data, 5, 10));
        Assert.Equal(ErrorCodes.NOTSET, e.ErrorCode);
    }
}
