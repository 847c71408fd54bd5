namespace xLab.Enums
{
    /// <summary>
    /// Kind of a progress report.
    /// </summary>
    public enum State
    {
        DataReceived,
        Progress,
        Error,
        Done
    }
}
