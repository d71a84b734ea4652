using System;

namespace UT.Diagnostics
{
    /// <summary>
    /// Exception handed to the log
    /// </summary>
    public class UtException : Exception
    {
        /// <summary>
        /// Only the message is kept, and the log handler writes nothing else of the exception.
        /// </summary>
        public UtException(string aMessage)
            : base(aMessage)
        {
        }
    }
}
