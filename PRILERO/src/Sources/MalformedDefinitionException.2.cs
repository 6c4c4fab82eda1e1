/*
 * An exception that carries only a message and adds no other data.
 */
namespace PRILERO.Sources;

internal sealed class MalformedDefinitionException : System.Exception
{
    internal MalformedDefinitionException(string message) : base(message) { }
}
