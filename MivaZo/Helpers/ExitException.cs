/*
 * Exception type that only passes its message to the base Exception.
 */
using System;

namespace MivaZo.Helpers
{
    /// <summary>
    /// Exit exception.
    /// </summary>
    public class ExitException : Exception
    {
        public ExitException(string message) : base(message)
        {
        }
    }
}
