/*
 * Exception subclass that takes just a message and adds no members.
 */
using System;

namespace Core.Logger
{
    public class LoggerException : Exception
    {
        public LoggerException(string message) : base(message)
        {
        }
    }
}
