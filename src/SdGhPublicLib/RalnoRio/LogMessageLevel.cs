namespace RalnoRio
{
    /// <summary>
    /// Enumeration which reflects the log level of server messages
    /// </summary>
    public enum LogMessageLevel
    {
        /// <summary>Informational message</summary>
        Info,
        /// <summary>Warning message</summary>
        Warning,
        /// <summary>Error message</summary>
        Error
    }
}
