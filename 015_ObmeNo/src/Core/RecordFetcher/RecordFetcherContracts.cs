using System.Net;
using SolleVia.Capture.Pairing;
using Serilog;

namespace ObmeNo.Core.RecordFetcher;

/// <summary>
/// The clicker declined a job. Distinct from transport failures so the coordinator can map a
/// local refusal to a clean controlled failure instead of marking the host unreachable, and so
/// tests can assert the clicker made no network call at all.
/// </summary>
public sealed class RecordFetcherNotLoopbackException : RecordFetcherUnusableException
{
    public RecordFetcherNotLoopbackException()
        : base("RecordFetcher:BaseUrl must be an absolute loopback URL.") { }
}

/// <summary>
/// The body of POST /fetch. Deliberately navigation-free: there is no URL, selector, script or
/// download location here, because the request crosses the authenticated evidence lane and the
/// clicker must not be a remote navigator.
/// </summary>
public sealed record RecordFetcherFetchRequest(
    string RequestId,
    string Profile,
    string Incident,
    IReadOnlyDictionary<string, string> Parameters)
{
    /// <summary>
    /// Record ToString would otherwise list every property, including Parameters.
    /// </summary>
    public override string ToString() => "RecordFetcherFetchRequest";
}

/// <summary>
/// The mirror of the clicker's JobStatus. Every optional value is nullable or defaulted, so an
/// older or future clicker omitting an added field still deserialises cleanly.
/// </summary>
public sealed record RecordFetcherJob(
    string RequestId,
    string State,
    string? Incident,
    string? DocumentPath,
    string? DocumentSha256,
    bool Verified,
    string? VerificationReason,
    string? EvidenceDir,
    string? Error,
    DateTime? StartedUtc,
    DateTime? CompletedUtc,
    long DurationMs);

/// <summary>
/// One clicker response: the HTTP status that carried it and the body. A 409 is still a job
/// result (ANOTHER_FETCH_RUNNING, MODAL_OPEN, ...), so the status is part of the answer rather
/// than an exception to it.
/// </summary>
public sealed record RecordFetcherResponse(HttpStatusCode StatusCode, RecordFetcherJob Job);

/// <summary>
/// The host pairing key on disk. Sealed by <see cref="ProtectedRecordFetcherHostKey"/> with
/// DPAPI in the service account's LocalMachine scope, exactly as the bridge pairing secret and
/// the validated office key are.
/// </summary>
public sealed class ProtectedRecordFetcherHostKey : IRecordFetcherHostKey
{
    /// <summary>
    /// Mirrors the clicker's floor (MIN_KEY_LENGTH in service.py). A shorter value is refused at
    /// provisioning rather than silently weakening the header comparison.
    /// </summary>
    public const int MinimumLength = 32;

    private readonly ProtectedSetupFile<HostKeyState> _file;
    private readonly ILogger _logger;
    private readonly Lock _gate;
    private string? _key;
    private bool _loaded;

    public ProtectedRecordFetcherHostKey(string directory, ILogger logger)
    {
        _file = new ProtectedSetupFile<HostKeyState>(directory, "host-key.bin");
        _logger = logger.ForContext<ProtectedRecordFetcherHostKey>();
        _gate = new Lock();
    }

    /// <summary>
    /// Reject below the floor, and seal on Windows. On anywhere else the value is held for the
    /// process lifetime only and the host must be paired with on Windows for persistence.
    /// </summary>
    public void Provision(string key)
    {
        // A null, empty or whitespace key is ignored without logging and leaves any key already
        // stored or loaded in place.
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // The length floor is checked after trimming, so surrounding whitespace cannot pad a short
        // key past 32 characters, and the stored key never carries it.
        key = key.Trim();
        if (key.Length < MinimumLength)
        {
            _logger.Error("RecordFetcher:HostKey is shorter than {MinimumLength} characters and was not stored", MinimumLength);
            return;
        }

        // Writing the file and setting the cached key share the gate with Value, so a reader never
        // sees the file written but the cache still unset.
        using (_gate.EnterScope())
        {
            if (OperatingSystem.IsWindows())
            {
                _file.Write(new HostKeyState(key));
                _logger.Warning("RecordFetcher host key stored with DPAPI; remove RecordFetcher:HostKey from appsettings, where it is still readable");
            }
            else
            {
                _logger.Warning("RecordFetcher host key held in memory only: DPAPI requires Windows");
            }

            _key = key;
            _loaded = true;
        }
    }

    /// <summary>
    /// Null when no key is configured, so the caller can distinguish "not paired" from "paired".
    /// </summary>
    public string? Value
    {
        get
        {
            using (_gate.EnterScope())
            {
                // Once Provision has run, the in-memory key wins and the file is never read, which
                // is the only source of the key off Windows.
                if (_loaded)
                {
                    return _key;
                }

                try
                {
                    var state = _file.Read();
                    if (!string.IsNullOrEmpty(state?.Key))
                    {
                        _key = state.Key;
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or SolleVia.Capture.Pairing.PairingException)
                {
                    // Only the exception type name is logged and never its message, so nothing
                    // read from the file can reach the logs.
                    _logger.Error("RecordFetcher host key could not be read ({ErrorType}); the clicker will refuse fetches if it requires one", exception.GetType().Name);
                }

                // Loaded is set even when the read fails or the file holds no key, so a missing or
                // unreadable file is tried once per process and Value stays null after that, with
                // no retry until Provision runs.
                _loaded = true;
                return _key;
            }
        }
    }

    public sealed record HostKeyState(string Key)
    {
        /// <summary>
        /// Both ToString overrides return only the type name, so logging a record never prints the
        /// key or the request parameters.
        /// </summary>
        public override string ToString() => "HostKeyState";
    }
}
