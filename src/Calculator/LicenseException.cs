/*
 * Exception thrown by the licensing checks when a license requirement is not met.
 */
using System;

namespace Calculator;

internal sealed class LicenseException : Exception
{
    public LicenseException(string message)
        : base(message)
    {
    }
}
