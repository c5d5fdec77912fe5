/*
 * Holds nested helper types for the location connector. A tracker counts delivery attempts for one
 * observed location and settles a task to true on delivery, or to false once every attempt has
 * been rolled back. A record keeps captured data as hex with its byte length, arrival time and
 * source. A disposable lease forwards rebind checks to the owning connector and frees the
 * connector's rebind gate once. A logger wrapper drops Trace entries from packet capture.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ObmeNo.Core;
using ObmeNo.Core.ConnectorUpgrades;
using ObmeNo.Models.Realtime;
using SolleVia.Location.Core.Transport;
using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Connectors.Location;

public partial class LocationServiceConnector : IServiceConnector, IVariableOptionsProvider
{
    private sealed class TrackedRealLocation
    {
        /// <summary>
        /// Starts at 1 because creating the tracker counts as the first attempt. Example: add one
        /// attempt (2), roll back (1, returns false), roll back again (0, settles as failed).
        /// </summary>
        private int _activeDeliveryAttempts = 1;

        public TrackedRealLocation(DateTimeOffset observedAt)
        {
            ObservedAt = observedAt;
            // Continuations run asynchronously, so awaiters do not run inline on the thread that
            // completes delivery.
            DeliveryCompleted = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public DateTimeOffset ObservedAt { get; }

        public TaskCompletionSource<bool> DeliveryCompleted { get; }

        public bool IsDelivered =>
            DeliveryCompleted.Task.IsCompletedSuccessfully &&
            DeliveryCompleted.Task.Result;

        public bool IsFailed =>
            DeliveryCompleted.Task.IsCompletedSuccessfully &&
            !DeliveryCompleted.Task.Result;

        public bool TryAddDeliveryAttempt()
        {
            // Checking before and after the increment means an attempt that races with completion
            // is undone, so the count cannot grow once the task has settled.
            if (DeliveryCompleted.Task.IsCompleted)
            {
                return false;
            }

            Interlocked.Increment(ref _activeDeliveryAttempts);
            if (DeliveryCompleted.Task.IsCompleted)
            {
                Interlocked.Decrement(ref _activeDeliveryAttempts);
                return false;
            }

            return true;
        }

        public void CompleteDelivery()
        {
            // TrySetResult keeps a later rollback or repeated completion from throwing once the
            // task has settled.
            DeliveryCompleted.TrySetResult(true);
        }

        public bool RollbackDeliveryAttempt()
        {
            if (IsDelivered)
            {
                return false;
            }

            // While other attempts remain active, the task stays pending; only the rollback that
            // brings the count to zero marks it failed.
            if (Interlocked.Decrement(ref _activeDeliveryAttempts) > 0)
            {
                return false;
            }

            DeliveryCompleted.TrySetResult(false);
            return true;
        }
    }

    private sealed record CapturedIndexDiscoveryRecord(
        string Hex,
        int ByteLength,
        DateTimeOffset ReceivedAt,
        string Source);

    private sealed class SipyRebindLease : ILocationSipyRebindLease
    {
        private LocationServiceConnector? _owner;
        private LocationConnectorConfig? _config;
        private int _disposed;

        public SipyRebindLease(
            LocationServiceConnector owner,
            LocationConnectorConfig config)
        {
            _owner = owner;
            _config = config;
        }

        public void Rebind(
            IReadOnlyList<LocationSipyProviderGeneration> providers)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            // With a null config the call returns without verifying anything.
            if (_config != null)
            {
                _owner!.VerifySipyRebind(
                    _config,
                    providers,
                    requireSystemReadiness: true,
                    restoreOnFailure: false);
            }
        }

        public void Dispose()
        {
            // Exchange lets only the first Dispose clear the owner's held flag and release the
            // gate, so repeated disposal cannot release the gate twice.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            Volatile.Write(ref _owner!._rebindLeaseHeld, 0);
            _owner._sipyRebindGate.Release();
        }
    }

    private sealed class VestaCaptureLogger
        : ILogger<PacketCaptureTransport>
    {
        private readonly ILogger<PacketCaptureTransport> _inner;

        public VestaCaptureLogger(ILogger<PacketCaptureTransport> inner)
        {
            _inner = inner;
        }

        public IDisposable BeginScope<TState>(TState state) =>
            _inner.BeginScope(state)!;

        /// <summary>
        /// Trace is reported disabled whatever the inner logger allows, so Log below drops it too.
        /// </summary>
        public bool IsEnabled(LogLevel level) =>
            level != LogLevel.Trace && _inner.IsEnabled(level);

        public void Log<TState>(
            LogLevel level,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(level))
            {
                _inner.Log(level, eventId, state, exception, formatter);
            }
        }
    }
}
