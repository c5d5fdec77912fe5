/*
 * Contracts that callers use to talk to the platform over two channels. ISolleViaPlatformClient
 * covers request calls for call registration, start, CDR updates, position lists, ownership
 * takeover and location publishing. The media factory opens a per-call session that streams
 * frames. Every operation takes a PlatformRequestContext.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;

namespace SolleVia.PlatformClient;

public interface ISolleViaPlatformClient
{
    ValueTask RegisterCallAsync(
        PlatformRequestContext context,
        PlatformCallRegistration registration,
        CancellationToken cancellationToken = default);
    ValueTask<PlatformCallResponse> StartCallAsync(
        PlatformRequestContext context,
        PlatformCallStartRequest call,
        CancellationToken cancellationToken = default);

    ValueTask UpdateCdrAsync(
        PlatformRequestContext context,
        string solleViaCallId,
        PlatformCallDetailRecord cdr,
        CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<PlatformPosition>> GetPositionsAsync(
        PlatformRequestContext context,
        CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<PlatformPosition>> GetRadioAndTelephonyPositionsAsync(
        PlatformRequestContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is returned as a value rather than thrown, so takeover outcomes come back through
    /// PlatformCallOwnershipTakeoverResult.
    /// </summary>
    ValueTask<PlatformCallOwnershipTakeoverResult> RequestCallOwnershipTakeoverAsync(
        PlatformRequestContext context,
        string solleViaCallId,
        CancellationToken cancellationToken = default);

    ValueTask PublishLocationAsync(
        PlatformRequestContext context,
        PlatformLocationRecord location,
        CancellationToken cancellationToken = default);
}

public interface IPlatformMediaSessionFactory
{
    ValueTask<IPlatformMediaSession> OpenAsync(
        PlatformRequestContext context,
        string solleViaCallId,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Because this extends IAsyncDisposable, a session can be released with await using, separately
/// from CompleteAsync.
/// </summary>
public interface IPlatformMediaSession : IAsyncDisposable
{
    ValueTask SendAsync(
        PlatformMediaFrame frame,
        CancellationToken cancellationToken = default);

    ValueTask CompleteAsync(CancellationToken cancellationToken = default);
}
