namespace CommonFunction
{
    /// <summary>
    /// Database log of the save. The save creates one and calls nothing on it.
    /// </summary>
    public class ClsDataBaseLog
    {
    }
}
