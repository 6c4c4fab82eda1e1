/*
 * Tells optional integrations which caught exceptions they may recover from: every kind except
 * three fatal runtime failures.
 */
using System;

namespace PRILERO.Integrations;

internal static class OptionalFailure
{
    internal static bool Recoverable(Exception error) => error is
        not OutOfMemoryException and not StackOverflowException and not AccessViolationException;
}
