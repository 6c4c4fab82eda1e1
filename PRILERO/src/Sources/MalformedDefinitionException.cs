/*
 * Exception type that only passes a message to the base Exception.
 */
using System;

namespace PRILERO.Sources;

internal sealed class MalformedDefinitionException : Exception
{
    internal MalformedDefinitionException(string message) : base(message)
    {
    }
}
