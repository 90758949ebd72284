/*
 * Tracks a nesting depth per thread. EnterScope and ExitScope must be paired, and
 * RequireActiveScope throws when it is called outside a scope.
 */
using System;
using Resources;

namespace Calculator;

internal static class LicenseScope
{
    /// <summary>
    /// Because the field is ThreadStatic, each thread starts at 0, and a scope entered on one
    /// thread does not cover work on another.
    /// </summary>
    [ThreadStatic]
    private static int depth;

    internal static void ValidateEnvironment()
    {
        if (!LicenseGate.TryValidateLicense(out var error))
        {
            throw new LicenseException(Strings.afI() + error);
        }
    }

    internal static void RequireActiveScope()
    {
        if (depth <= 0)
        {
            throw new LicenseException(Strings.afi());
        }
    }

    internal static void EnterScope()
    {
        depth++;
    }

    internal static void ExitScope()
    {
        // The guard keeps the depth from going below zero when an exit has no matching enter.
        if (depth > 0)
        {
            depth--;
        }
    }
}
