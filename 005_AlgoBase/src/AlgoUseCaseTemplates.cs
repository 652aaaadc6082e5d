namespace AlgoBase
{
    /// <summary>
    /// Use case attribute of the algo
    /// </summary>
    public class AlgoUseCaseTemplates
    {
    }
}
