/*
 * Exception type offering the three standard constructors: none, a message, or a message with an
 * inner exception.
 */
using System;

namespace ObmeNo.Core.Exceptions;

public class ConnectorNotConfiguredException : Exception
{
    public ConnectorNotConfiguredException()
    {
    }

    public ConnectorNotConfiguredException(string message) : base(message)
    {
    }

    public ConnectorNotConfiguredException(string message, Exception inner) : base(message, inner)
    {
    }
}
