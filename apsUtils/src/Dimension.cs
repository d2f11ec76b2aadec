namespace apsUtils
{
    /// <summary>
    /// Held by CloseableTabItem.Dimension; nothing reads or sets its contents, so it has no members.
    /// </summary>
    internal class Dimension
    {
    }
}
