/*
 * An exception that adds an error code, which is zero unless one is given, and three flags that
 * the constructor leaves false.
 */
using System;

namespace Analysis
{
    internal sealed class ConfigException : Exception
    {
        public int ErrorCode;
        public bool IsFatal;
        public bool IsRetryable;
        public bool IsUserFacing;

        public ConfigException(string message, int errorCode = 0) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
