namespace ValdaTro
{
    /// <summary>
    /// Závažnosť log záznamu (vzostupne, ako úrovne NLog)
    /// </summary>
    public enum LogSeverity
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
