namespace DordaTra
{
    /// <summary>
    /// One snapshot kept by HistoryOperations.
    /// </summary>
    public interface IRecord : System.IDisposable
    {
        IRecord Clone();
    }
}
