namespace AlgoBase
{
    /// <summary>
    /// Use case mechanism of the algo
    /// </summary>
    public class AlgoUseCaseMechanisms
    {
    }
}
