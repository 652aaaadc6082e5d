using System;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using Stubs;
using ViperExceptions;
using Xunit;

public class FpgaDesignTests
{
    private class Filtered : BaseAlgo
    {
        public Filtered(params string[] filter)
        {
            PinResourceFilter = filter;
            AlgoVersioning = new AlgoVersioning("MB_3_V02");
        }
    }

    private class OtherDut : IDut
    {
        public int Id => 99;
    }

    [Theory]
    [InlineData("MB_2_V01", typeof(VhdlI2CApi))]
    [InlineData("MB_3_V01", typeof(VhdlI2CApi))]
    [InlineData("MB_3_V02", typeof(VhdlMB3Api))]
    [InlineData("MB_3_V03", typeof(VhdlMB3_V03Api))]
    public void InitDutPicksTheInterfaceByFpgaId(string fpgaId, Type expected)
    {
        var board = new Board(2);
        var algo = new BaseAlgo { AlgoVersioning = new AlgoVersioning(fpgaId) };
        algo.InitDut(board, board, board, board);
        Assert.IsType(expected, algo.FpgaApi);
        Assert.Equal(2, algo.DutId);
    }

    [Fact]
    public void InitDutRefusesAnUnknownFpgaIdAndAV03BoardWithoutDram()
    {
        var board = new Board();
        var algo = new BaseAlgo { AlgoVersioning = new AlgoVersioning("MB_4_V01") };
        var e = Assert.Throws<ViperException>(() => algo.InitDut(board, board, board, board));
        Assert.Equal(ErrorCodes.AlgorithmFpgaInterfaceError, e.ErrorCode);
        Assert.Null(algo.FpgaApi);

        algo.AlgoVersioning = new AlgoVersioning("MB_3_V03");
        Assert.Throws<ArgumentException>(() => algo.InitDut(board, board, new OtherDut(), board));

        var design = new FpgaDesign();
        design.InitDut(board, board, board, board);
        Assert.IsType<VhdlI2CApi>(design.FpgaApi);
    }

    [Fact]
    public void ContinuityTestChecksTheFilteredPinsAndMarksAFailedDut()
    {
        var board = new Board { OpenPins = new[] { "EX5", "EX18" } };
        var algo = Init(new BaseAlgo { AlgoVersioning = new AlgoVersioning("MB_3_V02") }, board);
        Assert.False(algo.DoContinuityTest());
        Assert.Null(board.Display);

        board.OpenPins = new[] { "EX3" };
        Assert.True(algo.DoContinuityTest());
        Assert.Equal(DutState.Failed, board.Display);

        var unfiltered = Init(new FpgaDesign(), new Board { OpenPins = new[] { "EX5" } });
        Assert.True(unfiltered.DoContinuityTest());
        Assert.False(Init(new Filtered("EX5"), new Board { OpenPins = new[] { "EX6" } }).DoContinuityTest());
    }

    [Fact]
    public void ContinuityFilterEntryWithAnotherAmpersandSuffixIsAnError()
    {
        var algo = Init(new Filtered("EX1", "EX2&CHECK"), new Board());
        var e = Assert.Throws<ViperException>(() => algo.DoContinuityTest());
        Assert.Equal(ErrorCodes.InvalidPinName, e.ErrorCode);
    }

    [Fact]
    public void EmptySocketTestAsksTheControl()
    {
        var board = new Board();
        var design = Init(new FpgaDesign(), board);
        Assert.False(design.DoEmptySocketTest());
        board.Chip = null;
        Assert.True(design.DoEmptySocketTest());
    }

    private static T Init<T>(T design, Board board) where T : FpgaDesign
    {
        design.InitDut(board, board, board, board);
        return design;
    }
}
