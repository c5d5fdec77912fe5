/*
 * Holds the data shapes for I3 event endpoints (configuration, reconciliation status and
 * diagnostic counts) and builds the listeners that serve them. The factory wraps each
 * I3EventListener in an adapter that re-raises its routed events through the II3EndpointListener
 * contract. Callers therefore subscribe to EventReceived, then start or dispose the listener
 * through the adapter only. Validation problems are reported by an exception that carries the list
 * of errors.
 */
using ObmeNo.Connectors;
using ObmeNo.Connectors.SIPY.Services;
using Microsoft.Extensions.Hosting;
using Serilog;
using SolleVia.Sipy.Runtime.Metadata;

namespace ObmeNo.Core.Capabilities;

public sealed record I3EndpointReconciliationStatus(
    bool RecoveryRequired,
    string? Error,
    IReadOnlyList<int> AffectedConnectorIds);

internal sealed record I3EndpointConfiguration(
    string ProviderInstanceId,
    string ProviderName,
    string ListenAddress,
    int Port,
    bool UseTls,
    string Path,
    bool LogEvents,
    TimeSpan CorrelationRetention,
    bool ConnectorEnabled,
    bool HostOwned);

internal sealed record I3EndpointDiagnosticSnapshot(
    string ProviderInstanceId,
    string ProviderName,
    string ListenAddress,
    int Port,
    bool UseTls,
    string Path,
    int ActiveGenerationCount,
    int DrainingGenerationCount,
    int OwnedCallCount);

internal sealed class I3EndpointConfigurationException : InvalidOperationException
{
    /// <summary>
    /// The message joins the errors with single spaces, while Errors keeps them separate for
    /// callers that need each one.
    /// </summary>
    public I3EndpointConfigurationException(IReadOnlyList<string> errors)
        : base(string.Join(" ", errors))
    {
        Errors = errors;
    }

    public IReadOnlyList<string> Errors { get; }
}

internal sealed class I3EndpointListenerFactory : II3EndpointListenerFactory
{
    private ILogger _logger;

    public I3EndpointListenerFactory(ILogger logger) => _logger = logger;

    /// <summary>
    /// Each listener is created with event logging off and a routed handler required, whatever the
    /// endpoint's own LogEvents setting is.
    /// </summary>
    public II3EndpointListener Create() => new Adapter(new I3EventListener(_logger, logEvents: false, requireRoutedHandler: true));

    private sealed class Adapter : II3EndpointListener
    {
        private readonly I3EventListener _listener;

        public Adapter(I3EventListener listener)
        {
            _listener = listener;
            // Subscribing here ties forwarding to the adapter's lifetime. DisposeAsync detaches
            // this handler before disposing the listener, so this subscription no longer reaches
            // Forward after that.
            _listener.OnRoutedEventReceived += Forward;
        }

        public event Func<string, string, I3LogEvent, bool>? EventReceived;

        public Func<string, string?>? ResolveBundleScope { set => _listener.ResolveBundleScope = value; }

        public Task StartAsync(string listenAddress, int port, bool useTls, CancellationToken cancellationToken)
            => _listener.StartAsync(listenAddress, port, useTls, cancellationToken);

        public async ValueTask DisposeAsync()
        {
            _listener.OnRoutedEventReceived -= Forward;
            await _listener.DisposeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// With no subscriber attached, the event counts as not handled and false is returned to
        /// the listener.
        /// </summary>
        private bool Forward(string path, string admittedMapping, I3LogEvent evt)
            => EventReceived?.Invoke(path, admittedMapping, evt) ?? false;
    }
}
