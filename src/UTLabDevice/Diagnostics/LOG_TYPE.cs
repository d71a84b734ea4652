namespace UT.Diagnostics
{
    /// <summary>
    /// Type of a log entry
    /// </summary>
    public enum LOG_TYPE
    {
        /// <summary>
        /// The only value; UtLogHandler writes its name before the message, as "ERROR: ".
        /// </summary>
        ERROR
    }
}
