/*
 * Exception that carries a read-only list of affected connector IDs alongside its message, for
 * code that catches it to inspect.
 */
using System;
using System.Collections.Generic;

namespace ObmeNo.Core;

internal sealed class I3EndpointHandoffRollbackException : Exception
{
    public I3EndpointHandoffRollbackException(IReadOnlyList<int> affectedConnectorIds, string message)
        : base(message)
    {
        AffectedConnectorIds = affectedConnectorIds;
    }

    public IReadOnlyList<int> AffectedConnectorIds { get; }
}
