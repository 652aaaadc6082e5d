using AlgoBase;
using AlgoPhy;
using Stubs;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Joins an FPGA interface to a stand-in board as BaseAlgo.InitDut does for the host.
/// </summary>
internal static class Socket
{
    public static T Api<T>(string fpgaId, Board board) where T : IAlgoFpgaApi
    {
        var algo = new BaseAlgo { AlgoVersioning = new AlgoVersioning(fpgaId) };
        algo.InitDut(board, board, board, board);
        return (T)algo.FpgaApi;
    }

    public static uint Reg(this Board board, int index) => board.GetRegister(index).Read();
}
