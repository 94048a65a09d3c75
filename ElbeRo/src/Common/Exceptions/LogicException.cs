/*
 * Exception type that only passes its message to System.Exception and adds nothing else.
 */
using System;

namespace ElbeRo.Common.Exceptions
{
    public class LogicException : Exception
    {
        public LogicException(string message) : base(message)
        {
        }
    }
}
