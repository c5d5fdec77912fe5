using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolleVia.DataAgent.UpgradeGraph;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>Serializes durable package-family state with one cross-process lock.</summary>
internal sealed class ConnectorPackageSelectionStore
{
    /// <summary>
    /// Name of the state file inside the data directory; the full path built from it also keys the
    /// process-wide gate in PathGates.
    /// </summary>
    internal const string StateFileName = "connector-package-selections.json";
    /// <summary>
    /// Glob matching every temporary file name WriteLockedAsync creates, for example
    /// ".connector-package-selections." followed by 32 hex digits and ".tmp"; it can be used to
    /// enumerate leftovers that the finally block failed to delete.
    /// </summary>
    internal const string OwnedTemporaryFilePattern =
        OwnedTemporaryFilePrefix + "*" + OwnedTemporaryFileSuffix;
    private const string OwnedTemporaryFilePrefix = ".connector-package-selections.";
    private const string OwnedTemporaryFileSuffix = ".tmp";
    /// <summary>
    /// Lock file whose exclusive open handle acts as the cross-process lock; the shown code never
    /// reads or writes its content.
    /// </summary>
    private const string LockFileName = ".connector-package-selections.lock";
    /// <summary>
    /// Bounds lock acquisition: with a 25 ms delay between failed opens, 400 attempts wait about
    /// 399 × 25 ms ≈ 10 s before the last IOException reaches the caller.
    /// </summary>
    private const int MaximumLockAttempts = 400;

    /// <summary>
    /// One semaphore per full state path, shared by every store instance in the process; keys
    /// compare case-insensitively, so "C:\Data" and "c:\data" share a gate. Entries are never
    /// removed. The gate serializes callers in this process before they contend for the lock file.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> PathGates =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string _dataDirectory;
    private readonly string _statePath;
    private readonly string _lockPath;
    /// <summary>
    /// Gate taken from PathGates for this store's state path; it is always acquired before the lock
    /// file and released after it.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Optional hook invoked after the temporary file is flushed; if it returns an exception, that
    /// exception is thrown before the rename, so the state file keeps its previous contents and the
    /// temporary file is deleted.
    /// </summary>
    private readonly Func<ConnectorPackageSelectionWriteStage, Exception>? _writeFailureFactory;

    public ConnectorPackageSelectionStore(
        string dataDirectory,
        Func<ConnectorPackageSelectionWriteStage, Exception>? writeFailureFactory = null)
    {
        // Null, empty and whitespace-only directories are rejected before any path is built.
        if (string.IsNullOrWhiteSpace(dataDirectory))
        {
            throw new ArgumentException(
                "Connector package data directory is required.",
                nameof(dataDirectory));
        }

        // Relative input is resolved against the current directory and a trailing separator is
        // dropped, for example "data/" becomes "<cwd>/data", so relative-path checks against this
        // value do not depend on how the caller spelled it.
        _dataDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataDirectory));
        _statePath = Path.Combine(_dataDirectory, StateFileName);
        _lockPath = Path.Combine(_dataDirectory, LockFileName);
        // Looked up by state path rather than per instance, so two stores over the same directory
        // in one process serialize with each other.
        _gate = PathGates.GetOrAdd(_statePath, _ => new SemaphoreSlim(1, 1));
        _writeFailureFactory = writeFailureFactory;
    }

    internal string StateFilePath => _statePath;

    /// <summary>
    /// Reads the state under the same gate and lock file as the transitions, returning Empty at
    /// revision 0 when no file exists and throwing InvalidDataException for malformed or invalid
    /// content.
    /// </summary>
    public async Task<ConnectorPackageSelectionState> LoadAsync(
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The lock stream is disposed at the end of the try block, so the file lock is
            // released before the semaphore in the finally block.
            await using FileStream stateLock = await AcquireStateFileLockAsync(cancellationToken)
                .ConfigureAwait(false);
            return await ReadLockedAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Creates the first durable record for a family with only a current known-good package;
    /// release metadata is optional here, unlike for upgrade candidates.
    /// </summary>
    public Task<ConnectorPackageSelectionState> InitializeFamilyAsync(
        string packageId,
        ConnectorSelectedPackage currentKnownGood,
        CancellationToken cancellationToken)
    {
        return MutateAsync(state =>
        {
            // Normalization runs inside the transition, so invalid IDs or packages throw only
            // after the lock is taken, and the file is left untouched.
            string normalizedId = NormalizePackageId(packageId);
            ConnectorSelectedPackage normalizedCurrent = NormalizePackage(
                currentKnownGood,
                requireReleaseMetadata: false,
                normalizedId);
            ConnectorPackageFamilySelection? existing = FindFamily(state, normalizedId);

            // A repeat call is a no-op only when the family has no pending upgrade and its current
            // package equals the normalized one in every field PackagesEqual compares; any other
            // existing record is a conflict.
            if (existing is not null)
            {
                return existing.PendingUpgrade is null &&
                       PackagesEqual(existing.CurrentKnownGood, normalizedCurrent)
                    ? null
                    : throw new InvalidOperationException(
                        $"Package family '{normalizedId}' already has a durable selection.");
            }

            // ReplaceFamily appends the new family and re-sorts the list by package ID.
            return ReplaceFamily(state, new ConnectorPackageFamilySelection
            {
                PackageId = normalizedId,
                CurrentKnownGood = normalizedCurrent,
            });
        }, cancellationToken);
    }

    /// <summary>
    /// Single-family wrapper; the one-element batch still passes every batch check, so it fails if
    /// other families are already pending in the candidate's release set.
    /// </summary>
    public Task<ConnectorPackageSelectionState> BeginUpgradeAsync(
        string packageId,
        ConnectorSelectedPackage candidate,
        CancellationToken cancellationToken)
        => BeginUpgradesAsync(
            new[] { new ConnectorPackageUpgradeRequest(packageId, candidate) },
            cancellationToken);

    /// <summary>
    /// Records a Requested pending upgrade for each listed family in one write. All candidates must
    /// share a release set, configuration revision and graph hash. Argument checks run before the
    /// gate is taken, so bad input never touches the file.
    /// </summary>
    public Task<ConnectorPackageSelectionState> BeginUpgradesAsync(
        IReadOnlyList<ConnectorPackageUpgradeRequest> upgrades,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(upgrades);
        // An empty batch is rejected, which also guarantees that the Distinct checks below see at
        // least one value.
        if (upgrades.Count == 0)
        {
            throw new ArgumentException(
                "At least one connector package upgrade is required.",
                nameof(upgrades));
        }

        // Case-insensitive set used inside the Select to catch a family listed twice, even in
        // different casing; ToArray runs the lambda once per request.
        var packageIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ConnectorPackageUpgradeRequest[] normalized = upgrades
            .Select(upgrade =>
            {
                ArgumentNullException.ThrowIfNull(upgrade);
                string packageId = NormalizePackageId(upgrade.PackageId);
                if (!packageIds.Add(packageId))
                {
                    throw new ArgumentException(
                        $"Package family '{packageId}' is listed more than once.",
                        nameof(upgrades));
                }

                return new ConnectorPackageUpgradeRequest(
                    packageId,
                    NormalizePackage(upgrade.Candidate, requireReleaseMetadata: true, packageId));
            })
            .ToArray();
        // The batch is non-empty, so the distinct count is at least 1 and any other count means
        // candidates disagree, for example release sets "r1" and "r2" give 2. Comparisons are
        // ordinal because stable identifiers keep their casing.
        if (normalized.Select(upgrade => upgrade.Candidate.ReleaseSetId).Distinct(StringComparer.Ordinal).Count() != 1)
        {
            throw new ArgumentException(
                "Every package in a batch must belong to the same release set.",
                nameof(upgrades));
        }
        if (normalized.Select(upgrade => upgrade.Candidate.ConfigurationRevision).Distinct(StringComparer.Ordinal).Count() != 1)
        {
            throw new ArgumentException(
                "Every package in a batch must use the same configuration revision.",
                nameof(upgrades));
        }
        if (normalized.Select(upgrade => upgrade.Candidate.GraphHash).Distinct(StringComparer.Ordinal).Count() != 1)
        {
            throw new ArgumentException(
                "Every package in a batch must use the same release-set graph hash.",
                nameof(upgrades));
        }

        return MutateAsync(state =>
        {
            string releaseSetId = normalized[0].Candidate.ReleaseSetId;
            // Families already pending in this release set come from an earlier call; a retry must
            // then name exactly those families, for example pending {a, b} with a request for only
            // {a} throws.
            string[] pendingReleaseSetPackages = state.Packages
                .Where(family => String.Equals(family.PendingUpgrade?.Candidate.ReleaseSetId, releaseSetId, StringComparison.Ordinal))
                .Select(family => family.PackageId)
                .ToArray();
            if (pendingReleaseSetPackages.Length > 0)
            {
                EnsureExactReleaseSetPackages(
                    pendingReleaseSetPackages,
                    normalized.Select(upgrade => upgrade.PackageId),
                    "resume");
            }
            // A release set that any family still holds as its current or previous package cannot
            // be started again.
            string[] retainedReleaseSetPackages = state.Packages
                .Where(family => String.Equals(family.CurrentKnownGood.ReleaseSetId, releaseSetId, StringComparison.Ordinal) ||
                                 String.Equals(family.PreviousKnownGood?.ReleaseSetId, releaseSetId, StringComparison.Ordinal))
                .Select(family => family.PackageId)
                .ToArray();
            if (retainedReleaseSetPackages.Length > 0)
            {
                throw new InvalidOperationException(
                    $"Release set '{releaseSetId}' already has a durable package selection and cannot be reused.");
            }
            var replacements = new List<ConnectorPackageFamilySelection>(normalized.Length);
            bool changed = false;
            foreach (ConnectorPackageUpgradeRequest upgrade in normalized)
            {
                // Every listed family must already exist; InitializeFamilyAsync creates the
                // records.
                ConnectorPackageFamilySelection selection = RequireFamily(state, upgrade.PackageId);
                // An unfinalized retirement blocks a new upgrade, matching the ValidateState rule
                // that pending and previous packages never coexist.
                if (selection.PreviousKnownGood is not null)
                {
                    throw new InvalidOperationException(
                        $"Package family '{selection.PackageId}' cannot start another upgrade until the previous generation retirement is finalized.");
                }
                // SamePackage compares only version, hash and directory, so a candidate differing
                // only in release metadata still counts as the current package.
                if (SamePackage(selection.CurrentKnownGood, upgrade.Candidate))
                {
                    throw new InvalidOperationException(
                        $"Package family '{selection.PackageId}' already selects the requested package.");
                }
                if (selection.PendingUpgrade is not null)
                {
                    // An identical Requested upgrade is kept as-is, so replaying a batch that was
                    // already written leaves changed false and writes nothing; a Staged or
                    // RollbackBlocked pending upgrade, or a different candidate, is a conflict.
                    if (selection.PendingUpgrade.Phase == ConnectorPackageUpgradePhase.Requested &&
                        PackagesEqual(selection.PendingUpgrade.Candidate, upgrade.Candidate))
                    {
                        replacements.Add(selection);
                        continue;
                    }

                    throw new InvalidOperationException(
                        $"Package family '{selection.PackageId}' already has a pending upgrade.");
                }

                changed = true;
                replacements.Add(selection with
                {
                    PendingUpgrade = new ConnectorPendingPackageUpgrade
                    {
                        Phase = ConnectorPackageUpgradePhase.Requested,
                        Candidate = upgrade.Candidate,
                    },
                });
            }

            // Returning null tells MutateAsync to return the current state without writing or
            // bumping the revision.
            return changed ? ReplaceFamilies(state, replacements) : null;
        }, cancellationToken);
    }

    /// <summary>
    /// Single-family form of MarkReleaseSetStagedAsync.
    /// </summary>
    public Task<ConnectorPackageSelectionState> MarkStagedAsync(
        string packageId,
        string releaseSetId,
        CancellationToken cancellationToken)
        => MarkReleaseSetStagedAsync(releaseSetId, new[] { packageId }, cancellationToken);

    /// <summary>
    /// Moves every pending family of a release set from Requested to Staged in one write; families
    /// already Staged are kept, so a replay is a no-op.
    /// </summary>
    public Task<ConnectorPackageSelectionState> MarkReleaseSetStagedAsync(
        string releaseSetId,
        IReadOnlyList<string> packageIds,
        CancellationToken cancellationToken)
    {
        string normalizedReleaseSetId = RequireStableIdentifier(releaseSetId, nameof(releaseSetId));
        IReadOnlyList<string> normalizedPackageIds = NormalizePackageIdBatch(
            packageIds,
            nameof(packageIds));
        return MutateAsync(state =>
        {
            // The requested IDs must match exactly the families pending in this release set; if
            // none are pending, the persisted set is empty and any request throws.
            EnsureExactReleaseSetPackages(
                state.Packages
                    .Where(family => string.Equals(
                        family.PendingUpgrade?.Candidate.ReleaseSetId,
                        normalizedReleaseSetId,
                        StringComparison.Ordinal))
                    .Select(family => family.PackageId),
                normalizedPackageIds,
                "stage");
            var replacements = new List<ConnectorPackageFamilySelection>(normalizedPackageIds.Count);
            bool changed = false;
            // The IDs arrive sorted ordinally from NormalizePackageIdBatch, so replacements are
            // built in a stable order.
            foreach (string normalizedId in normalizedPackageIds)
            {
                ConnectorPackageFamilySelection family = RequirePendingRelease(
                state,
                normalizedId,
                normalizedReleaseSetId);
                // The null-forgiving operator relies on RequirePendingRelease having thrown when
                // PendingUpgrade is null.
                if (family.PendingUpgrade!.Phase == ConnectorPackageUpgradePhase.Staged)
                {
                    replacements.Add(family);
                    continue;
                }
                // Only Requested can advance; a RollbackBlocked upgrade cannot return to Staged.
                if (family.PendingUpgrade.Phase != ConnectorPackageUpgradePhase.Requested)
                {
                    throw new InvalidOperationException(
                        $"Package family '{family.PackageId}' cannot be staged from " +
                        $"phase '{family.PendingUpgrade.Phase}'.");
                }
                changed = true;
                replacements.Add(family with
                {
                    PendingUpgrade = family.PendingUpgrade with
                    {
                        Phase = ConnectorPackageUpgradePhase.Staged,
                    },
                });
            }
            // If every family was already Staged, nothing is written.
            return changed ? ReplaceFamilies(state, replacements) : null;
        }, cancellationToken);
    }

    /// <summary>
    /// Single-family form of MarkReleaseSetRollbackBlockedAsync.
    /// </summary>
    public Task<ConnectorPackageSelectionState> MarkRollbackBlockedAsync(
        string packageId,
        string releaseSetId,
        CancellationToken cancellationToken)
        => MarkReleaseSetRollbackBlockedAsync(
            releaseSetId,
            new[] { packageId },
            cancellationToken);

    /// <summary>
    /// Parks a staged release set in RollbackBlocked; after that, staging, commit and rollback all
    /// refuse it, and ResolveReleaseSetRollbackBlockedAsync is the method that clears it.
    /// </summary>
    public Task<ConnectorPackageSelectionState> MarkReleaseSetRollbackBlockedAsync(
        string releaseSetId,
        IReadOnlyList<string> packageIds,
        CancellationToken cancellationToken)
    {
        string normalizedReleaseSetId = RequireStableIdentifier(releaseSetId, nameof(releaseSetId));
        IReadOnlyList<string> normalizedPackageIds = NormalizePackageIdBatch(
            packageIds,
            nameof(packageIds));
        return MutateAsync(state =>
        {
            // Same exact-membership rule as staging: the request must list every family pending in
            // the release set.
            EnsureExactReleaseSetPackages(
                state.Packages
                    .Where(family => string.Equals(
                        family.PendingUpgrade?.Candidate.ReleaseSetId,
                        normalizedReleaseSetId,
                        StringComparison.Ordinal))
                    .Select(family => family.PackageId),
                normalizedPackageIds,
                "block rollback");
            var replacements = new List<ConnectorPackageFamilySelection>(normalizedPackageIds.Count);
            bool changed = false;
            foreach (string normalizedId in normalizedPackageIds)
            {
                ConnectorPackageFamilySelection selection = RequirePendingRelease(
                    state,
                    normalizedId,
                    normalizedReleaseSetId);
                // Families already blocked are kept, so repeating the call writes nothing.
                if (selection.PendingUpgrade!.Phase == ConnectorPackageUpgradePhase.RollbackBlocked)
                {
                    replacements.Add(selection);
                    continue;
                }
                // Requested upgrades cannot be blocked; they have to be staged first.
                if (selection.PendingUpgrade.Phase != ConnectorPackageUpgradePhase.Staged)
                {
                    throw new InvalidOperationException(
                        $"Package family '{selection.PackageId}' can enter rollback-blocked state only from Staged.");
                }
                changed = true;
                replacements.Add(selection with
                {
                    PendingUpgrade = selection.PendingUpgrade with
                    {
                        Phase = ConnectorPackageUpgradePhase.RollbackBlocked,
                    },
                });
            }
            return changed ? ReplaceFamilies(state, replacements) : null;
        }, cancellationToken);
    }

    /// <summary>
    /// Single-family form of ResolveReleaseSetRollbackBlockedAsync.
    /// </summary>
    public Task<ConnectorPackageSelectionState> ResolveRollbackBlockedAsync(
        string packageId,
        string releaseSetId,
        CancellationToken cancellationToken)
        => ResolveReleaseSetRollbackBlockedAsync(
            releaseSetId,
            new[] { packageId },
            cancellationToken);

    /// <summary>
    /// Clears the pending upgrade of every RollbackBlocked family in the release set, leaving each
    /// family on its current known-good package. A repeat call throws rather than doing nothing,
    /// because the families no longer have pending upgrades and the membership check sees an empty
    /// set.
    /// </summary>
    public Task<ConnectorPackageSelectionState> ResolveReleaseSetRollbackBlockedAsync(
        string releaseSetId,
        IReadOnlyList<string> packageIds,
        CancellationToken cancellationToken)
    {
        string normalizedReleaseSetId = RequireStableIdentifier(releaseSetId, nameof(releaseSetId));
        IReadOnlyList<string> normalizedPackageIds = NormalizePackageIdBatch(
            packageIds,
            nameof(packageIds));
        return MutateAsync(state =>
        {
            EnsureExactReleaseSetPackages(
                state.Packages
                    .Where(family => string.Equals(
                        family.PendingUpgrade?.Candidate.ReleaseSetId,
                        normalizedReleaseSetId,
                        StringComparison.Ordinal))
                    .Select(family => family.PackageId),
                normalizedPackageIds,
                "resolve blocked rollback");
            var replacements = new List<ConnectorPackageFamilySelection>(normalizedPackageIds.Count);
            foreach (string normalizedId in normalizedPackageIds)
            {
                ConnectorPackageFamilySelection selection = RequirePendingRelease(
                    state,
                    normalizedId,
                    normalizedReleaseSetId);
                if (selection.PendingUpgrade!.Phase != ConnectorPackageUpgradePhase.RollbackBlocked)
                {
                    throw new InvalidOperationException(
                        $"Package family '{selection.PackageId}' is not awaiting rollback recovery.");
                }
                // Only the pending upgrade is dropped; CurrentKnownGood and PreviousKnownGood are
                // untouched.
                replacements.Add(selection with { PendingUpgrade = null });
            }
            // Always writes: every listed family was checked to be RollbackBlocked, so each
            // replacement differs from the stored record.
            return ReplaceFamilies(state, replacements);
        }, cancellationToken);
    }

    /// <summary>
    /// Single-family commit with no unchanged package, so the family must be staged in the release
    /// set or have already committed it.
    /// </summary>
    public Task<ConnectorPackageSelectionState> CommitActivatedAsync(
        string packageId,
        string releaseSetId,
        CancellationToken cancellationToken)
        => CommitReleaseSetAsync(
            releaseSetId,
            new[] { new ConnectorPackageReleaseCommit(packageId) },
            cancellationToken);

    public Task<ConnectorPackageSelectionState> CommitDisabledAsync(
        string packageId,
        string releaseSetId,
        CancellationToken cancellationToken)
        => CommitReleaseSetAsync(
            releaseSetId,
            new[] { new ConnectorPackageReleaseCommit(packageId) },
            cancellationToken);

    /// <summary>
    /// Promotes a staged release set: each upgraded family's candidate becomes current and its old
    /// current becomes previous. Commits carrying an UnchangedPackage name families that keep their
    /// package but adopt the release metadata. A replay after a successful write matches the
    /// already-committed families and writes nothing.
    /// </summary>
    public Task<ConnectorPackageSelectionState> CommitReleaseSetAsync(
        string releaseSetId,
        IReadOnlyList<ConnectorPackageReleaseCommit> commits,
        CancellationToken cancellationToken)
    {
        string normalizedReleaseSetId = RequireStableIdentifier(releaseSetId, nameof(releaseSetId));
        ArgumentNullException.ThrowIfNull(commits);
        if (commits.Count == 0)
        {
            throw new ArgumentException(
                "At least one connector package commit is required.",
                nameof(commits));
        }
        // Same duplicate detection as BeginUpgradesAsync, with IDs lowercased before comparison.
        var packageIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ConnectorPackageReleaseCommit[] normalized = commits
            .Select(commit =>
            {
                ArgumentNullException.ThrowIfNull(commit);
                string packageId = NormalizePackageId(commit.PackageId);
                if (!packageIds.Add(packageId))
                {
                    throw new ArgumentException(
                        $"Package family '{packageId}' is listed more than once.",
                        nameof(commits));
                }
                // The unchanged package gets the strict candidate normalization, so it must carry
                // release set, configuration revision and graph hash.
                ConnectorSelectedPackage? unchanged = commit.UnchangedPackage is null
                    ? null
                    : NormalizePackage(commit.UnchangedPackage, requireReleaseMetadata: true, packageId);
                // An unchanged package tagged with another release set, for example "r2" in a
                // commit of "r1", is rejected before the lock is taken.
                if (unchanged is not null &&
                    !String.Equals(unchanged.ReleaseSetId, normalizedReleaseSetId, StringComparison.Ordinal))
                {
                    throw new ArgumentException(
                        $"Unchanged package family '{packageId}' belongs to another release set.",
                        nameof(commits));
                }
                return commit with { PackageId = packageId, UnchangedPackage = unchanged };
            })
            .ToArray();

        return MutateAsync(state =>
        {
            // Families still pending in the release set must be exactly the commits without an
            // unchanged package; unchanged commits are checked per family below.
            string[] participatingPackages = state.Packages
                .Where(family => String.Equals(
                    family.PendingUpgrade?.Candidate.ReleaseSetId,
                    normalizedReleaseSetId,
                    StringComparison.Ordinal))
                .Select(family => family.PackageId)
                .ToArray();
            if (participatingPackages.Length > 0)
            {
                EnsureExactReleaseSetPackages(
                    participatingPackages,
                    normalized.Where(commit => commit.UnchangedPackage is null).Select(commit => commit.PackageId),
                    "commit");
            }
            else
            {
                // With nothing pending this is treated as a replay: every commit, unchanged ones
                // included, must match exactly the families whose current package is already in
                // the release set. A commit for a release set no family holds fails here, since
                // the persisted set is empty.
                EnsureExactReleaseSetPackages(
                    state.Packages
                        .Where(family => String.Equals(
                            family.CurrentKnownGood.ReleaseSetId,
                            normalizedReleaseSetId,
                            StringComparison.Ordinal))
                        .Select(family => family.PackageId),
                    normalized.Select(commit => commit.PackageId),
                    "resume commit");
            }

            var replacements = new List<ConnectorPackageFamilySelection>(normalized.Length);
            bool changed = false;
            foreach (ConnectorPackageReleaseCommit commit in normalized)
            {
                ConnectorPackageFamilySelection selection = RequireFamily(state, commit.PackageId);
                ConnectorSelectedPackage? unchanged = commit.UnchangedPackage;
                if (unchanged is not null)
                {
                    // An unchanged family must be idle, with no pending upgrade and no retirement
                    // to finalize.
                    if (selection.PendingUpgrade is not null || selection.PreviousKnownGood is not null)
                    {
                        throw new InvalidOperationException(
                            $"Unchanged package family '{selection.PackageId}' has an unfinished transition.");
                    }
                    // Identity must still match the package the caller validated; metadata may
                    // differ and is handled next.
                    if (!SamePackage(selection.CurrentKnownGood, unchanged))
                    {
                        throw new InvalidOperationException(
                            $"Unchanged package family '{selection.PackageId}' no longer selects the validated package.");
                    }
                    // Equal in every field means nothing to record; otherwise the current package
                    // is replaced by the unchanged one, adopting its release set, configuration
                    // revision and graph hash.
                    if (PackagesEqual(selection.CurrentKnownGood, unchanged))
                    {
                        replacements.Add(selection);
                    }
                    else
                    {
                        changed = true;
                        replacements.Add(selection with { CurrentKnownGood = unchanged });
                    }
                    continue;
                }

                // A missing pending upgrade is accepted only when the family already committed
                // this release set, which keeps replays idempotent.
                if (selection.PendingUpgrade is null)
                {
                    if (!String.Equals(
                        selection.CurrentKnownGood.ReleaseSetId,
                        normalizedReleaseSetId,
                        StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(
                            $"Package family '{selection.PackageId}' has no pending upgrade to commit.");
                    }
                    replacements.Add(selection);
                    continue;
                }
                // A family pending in a different release set cannot be committed under this one.
                if (!String.Equals(
                    selection.PendingUpgrade.Candidate.ReleaseSetId,
                    normalizedReleaseSetId,
                    StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"Package family '{selection.PackageId}' belongs to another release set.");
                }
                // Requested and RollbackBlocked upgrades cannot be committed.
                if (selection.PendingUpgrade.Phase != ConnectorPackageUpgradePhase.Staged)
                {
                    throw new InvalidOperationException(
                        $"Package family '{selection.PackageId}' must be staged before commit.");
                }
                // The old current moves to PreviousKnownGood, where it stays until
                // FinalizeRetirementsAsync clears it or RollbackReleaseSetAsync restores it; for
                // example current v1 with staged v2 becomes current v2, previous v1.
                changed = true;
                replacements.Add(selection with
                {
                    CurrentKnownGood = selection.PendingUpgrade.Candidate,
                    PreviousKnownGood = selection.CurrentKnownGood,
                    PendingUpgrade = null,
                });
            }

            return changed ? ReplaceFamilies(state, replacements) : null;
        }, cancellationToken);
    }

    /// <summary>
    /// Single-family form of FinalizeRetirementsAsync.
    /// </summary>
    public Task<ConnectorPackageSelectionState> FinalizeRetirementAsync(
        string packageId,
        string releaseSetId,
        CancellationToken cancellationToken)
        => FinalizeRetirementsAsync(
            releaseSetId,
            new[] { packageId },
            cancellationToken);

    /// <summary>
    /// Drops PreviousKnownGood for the committed families of a release set, after which rollback to
    /// the old package is no longer possible and the family may begin another upgrade.
    /// </summary>
    public Task<ConnectorPackageSelectionState> FinalizeRetirementsAsync(
        string releaseSetId,
        IReadOnlyList<string> packageIds,
        CancellationToken cancellationToken)
    {
        string normalizedReleaseSetId = RequireStableIdentifier(releaseSetId, nameof(releaseSetId));
        IReadOnlyList<string> normalizedPackageIds = NormalizePackageIdBatch(
            packageIds,
            nameof(packageIds));
        return MutateAsync(state =>
        {
            // Families still holding a previous package under this release set must be listed
            // together; when none remain, for example after a completed finalize, the check is
            // skipped so a replay can proceed.
            string[] retirementPackages = state.Packages
                .Where(family => family.PreviousKnownGood is not null &&
                                 String.Equals(
                                     family.CurrentKnownGood.ReleaseSetId,
                                     normalizedReleaseSetId,
                                     StringComparison.Ordinal))
                .Select(family => family.PackageId)
                .ToArray();
            if (retirementPackages.Length > 0)
            {
                EnsureExactReleaseSetPackages(
                    retirementPackages,
                    normalizedPackageIds,
                    "finalize retirement");
            }

            var replacements = new List<ConnectorPackageFamilySelection>(normalizedPackageIds.Count);
            bool changed = false;
            foreach (string normalizedId in normalizedPackageIds)
            {
                // Each listed family must have no pending upgrade and its current package must be
                // in this release set, even if there is nothing left to retire.
                ConnectorPackageFamilySelection selection = RequireFamily(state, normalizedId);
                if (selection.PendingUpgrade is not null)
                {
                    throw new InvalidOperationException(
                        $"Package family '{selection.PackageId}' still has a pending upgrade.");
                }
                if (!String.Equals(
                    selection.CurrentKnownGood.ReleaseSetId,
                    normalizedReleaseSetId,
                    StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"Package family '{selection.PackageId}' belongs to another release set.");
                }
                // Families already retired are kept unchanged, so a repeat call writes nothing.
                if (selection.PreviousKnownGood is null)
                {
                    replacements.Add(selection);
                    continue;
                }
                changed = true;
                replacements.Add(selection with { PreviousKnownGood = null });
            }
            return changed ? ReplaceFamilies(state, replacements) : null;
        }, cancellationToken);
    }

    /// <summary>
    /// Single-family form of RollbackReleaseSetAsync.
    /// </summary>
    public Task<ConnectorPackageSelectionState> RollbackAsync(
        string packageId,
        string releaseSetId,
        CancellationToken cancellationToken)
        => RollbackReleaseSetAsync(
            releaseSetId,
            new[] { packageId },
            cancellationToken);

    /// <summary>
    /// Undoes a release set: pending upgrades in the set are discarded, and committed but
    /// unfinalized families go back to their previous package. Example: current v1 and a commit of
    /// v2 in "r1" give current v2, previous v1; rolling back "r1" restores current v1 with no
    /// previous, and a second rollback of "r1" finds the family outside the set and writes nothing.
    /// </summary>
    public Task<ConnectorPackageSelectionState> RollbackReleaseSetAsync(
        string releaseSetId,
        IReadOnlyList<string> packageIds,
        CancellationToken cancellationToken)
    {
        string normalizedReleaseSetId = RequireStableIdentifier(releaseSetId, nameof(releaseSetId));
        IReadOnlyList<string> normalizedPackageIds = NormalizePackageIdBatch(
            packageIds,
            nameof(packageIds));
        return MutateAsync(state =>
        {
            // Participants are families pending in the set plus families that committed the set
            // and still have a previous package; finalized families are not participants.
            string[] selectedPackages = state.Packages
                .Where(family =>
                    String.Equals(
                        family.PendingUpgrade?.Candidate.ReleaseSetId,
                        normalizedReleaseSetId,
                        StringComparison.Ordinal) ||
                    (family.PendingUpgrade is null &&
                     family.PreviousKnownGood is not null &&
                     String.Equals(
                         family.CurrentKnownGood.ReleaseSetId,
                         normalizedReleaseSetId,
                         StringComparison.Ordinal)))
                .Select(family => family.PackageId)
                .ToArray();
            // Skipped when nothing participates, so replays after a complete rollback go straight
            // to the per-family loop.
            if (selectedPackages.Length > 0)
            {
                EnsureExactReleaseSetPackages(
                    selectedPackages,
                    normalizedPackageIds,
                    "roll back");
            }

            var replacements = new List<ConnectorPackageFamilySelection>(normalizedPackageIds.Count);
            bool changed = false;
            foreach (string normalizedId in normalizedPackageIds)
            {
                ConnectorPackageFamilySelection selection = RequireFamily(state, normalizedId);
                if (selection.PendingUpgrade is not null)
                {
                    if (!String.Equals(
                        selection.PendingUpgrade.Candidate.ReleaseSetId,
                        normalizedReleaseSetId,
                        StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(
                            $"Package family '{selection.PackageId}' belongs to another release set.");
                    }
                    // RollbackBlocked upgrades are refused here;
                    // ResolveReleaseSetRollbackBlockedAsync is the method that clears them.
                    if (selection.PendingUpgrade.Phase == ConnectorPackageUpgradePhase.RollbackBlocked)
                    {
                        throw new InvalidOperationException(
                            $"Package family '{selection.PackageId}' requires explicit rollback recovery.");
                    }

                    // Requested and Staged upgrades are simply discarded; the current package was
                    // never replaced, so nothing else changes.
                    changed = true;
                    replacements.Add(selection with { PendingUpgrade = null });
                    continue;
                }
                // A family whose current package is outside the set, for example one already
                // rolled back, is kept as-is.
                if (!String.Equals(
                    selection.CurrentKnownGood.ReleaseSetId,
                    normalizedReleaseSetId,
                    StringComparison.Ordinal))
                {
                    replacements.Add(selection);
                    continue;
                }
                // A family whose current package is in the set but has no previous package has had
                // its retirement finalized, and that is treated as an error rather than skipped.
                if (selection.PreviousKnownGood is null)
                {
                    throw new InvalidOperationException(
                        $"Package family '{selection.PackageId}' has no previous package available for rollback.");
                }
                changed = true;
                replacements.Add(selection with
                {
                    CurrentKnownGood = selection.PreviousKnownGood,
                    PreviousKnownGood = null,
                });
            }

            return changed ? ReplaceFamilies(state, replacements) : null;
        }, cancellationToken);
    }

    /// <summary>Resolves a package artifact beneath the validated data directory.</summary>
    public string ResolvePackageDirectory(ConnectorSelectedPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        // The canonical relative form is checked first, so ".." segments, backslashes, colons and
        // rooted values are rejected before any path is built.
        ValidateRelativePackageDirectory(package.PackageDirectory, "packageDirectory");
        // Forward slashes become the platform separator and the path is resolved against the data
        // directory; for example "packages/a-1.0.0" becomes "<data>/packages/a-1.0.0".
        string fullPath = Path.GetFullPath(
            package.PackageDirectory.Replace('/', Path.DirectorySeparatorChar),
            _dataDirectory);
        // The relative path back from the data directory is a second guard: ".", a result of "..",
        // one starting with ".." plus a separator, or a rooted result for another drive means the
        // full path is not beneath the data directory.
        string relative = Path.GetRelativePath(_dataDirectory, fullPath);
        if (relative == ".." || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) ||
            Path.IsPathRooted(relative))
        {
            throw new InvalidDataException(
                "Connector package directory escapes the supplied data directory.");
        }
        // The directory must already exist; callers get InvalidDataException rather than a path to
        // create.
        if (!Directory.Exists(fullPath))
        {
            throw new InvalidDataException("Selected connector package directory does not exist.");
        }
        // Every existing component from the data directory down to the package directory is
        // checked, so a symbolic link anywhere on the way is refused.
        EnsureNoExistingReparsePoint(
            fullPath,
            () => new InvalidDataException(
                "Selected connector package directory traverses a symbolic link or reparse point."));

        return fullPath;
    }

    /// <summary>Converts a fully qualified staged package directory into the canonical relative form.</summary>
    public string GetRelativePackageDirectory(string packageDirectory)
    {
        // Only fully qualified paths are accepted, so the mapping never depends on the current
        // directory.
        if (string.IsNullOrWhiteSpace(packageDirectory) || !Path.IsPathFullyQualified(packageDirectory))
        {
            throw new ArgumentException(
                "Staged connector package directory must be fully qualified.",
                nameof(packageDirectory));
        }

        // Trimming the trailing separator keeps the computed relative path free of an empty last
        // segment.
        string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageDirectory));
        // Same escape check as ResolvePackageDirectory; passing the data directory itself yields
        // ".", which the canonical-form check below rejects.
        string relative = Path.GetRelativePath(_dataDirectory, fullPath);
        if (relative == ".." || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) ||
            Path.IsPathRooted(relative))
        {
            throw new ArgumentException(
                "Staged connector package directory must be inside the supplied data directory.",
                nameof(packageDirectory));
        }

        // Separators are converted to '/' so the stored form is the same on every platform; where
        // an alternate separator exists it maps to '/' as well.
        string canonical = relative.Replace(Path.DirectorySeparatorChar, '/');
        if (Path.AltDirectorySeparatorChar != Path.DirectorySeparatorChar)
        {
            canonical = canonical.Replace(Path.AltDirectorySeparatorChar, '/');
        }
        // Validation runs on the canonical form, so characters or reserved names that the file
        // system accepted are still refused here.
        ValidateRelativePackageDirectory(canonical, nameof(packageDirectory));
        EnsureNoExistingReparsePoint(
            fullPath,
            () => new ArgumentException(
                "Staged connector package directory traverses a symbolic link or reparse point.",
                nameof(packageDirectory)));
        return canonical;
    }
    /// <summary>
    /// Walks from the data directory one segment at a time and throws the supplied exception at the
    /// first reparse point, the data directory itself included. The walk stops at the first
    /// component that does not exist, since nothing below it can exist.
    /// </summary>
    private void EnsureNoExistingReparsePoint(string fullPath, Func<Exception> exceptionFactory)
    {
        string relative = Path.GetRelativePath(_dataDirectory, fullPath);
        string current = _dataDirectory;
        if (IsExistingReparsePoint(current))
        {
            throw exceptionFactory();
        }
        // Splitting on the platform separator matches the output of Path.GetRelativePath.
        foreach (string segment in relative.Split(
            Path.DirectorySeparatorChar,
            StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if (IsExistingReparsePoint(current))
            {
                throw exceptionFactory();
            }
            if (!File.Exists(current) && !Directory.Exists(current))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Reads the file attributes and reports the reparse-point flag; a missing file or directory
    /// counts as not a reparse point, while other errors such as access denied propagate.
    /// </summary>
    private static bool IsExistingReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception exception)
            when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// The single write path for every transition: take the process gate, then the lock file, read
    /// and validate, apply the transition, and write only when it returns a new state.
    /// </summary>
    private async Task<ConnectorPackageSelectionState> MutateAsync(
        Func<ConnectorPackageSelectionState, ConnectorPackageSelectionState?> transition,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using FileStream stateLock = await AcquireStateFileLockAsync(cancellationToken)
                .ConfigureAwait(false);
            ConnectorPackageSelectionState current = await ReadLockedAsync(cancellationToken)
                .ConfigureAwait(false);
            // The transition sees validated state and throws to abort; no file is touched in that
            // case.
            ConnectorPackageSelectionState? next = transition(current);
            if (next is null)
            {
                return current;
            }

            // Revision increases by exactly one per write; at long.MaxValue the checked addition
            // throws OverflowException before anything is written.
            ConnectorPackageSelectionState candidate = next with { Revision = checked(current.Revision + 1) };
            // The new state is validated before it reaches disk, so a transition cannot persist a
            // state that ReadLockedAsync would reject.
            ValidateState(candidate);
            await WriteLockedAsync(candidate, cancellationToken).ConfigureAwait(false);
            return candidate;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Callers hold both the gate and the lock file. Files in the 1.1.0 schema are lifted to 1.2.0
    /// in memory, and every result then passes ValidateState.
    /// </summary>
    private async Task<ConnectorPackageSelectionState> ReadLockedAsync(CancellationToken cancellationToken)
    {
        // A missing file is the initial state: Empty has revision 0, so the first write produces
        // revision 1.
        if (!File.Exists(_statePath))
        {
            return ConnectorPackageSelectionState.Empty;
        }

        try
        {
            await using var stream = new FileStream(
                _statePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 16 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // Deserialization uses the strict options, so unknown properties, explicit nulls and
            // non-canonical enum names raise JsonException, which the catch block turns into
            // InvalidDataException.
            ConnectorPackageSelectionState state = await JsonSerializer.DeserializeAsync<ConnectorPackageSelectionState>(
                    stream,
                    ConnectorPackageSelectionJson.Options,
                    cancellationToken)
                .ConfigureAwait(false) ??
                     throw new InvalidDataException(
                         "Connector package selection state cannot be null.");
            // Version and URI must both name 1.1.0 for the migration; any other pairing stays as
            // read and ValidateState rejects it unless it is exactly 1.2.0.
            if (state.SchemaVersion == "1.1.0" &&
                state.SchemaUri == "urn:sollevia:data-agent:connector-package-selection-state:1.1.0")
            {
                // Packages is checked for null here because the Any call would otherwise throw;
                // files in the 1.1.0 form must not carry host consumers, since WriteLockedAsync
                // writes that form only when no family has any.
                if (state.Packages is null ||
                    state.Packages.Any(family =>
                        family is null ||
                        family.CurrentKnownGood?.HostConsumers is not null ||
                        family.PreviousKnownGood?.HostConsumers is not null ||
                        family.PendingUpgrade?.Candidate?.HostConsumers is not null))
                {
                    throw new InvalidDataException(
                        "Legacy package selections cannot declare host consumers.");
                }

                // Only the schema markers change; revision and families are kept, and the file is
                // not rewritten until the next transition.
                state = state with
                {
                    SchemaVersion = "1.2.0",
                    SchemaUri = "urn:sollevia:data-agent:connector-package-selection-state:1.2.0",
                };
            }
            ValidateState(state);
            return state;
        }
        catch (JsonException exception)
        {
            // Keeps the JsonException as the inner exception; IO errors and ValidateState failures
            // pass through this catch unwrapped.
            throw new InvalidDataException(
                "Connector package selection state is malformed or violates its JSON contract.",
                exception);
        }
    }

    /// <summary>
    /// Writes to a fresh temporary file in the data directory, forces it to disk and renames it
    /// over the state file, so this method never writes the state file in place.
    /// </summary>
    private async Task WriteLockedAsync(
        ConnectorPackageSelectionState state,
        CancellationToken cancellationToken)
    {
        // Host consumers are the only addition checked here; without any, the state is written
        // with the 1.1.0 markers, which ReadLockedAsync lifts back to 1.2.0 on the next read.
        bool usesExtendedMetadata = state.Packages.Any(family =>
            family.CurrentKnownGood.HostConsumers is not null ||
            family.PreviousKnownGood?.HostConsumers is not null ||
            family.PendingUpgrade?.Candidate.HostConsumers is not null);
        ConnectorPackageSelectionState serialized = usesExtendedMetadata
            ? state
            : state with
            {
                SchemaVersion = "1.1.0",
                SchemaUri = "urn:sollevia:data-agent:connector-package-selection-state:1.1.0",
            };
        Directory.CreateDirectory(_dataDirectory);
        // A new GUID gives each write its own name, and CreateNew fails rather than overwrite an
        // existing file.
        string temporaryPath = Path.Combine(
            _dataDirectory,
            $"{OwnedTemporaryFilePrefix}{Guid.NewGuid():N}{OwnedTemporaryFileSuffix}");
        try
        {
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 16 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(
                        stream,
                        serialized,
                        ConnectorPackageSelectionJson.Options,
                        cancellationToken)
                    .ConfigureAwait(false);
                // FlushAsync empties the stream buffer, and Flush(true) then asks the operating
                // system to persist the bytes before the rename.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            // The optional hook runs after the flush and before the rename, so an exception
            // returned here leaves the previous state file in place.
            Exception? failure = _writeFailureFactory?.Invoke(
                ConnectorPackageSelectionWriteStage.TemporaryFileFlushed);
            if (failure is not null)
            {
                throw failure;
            }
            // Replaces any existing state file with the finished temporary file.
            File.Move(temporaryPath, _statePath, overwrite: true);
        }
        finally
        {
            // After a successful rename the temporary path no longer exists; otherwise this
            // removes the leftover file, ignoring IO and permission errors.
            TryDelete(temporaryPath);
        }
    }

    /// <summary>
    /// Opens the lock file with FileShare.None; while any other handle is open, in this or another
    /// process, the open fails with IOException and is retried.
    /// </summary>
    private async Task<FileStream> AcquireStateFileLockAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_dataDirectory);
        // Each attempt checks cancellation first, and the delay between attempts also observes the
        // token.
        for (int attempt = 0; attempt < MaximumLockAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The returned stream is the lock itself; callers keep it in an await using block,
                // so the lock lasts until it is disposed.
                return new FileStream(
                    _lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.Asynchronous | FileOptions.WriteThrough);
            }
            catch (IOException) when (attempt + 1 < MaximumLockAttempts)
            {
                // On the last attempt the filter is false, so that IOException escapes to the
                // caller instead of being retried.
                await Task.Delay(TimeSpan.FromMilliseconds(25), cancellationToken).ConfigureAwait(false);
            }
        }

        return new FileStream(
            _lockPath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: 1,
            FileOptions.Asynchronous | FileOptions.WriteThrough);
    }

    /// <summary>
    /// Best-effort delete for temporary files; File.Delete does not throw for a missing file, and
    /// IO or permission failures are swallowed.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The temporary path cannot affect the committed strict state.
        }
    }

    /// <summary>
    /// Convenience overload for a single replacement.
    /// </summary>
    private static ConnectorPackageSelectionState ReplaceFamily(
        ConnectorPackageSelectionState state,
        ConnectorPackageFamilySelection replacement)
        => ReplaceFamilies(state, new[] { replacement });

    /// <summary>
    /// Merges replacements into the family list: stored families with a replaced ID are dropped,
    /// replacements appended, and the result sorted ordinally so the file order is deterministic;
    /// for example stored [b, c] with replacement [a] gives [a, b, c].
    /// </summary>
    private static ConnectorPackageSelectionState ReplaceFamilies(
        ConnectorPackageSelectionState state,
        IReadOnlyList<ConnectorPackageFamilySelection> replacements)
    {
        // IDs compare case-insensitively, matching FindFamily, so a replacement never sits beside
        // an older record of the same family.
        HashSet<string> replacementIds = replacements
            .Select(replacement => replacement.PackageId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        ConnectorPackageFamilySelection[] merged = state.Packages
            .Where(item => !replacementIds.Contains(item.PackageId))
            .Concat(replacements)
            .OrderBy(item => item.PackageId, StringComparer.Ordinal)
            .ToArray();
        return state with { Packages = merged };
    }

    /// <summary>
    /// Normalizes the ID, so callers may pass raw input, and throws when the family was never
    /// initialized.
    /// </summary>
    private static ConnectorPackageFamilySelection RequireFamily(
        ConnectorPackageSelectionState state,
        string packageId)
    {
        string normalizedId = NormalizePackageId(packageId);
        return FindFamily(state, normalizedId) ??
               throw new InvalidOperationException(
                   $"Package family '{normalizedId}' has no durable selection.");
    }

    /// <summary>
    /// Returns the family only when it has a pending upgrade belonging to the given release set;
    /// callers then read PendingUpgrade without null checks.
    /// </summary>
    private static ConnectorPackageFamilySelection RequirePendingRelease(
        ConnectorPackageSelectionState state,
        string packageId,
        string releaseSetId)
    {
        ConnectorPackageFamilySelection family = RequireFamily(state, packageId);
        string normalizedReleaseSetId = RequireStableIdentifier(releaseSetId, nameof(releaseSetId));
        if (family.PendingUpgrade is null)
        {
            throw new InvalidOperationException(
                $"Package family '{family.PackageId}' has no pending upgrade.");
        }
        if (!String.Equals(
            family.PendingUpgrade.Candidate.ReleaseSetId,
            normalizedReleaseSetId,
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Pending connector package belongs to another release set.");
        }
        return family;
    }

    /// <summary>
    /// SingleOrDefault would throw on duplicate IDs, which ValidateState rejects for every state
    /// read or written.
    /// </summary>
    private static ConnectorPackageFamilySelection? FindFamily(
        ConnectorPackageSelectionState state,
        string packageId)
        => state.Packages.SingleOrDefault(item =>
            string.Equals(item.PackageId, packageId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Validates an incoming package and returns it in stored form: lowercase hashes, validated
    /// identifiers, sorted startup providers, and host consumers sorted by instance ID or null when
    /// empty. requireReleaseMetadata is true for upgrade candidates and unchanged commit packages.
    /// </summary>
    private static ConnectorSelectedPackage NormalizePackage(
        ConnectorSelectedPackage package,
        bool requireReleaseMetadata,
        string owningPackageId)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (!ConnectorSemanticVersion.TryParse(package.Version, out _))
        {
            throw new ArgumentException(
                "Connector package version must be valid Semantic Versioning.",
                nameof(package));
        }
        // Uppercase hex is accepted on input but lowercased below, because stored packages must
        // use lowercase.
        if (!ConnectorReleaseSetSyntax.IsSha256(package.Sha256, acceptUppercase: true))
        {
            throw new ArgumentException(
                "Connector package SHA-256 must contain exactly 64 hexadecimal characters.",
                nameof(package));
        }
        ValidateRelativePackageDirectory(package.PackageDirectory, nameof(package));
        string? releaseSetId = NormalizeOptionalStableIdentifier(package.ReleaseSetId, nameof(package));
        string? configurationRevision = NormalizeOptionalStableIdentifier(
            package.ConfigurationRevision,
            nameof(package));
        string? graphHash = NormalizeOptionalGraphHash(package.GraphHash, nameof(package));
        IReadOnlyList<string> startupProviderPackageIds = NormalizeStartupProviderPackageIds(
            package.StartupProviderPackageIds,
            owningPackageId,
            nameof(package));
        // Host consumer checks throw InvalidDataException rather than ArgumentException, even for
        // caller input.
        ValidateHostConsumers(package, owningPackageId);
        // Example: a candidate with a release set and configuration revision but no graph hash
        // fails here, while a plain known-good package may omit all three.
        if (requireReleaseMetadata && (releaseSetId is null ||
            configurationRevision is null || graphHash is null))
        {
            throw new ArgumentException(
                "A connector upgrade candidate requires release-set, configuration revision, and graph-hash identifiers.",
                nameof(package));
        }
        // A graph hash on its own is refused, because ValidateStoredReleaseTransaction reads the
        // release set and configuration revision of every package that has one.
        if (graphHash is not null &&
            (releaseSetId is null || configurationRevision is null))
        {
            throw new ArgumentException(
                "A connector package graph hash requires release-set and configuration revision identifiers.",
                nameof(package));
        }

        IReadOnlyList<ConnectorHostConsumerBinding>? consumers = package.HostConsumers;
        // Empty host consumer lists become null, so serialization omits the property and
        // WriteLockedAsync can still choose the 1.1.0 form.
        ConnectorSelectedPackage normalized = package with
        {
            Sha256 = package.Sha256.ToLowerInvariant(),
            ReleaseSetId = releaseSetId,
            ConfigurationRevision = configurationRevision,
            GraphHash = graphHash,
            StartupProviderPackageIds = startupProviderPackageIds,
            HostConsumers = consumers is null || consumers.Count == 0
                ? null
                : consumers.OrderBy(item => item.InstanceId, StringComparer.OrdinalIgnoreCase).ToArray(),
        };
        return normalized;
    }

    /// <summary>
    /// Lowercases, rejects self-references and case-insensitive duplicates, and returns an
    /// ordinally sorted copy; for example ["B", "a"] for owner "c" becomes ["a", "b"], while ["a",
    /// "A"] throws.
    /// </summary>
    private static IReadOnlyList<string> NormalizeStartupProviderPackageIds(
        IReadOnlyList<string>? packageIds,
        string owningPackageId,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(packageIds, parameterName);
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string? item in packageIds)
        {
            string normalized = NormalizePackageId(item!);
            if (string.Equals(normalized, owningPackageId, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "A connector package cannot depend on itself for startup.",
                    parameterName);
            }
            if (!unique.Add(normalized))
            {
                throw new ArgumentException(
                    "Connector startup provider package IDs must be unique.",
                    parameterName);
            }
        }

        // Sorting gives a canonical order, which PackagesEqual needs because it compares the lists
        // element by element.
        return unique.OrderBy(item => item, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Used by the batch transitions that take plain IDs: rejects empty and duplicate lists,
    /// lowercases every ID and sorts ordinally, for example ["Beta", "alpha"] becomes ["alpha",
    /// "beta"].
    /// </summary>
    private static IReadOnlyList<string> NormalizePackageIdBatch(
        IReadOnlyList<string> packageIds,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(packageIds);
        if (packageIds.Count == 0)
        {
            throw new ArgumentException(
                "At least one connector package is required.",
                parameterName);
        }
        var normalized = new List<string>(packageIds.Count);
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string packageId in packageIds)
        {
            string normalizedId = NormalizePackageId(packageId);
            if (!unique.Add(normalizedId))
            {
                throw new ArgumentException(
                    $"Package family '{normalizedId}' is listed more than once.",
                    parameterName);
            }
            normalized.Add(normalizedId);
        }

        normalized.Sort(StringComparer.Ordinal);
        return normalized;
    }

    /// <summary>
    /// Requires the two ID sets to be equal, ignoring case and order; persisted {a, b} with
    /// requested {a} throws, as does an empty persisted set with any request.
    /// </summary>
    private static void EnsureExactReleaseSetPackages(
        IEnumerable<string> persistedPackageIds,
        IEnumerable<string> requestedPackageIds,
        string operation)
    {
        var persisted = persistedPackageIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var requested = requestedPackageIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!persisted.SetEquals(requested))
        {
            throw new InvalidOperationException(
                $"Release-set {operation} must include every participating package family in one transition.");
        }
    }

    /// <summary>
    /// Validates the ID with the release-set syntax rules, then lowercases it, the form
    /// ValidateState requires for stored IDs.
    /// </summary>
    private static string NormalizePackageId(string packageId)
    {
        if (!ConnectorReleaseSetSyntax.IsPackageId(packageId))
        {
            throw new ArgumentException(
                "Connector package ID is invalid.",
                nameof(packageId));
        }

        return packageId.ToLowerInvariant();
    }

    /// <summary>
    /// Null passes through as an absent identifier; any other value must be valid and keeps its
    /// original casing.
    /// </summary>
    private static string? NormalizeOptionalStableIdentifier(string? value, string parameterName)
        => value is null ? null : RequireStableIdentifier(value, parameterName);

    /// <summary>
    /// Null means no graph hash; otherwise the 64-digit hex value is lowercased, so upper- and
    /// lowercase spellings store the same way.
    /// </summary>
    private static string? NormalizeOptionalGraphHash(string? value, string parameterName)
    {
        if (value is null)
        {
            return null;
        }
        if (!ConnectorReleaseSetSyntax.IsSha256(value, acceptUppercase: true))
        {
            throw new ArgumentException(
                "Connector release-set graph hash must contain exactly 64 hexadecimal characters.",
                parameterName);
        }
        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Stable identifiers are not case-folded, which is why release set IDs are compared ordinally
    /// throughout.
    /// </summary>
    private static string RequireStableIdentifier(string value, string parameterName)
    {
        if (!ConnectorReleaseSetSyntax.IsStableIdentifier(value))
        {
            throw new ArgumentException(
                "Connector state identifier is invalid.",
                parameterName);
        }
        return value;
    }

    /// <summary>
    /// Package identity only: version and directory compare ordinally, the hash ignores case, and
    /// release metadata is ignored.
    /// </summary>
    private static bool SamePackage(ConnectorSelectedPackage left, ConnectorSelectedPackage right)
        => string.Equals(left.Version, right.Version, StringComparison.Ordinal) &&
           string.Equals(left.Sha256, right.Sha256, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(left.PackageDirectory, right.PackageDirectory, StringComparison.Ordinal);

    /// <summary>
    /// Full equality for idempotent replays: identity plus release set, configuration revision,
    /// graph hash, startup providers in order ignoring case, and host consumers in order by their
    /// default equality, with null treated as an empty list.
    /// </summary>
    private static bool PackagesEqual(ConnectorSelectedPackage left, ConnectorSelectedPackage right)
        => SamePackage(left, right) &&
           string.Equals(left.ReleaseSetId, right.ReleaseSetId, StringComparison.Ordinal) &&
           string.Equals(left.ConfigurationRevision, right.ConfigurationRevision, StringComparison.Ordinal) &&
           string.Equals(left.GraphHash, right.GraphHash, StringComparison.Ordinal) &&
           left.StartupProviderPackageIds.SequenceEqual(
               right.StartupProviderPackageIds,
               StringComparer.OrdinalIgnoreCase) &&
           (left.HostConsumers ?? Array.Empty<ConnectorHostConsumerBinding>()).SequenceEqual(
               right.HostConsumers ?? Array.Empty<ConnectorHostConsumerBinding>());

    /// <summary>
    /// Runs the shared host consumer validation, then requires each binding to name this family as
    /// provider and to match the package version exactly; a binding for "1.2.0" on a "1.3.0"
    /// package fails.
    /// </summary>
    private static void ValidateHostConsumers(
        ConnectorSelectedPackage package,
        string packageId)
    {
        var errors = new List<ConnectorReleaseSetResolutionError>();
        ConnectorHostConsumerValidation.Validate(
            package.HostConsumers ?? Array.Empty<ConnectorHostConsumerBinding>(),
            errors);
        if (errors.Count > 0 ||
            (package.HostConsumers ?? Array.Empty<ConnectorHostConsumerBinding>()).Any(consumer =>
                !string.Equals(
                    consumer.ProviderPackageId,
                    packageId,
                    StringComparison.OrdinalIgnoreCase) ||
                consumer.ProviderVersion != package.Version))
        {
            throw new InvalidDataException(
                "Stored host consumer bindings do not match the selected provider package.");
        }
    }

    /// <summary>
    /// Checks what every persisted state must hold: 1.2.0 schema markers, a non-negative revision,
    /// unique lowercase family IDs, distinct current, previous and pending packages, no pending
    /// upgrade beside an unfinalized previous package, and consistent release-set groups.
    /// </summary>
    private static void ValidateState(ConnectorPackageSelectionState state)
    {
        if (!string.Equals(
                state.SchemaVersion,
                "1.2.0",
                StringComparison.Ordinal) ||
            !string.Equals(
                state.SchemaUri,
                "urn:sollevia:data-agent:connector-package-selection-state:1.2.0",
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Connector package selection state uses an unsupported schema.");
        }
        // Packages is checked for null because deserialized JSON reaches this point as well as
        // states built in memory.
        if (state.Revision < 0 || state.Packages is null)
        {
            throw new InvalidDataException("Connector package selection state metadata is invalid.");
        }

        var families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Collects every package carrying a graph hash by release set ID across all families and
        // all three slots, so each later member is compared with the first one seen.
        var releaseTransactions = new Dictionary<string, StoredReleaseTransaction>(StringComparer.Ordinal);
        foreach (ConnectorPackageFamilySelection selection in state.Packages)
        {
            // Stored IDs must already be lowercase; "Alpha" fails here even though
            // NormalizePackageId accepts it as input.
            if (selection is null ||
                !ConnectorReleaseSetSyntax.IsPackageId(selection.PackageId) ||
                !string.Equals(
                    selection.PackageId,
                    selection.PackageId.ToLowerInvariant(),
                    StringComparison.Ordinal) ||
                !families.Add(selection.PackageId) ||
                selection.CurrentKnownGood is null)
            {
                throw new InvalidDataException("Connector package family selection is invalid or duplicated.");
            }
            ValidateStoredPackage(selection.CurrentKnownGood, selection.PackageId, requireReleaseMetadata: false);
            ValidateStoredReleaseTransaction(
                selection.CurrentKnownGood,
                selection.PackageId,
                phase: null,
                isPending: false,
                releaseTransactions);
            if (selection.PreviousKnownGood is not null)
            {
                ValidateStoredPackage(
                    selection.PreviousKnownGood,
                    selection.PackageId,
                    requireReleaseMetadata: false);
                ValidateStoredReleaseTransaction(
                    selection.PreviousKnownGood,
                    selection.PackageId,
                    phase: null,
                    isPending: false,
                    releaseTransactions);
                // SamePackage ignores release metadata, so a previous package differing only in
                // release set still counts as the current one and is rejected.
                if (SamePackage(selection.CurrentKnownGood, selection.PreviousKnownGood))
                {
                    throw new InvalidDataException(
                        "Current and previous connector packages must be distinct.");
                }
            }
            if (selection.PendingUpgrade is not null)
            {
                // Mirrors BeginUpgradesAsync: a family finalizes its retirement before it can hold
                // another pending upgrade.
                if (selection.PreviousKnownGood is not null)
                {
                    throw new InvalidDataException(
                        "A package family cannot have a pending upgrade while retirement is unfinalized.");
                }
                // Enum.IsDefined rejects phase values that name no enum member.
                if (!Enum.IsDefined(selection.PendingUpgrade.Phase) ||
                    selection.PendingUpgrade.Candidate is null)
                {
                    throw new InvalidDataException("Pending connector package upgrade is invalid.");
                }
                ValidateStoredPackage(
                    selection.PendingUpgrade.Candidate,
                    selection.PackageId,
                    requireReleaseMetadata: true);
                ValidateStoredReleaseTransaction(
                    selection.PendingUpgrade.Candidate,
                    selection.PackageId,
                    selection.PendingUpgrade.Phase,
                    isPending: true,
                    releaseTransactions);
                // A pending candidate with the current package's identity is rejected, matching
                // the check in BeginUpgradesAsync.
                if (SamePackage(selection.CurrentKnownGood, selection.PendingUpgrade.Candidate))
                {
                    throw new InvalidDataException(
                        "Pending and current connector packages must be distinct.");
                }
            }
        }
    }

    /// <summary>
    /// Stored-form checks, stricter than NormalizePackage: hash and graph hash must already be
    /// lowercase, startup providers must be lowercase, unique and not the family itself, and
    /// directory errors surface as InvalidDataException.
    /// </summary>
    private static void ValidateStoredPackage(
        ConnectorSelectedPackage package,
        string packageId,
        bool requireReleaseMetadata)
    {
        if (!ConnectorSemanticVersion.TryParse(package.Version, out _) ||
            !ConnectorReleaseSetSyntax.IsSha256(package.Sha256, acceptUppercase: false))
        {
            throw new InvalidDataException("Stored connector package identity is invalid.");
        }
        // ValidateRelativePackageDirectory throws ArgumentException, which is rewrapped so every
        // stored-state failure is an InvalidDataException.
        try
        {
            ValidateRelativePackageDirectory(package.PackageDirectory, "packageDirectory");
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("Stored connector package directory is invalid.", exception);
        }
        ValidateStoredIdentifier(
            package.ReleaseSetId,
            "releaseSetId",
            requireReleaseMetadata);
        ValidateStoredIdentifier(
            package.ConfigurationRevision,
            "configurationRevision",
            requireReleaseMetadata);
        ValidateStoredGraphHash(package.GraphHash, requireReleaseMetadata);
        ValidateHostConsumers(package, packageId);
        if (package.StartupProviderPackageIds is null)
        {
            throw new InvalidDataException("Stored connector startup provider package IDs are missing.");
        }
        // Startup provider order is not checked here, though NormalizePackage writes them sorted.
        var startupProviders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string startupProvider in package.StartupProviderPackageIds)
        {
            if (!ConnectorReleaseSetSyntax.IsPackageId(startupProvider) ||
                !string.Equals(
                    startupProvider,
                    startupProvider.ToLowerInvariant(),
                    StringComparison.Ordinal) ||
                string.Equals(startupProvider, packageId, StringComparison.OrdinalIgnoreCase) ||
                !startupProviders.Add(startupProvider))
            {
                throw new InvalidDataException(
                    "Stored connector startup provider package IDs are invalid or duplicated.");
            }
        }
        if (package.GraphHash is not null &&
            (package.ReleaseSetId is null || package.ConfigurationRevision is null))
        {
            throw new InvalidDataException("Stored connector package graph metadata is incomplete.");
        }
    }

    /// <summary>
    /// Groups packages by release set and requires agreement: the same configuration revision and
    /// graph hash, all pending or all durable, one phase when pending, and each family at most once
    /// per set. Packages without a graph hash are skipped.
    /// </summary>
    private static void ValidateStoredReleaseTransaction(
        ConnectorSelectedPackage package,
        string packageId,
        ConnectorPackageUpgradePhase? phase,
        bool isPending,
        IDictionary<string, StoredReleaseTransaction> transactions)
    {
        if (package.GraphHash is null)
        {
            return;
        }

        // The null-forgiving operators rely on ValidateStoredPackage having required both
        // identifiers whenever a graph hash is present.
        string releaseSetId = package.ReleaseSetId!;
        string configurationRevision = package.ConfigurationRevision!;
        // The first package seen for a release set defines the values the others must match.
        if (!transactions.TryGetValue(releaseSetId, out StoredReleaseTransaction? existing))
        {
            transactions.Add(
                releaseSetId,
                new StoredReleaseTransaction(
                    configurationRevision,
                    package.GraphHash,
                    phase,
                    isPending,
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase) { packageId }));
            return;
        }

        if (!string.Equals(
                existing.ConfigurationRevision,
                configurationRevision,
                StringComparison.Ordinal) ||
            !string.Equals(existing.GraphHash, package.GraphHash, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Stored release set '{releaseSetId}' has inconsistent graph metadata.");
        }
        // Example: family a has its current package in "r1" and family b has a pending candidate
        // in "r1"; the second entry differs in IsPending and throws.
        if (existing.IsPending != isPending)
        {
            throw new InvalidDataException(
                $"Stored release set '{releaseSetId}' cannot be both pending and durably selected.");
        }
        // Pending members of one release set must share a phase, so one Staged and one Requested
        // is rejected; the batch transitions move them together.
        if (isPending && existing.Phase != phase)
        {
            throw new InvalidDataException(
                $"Stored release set '{releaseSetId}' has inconsistent package phases.");
        }
        // The same family twice in one release set, for example its current and previous packages
        // both tagged "r1", is rejected.
        if (!existing.PackageIds.Add(packageId))
        {
            throw new InvalidDataException(
                $"Stored release set '{releaseSetId}' contains duplicate package-family state.");
        }
    }

    /// <summary>
    /// Per-release-set summary built during ValidateState: the first member's metadata, pending
    /// flag and phase, plus the family IDs seen so far.
    /// </summary>
    private sealed record StoredReleaseTransaction(
        string ConfigurationRevision,
        string GraphHash,
        ConnectorPackageUpgradePhase? Phase,
        bool IsPending,
        HashSet<string> PackageIds);

    /// <summary>
    /// A required identifier must be present, and any present identifier must satisfy the
    /// stable-identifier syntax.
    /// </summary>
    private static void ValidateStoredIdentifier(
        string? value,
        string name,
        bool required)
    {
        if ((required && value is null) ||
            (value is not null && !ConnectorReleaseSetSyntax.IsStableIdentifier(value)))
        {
            throw new InvalidDataException(
                $"Stored connector package {name} is invalid.");
        }
    }

    /// <summary>
    /// Same rule for the graph hash, which must also be lowercase when stored.
    /// </summary>
    private static void ValidateStoredGraphHash(string? value, bool required)
    {
        if ((required && value is null) ||
            (value is not null && !ConnectorReleaseSetSyntax.IsSha256(value, acceptUppercase: false)))
        {
            throw new InvalidDataException("Stored connector package graphHash is invalid.");
        }
    }

    /// <summary>
    /// Accepts only canonical relative paths: 1 to 512 characters, '/' separators with none
    /// leading, trailing or doubled, segments of ASCII letters, digits, '.', '_', '+' and '-', no
    /// "." or ".." segment, no segment ending in '.', and no reserved device name.
    /// "packages/a-1.0.0" passes; "packages//a" and "packages/a." fail.
    /// </summary>
    private static void ValidateRelativePackageDirectory(string? value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512 || value[0] == '/' ||
            value[^1] == '/' || value.Contains('\\', StringComparison.Ordinal) ||
            value.Contains(':', StringComparison.Ordinal) || Path.IsPathRooted(value))
        {
            throw new ArgumentException(
                "Connector package directory must be a canonical relative path.",
                parameterName);
        }

        foreach (string segment in value.Split('/'))
        {
            if (segment.Length == 0 || segment == "." || segment == ".." ||
                segment.EndsWith('.') || segment.EndsWith(' ') ||
                segment.Any(static character => !(char.IsAsciiLetterOrDigit(character) ||
                    character is '.' or '_' or '+' or '-')))
            {
                throw new ArgumentException(
                    "Connector package directory contains an invalid path segment.",
                    parameterName);
            }
            // The reserved-name check applies to the part before the first dot, so "con.txt" and
            // "nul.tar.gz" are rejected like "con".
            string stem = segment.Split('.', 2)[0];
            if (IsWindowsReservedName(stem))
            {
                throw new ArgumentException(
                    "Connector package directory uses a reserved path segment.",
                    parameterName);
            }
        }
    }

    /// <summary>
    /// Case-insensitive match for CON, PRN, AUX and NUL, and for COM or LPT followed by one digit
    /// from 1 to 9.
    /// </summary>
    private static bool IsWindowsReservedName(string value)
    {
        if (value.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("NUL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Only four-character names qualify, so "LPT1" and "com9" match while "COM0" and "COM10"
        // do not.
        return value.Length == 4 &&
            (value.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
             value.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
            value[3] is >= '1' and <= '9';
    }
}

/// <summary>
/// Holds one options instance, built once and used for every read and write of the state file.
/// </summary>
internal static class ConnectorPackageSelectionJson
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // camelCase names matched case-sensitively, unknown properties rejected, nullable
        // annotations enforced, nulls omitted on write and indented output; with the converters
        // below this narrows what the reader accepts.
        var value = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            RespectNullableAnnotations = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
        };
        // Rejects explicit JSON nulls anywhere in the document, so absence can be expressed only
        // by omitting a property.
        value.Converters.Add(new RejectExplicitNullConnectorPackageSelectionConverter());
        // Writes phases as camelCase strings and reads only those exact strings.
        value.Converters.Add(new StrictConnectorPackageSelectionEnumConverter<ConnectorPackageUpgradePhase>());
        return value;
    }
}

/// <summary>
/// The persisted root object; SchemaUri is written under the "$schema" property name.
/// </summary>
internal sealed record ConnectorPackageSelectionState
{
    [JsonPropertyName("$schema")]
    public required string SchemaUri { get; init; }
    public required string SchemaVersion { get; init; }
    public required long Revision { get; init; }
    public required IReadOnlyList<ConnectorPackageFamilySelection> Packages { get; init; }

    /// <summary>
    /// Initial state used when no file exists: current schema markers, revision 0 and no families;
    /// each access returns a new instance.
    /// </summary>
    public static ConnectorPackageSelectionState Empty => new()
    {
        SchemaUri = "urn:sollevia:data-agent:connector-package-selection-state:1.2.0",
        SchemaVersion = "1.2.0",
        Revision = 0,
        Packages = [],
    };
}

/// <summary>
/// Root-level converter that scans the raw JSON for null tokens before delegating to ordinary
/// deserialization.
/// </summary>
internal sealed class RejectExplicitNullConnectorPackageSelectionConverter
    : JsonConverter<ConnectorPackageSelectionState>
{
    /// <summary>
    /// Lets the converter see a top-level null, which the scan then rejects with JsonException.
    /// </summary>
    public override bool HandleNull => true;

    public override ConnectorPackageSelectionState Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Buffers the whole value into a JsonDocument so it can be scanned and then deserialized
        // from the element.
        using var document = JsonDocument.ParseValue(ref reader);
        if (ContainsNull(document.RootElement))
        {
            throw new JsonException("Connector package selection state cannot contain explicit JSON null values.");
        }

        // Deserializes with a copy of the options lacking this converter; reusing the original
        // options would call Read again and recurse without end.
        return JsonSerializer.Deserialize<ConnectorPackageSelectionState>(document.RootElement, WithoutThisConverter(options))
            ?? throw new JsonException("Connector package selection state cannot be null.");
    }

    /// <summary>
    /// Writing delegates the same way, for the same reason.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ConnectorPackageSelectionState value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value, WithoutThisConverter(options));

    /// <summary>
    /// Recursive scan through objects and arrays; for example
    /// {"packages":[{"pendingUpgrade":null}]} returns true via the object, the array and the nested
    /// object.
    /// </summary>
    private static bool ContainsNull(JsonElement element)
        => element.ValueKind == JsonValueKind.Null
            || element.ValueKind == JsonValueKind.Object
                && element.EnumerateObject().Any(property => ContainsNull(property.Value))
            || element.ValueKind == JsonValueKind.Array
                && element.EnumerateArray().Any(ContainsNull);

    /// <summary>
    /// Copies the options and removes every instance of this converter, keeping the enum converter
    /// and all other settings; a new copy is built on each call.
    /// </summary>
    private static JsonSerializerOptions WithoutThisConverter(JsonSerializerOptions options)
    {
        var result = new JsonSerializerOptions(options);
        for (var index = result.Converters.Count - 1; index >= 0; index--)
        {
            if (result.Converters[index] is RejectExplicitNullConnectorPackageSelectionConverter)
            {
                result.Converters.RemoveAt(index);
            }
        }

        return result;
    }
}

/// <summary>
/// Enum converter that maps each member to its camelCase name in both directions and rejects
/// anything else.
/// </summary>
internal sealed class StrictConnectorPackageSelectionEnumConverter<TEnum> : JsonConverter<TEnum>
    where TEnum : struct, Enum
{
    /// <summary>
    /// Built once per enum type; a member named RollbackBlocked maps to "rollbackBlocked".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, TEnum> ValuesByName = Enum.GetValues<TEnum>()
        .ToDictionary(value => JsonNamingPolicy.CamelCase.ConvertName(value.ToString()), StringComparer.Ordinal);
    private static readonly IReadOnlyDictionary<TEnum, string> NamesByValue = ValuesByName
        .ToDictionary(pair => pair.Value, pair => pair.Key);

    /// <summary>
    /// Accepts only string tokens whose text exactly matches a camelCase name; numbers,
    /// "RollbackBlocked" or "ROLLBACKBLOCKED" raise JsonException.
    /// </summary>
    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.String
            && reader.GetString() is { } name
            && ValuesByName.TryGetValue(name, out var value)
            ? value
            : throw new JsonException($"Value must be a canonical camel-case name for enum '{typeof(TEnum).Name}'.");

    /// <summary>
    /// Throws for values without a defined name, such as an integer cast to the enum, instead of
    /// writing a number.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
    {
        if (!NamesByValue.TryGetValue(value, out var name))
        {
            throw new JsonException($"Value '{value}' is not defined for enum '{typeof(TEnum).Name}'.");
        }

        writer.WriteStringValue(name);
    }
}

/// <summary>
/// One family's durable record: the active package, an optional previous package kept for rollback
/// until retirement is finalized, and an optional pending upgrade; ValidateState forbids previous
/// and pending together.
/// </summary>
internal sealed record ConnectorPackageFamilySelection
{
    public required string PackageId { get; init; }
    public required ConnectorSelectedPackage CurrentKnownGood { get; init; }
    public ConnectorSelectedPackage? PreviousKnownGood { get; init; }
    public ConnectorPendingPackageUpgrade? PendingUpgrade { get; init; }
}
