using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoBase;
using AlgoStmSTA80xx;
using Xunit;

public class BaseAlgoConfigurationTests
{
    private class Answer : IRun
    {
        private readonly string _answer;
        public readonly List<string> Heard = new List<string>();
        public Answer(string answer) { _answer = answer; }
        public string Name => _answer;
        public bool Validate(Collection<DriverValidationError> errors) => false;
        public string Put(string cmd) { Heard.Add(cmd); return _answer; }
        public void Run() { }
    }

    [Fact]
    public void InitBuildsAdapterIdsAndPartNamesDroppingBadAdapterEntries()
    {
        var algo = new AlgoSTA80xx { AdapterListString = "140101,14010,14O102, 140103,140104", PartNamesString = "A,,B" };
        algo.Init();
        Assert.Equal(new List<uint> { 140101, 140104 }, algo.AdapterIds);
        Assert.Equal(new List<string> { "A", "", "B" }, algo.PartNames);

        algo.AdapterListString = null;
        algo.Init();
        Assert.Empty(algo.AdapterIds);
    }

    [Fact]
    public void DriverIdAndPackageFileNameFollowTheDeviceSettings()
    {
        var algo = new BaseAlgo();
        Assert.Equal(34761064407105536UL, algo.DriverId);
        Assert.Equal((31615UL << 40) + (2UL << 32) + (3UL << 20) + (4UL << 8), algo.CalculateDriverId(31615, 2, 3, 4));
        Assert.Equal("L31615_V010_EVROLIA_Base_Micro_Blaze_Algo_LQFP100.algpkg", algo.GetAlgorithmPackageFileName());
        Assert.Equal("L31615_V010_STM_STA80xx_LQFP100.algpkg", new AlgoSTA80xx().GetAlgorithmPackageFileName());
    }

    [Fact]
    public void SecurityProgrammingIsEnabledOnlyForJobProcessesTwoToFive()
    {
        var algo = new AlgoSTA80xx();
        Assert.False(algo.IsSecurityProgrammingEnabled());
        algo.JobProcessEnum = JobBceProcess.BlankCheck;
        Assert.True(algo.IsSecurityProgrammingEnabled());
        algo.JobProcessEnum = JobBceProcess.SmartErase;
        Assert.True(algo.IsSecurityProgrammingEnabled());
        algo.JobProcessEnum = JobBceProcess.Erase;
        Assert.False(algo.IsSecurityProgrammingEnabled());
    }

    [Fact]
    public void ValidateOperationsReportsAChangeFromAnyList()
    {
        var algo = new AlgoSTA80xx();
        var errors = new Collection<DriverValidationError>();
        var none = new List<IRun>();
        Assert.False(algo.ValidateOperations(ref errors, none, none, none, none));
        var powerDown = new AlgoSTA80xxPowerDown(null, algo.Parameters);
        Assert.True(algo.ValidateOperations(ref errors, none, none, none, new List<IRun> { powerDown }));
        Assert.False(algo.ValidateOperations(ref errors, new List<IRun> { new Answer("ok") }, none, none, none));
    }

    [Fact]
    public void PutAndHandDownStringCommandCombineTheOperationsAnswers()
    {
        var algo = new AlgoSTA80xx();
        Assert.Equal("unknown command", algo.Put("x"));

        var none = new List<IRun>();
        var powerUp = new List<IRun> { new AlgoSTA80xxPowerUp(null, algo.Parameters) };
        Assert.Equal("unknown command", algo.HandDownStringCommand("x", powerUp, none, none, none));
        Assert.Equal("ok", algo.HandDownStringCommand("x", powerUp, none, new List<IRun> { new Answer("ok") }, none));

        var late = new Answer("ok");
        Assert.Equal("fail", algo.HandDownStringCommand("x", new List<IRun> { new Answer("ok"), new Answer("fail") }, none, none, new List<IRun> { late }));
        Assert.Empty(late.Heard);
    }

    [Fact]
    public void InvokeProvideChipDataReturnsNullWithoutHandlerAndTheHandlersReplyWithOne()
    {
        var algo = new AlgoSTA80xx();
        Assert.Null(algo.InvokeProvideChipData(0, "CryptokiCall", "GenerateRandom", new byte[1]));

        algo.SentrixProcessData += (dutId, pluginId, operation, input) => new[] { (byte)dutId, (byte)input.Length };
        Assert.Equal(new byte[] { 3, 1 }, algo.InvokeProvideChipData(3, "CryptokiCall", "GenerateRandom", new byte[1]));
    }
}
