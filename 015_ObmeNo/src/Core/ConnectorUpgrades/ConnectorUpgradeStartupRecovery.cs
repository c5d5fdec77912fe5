/*
 * Restores connector packages at startup. It registers family runtimes once, loads the saved
 * selection state, records diagnostics for unfinished upgrades, and then loads each family's
 * CurrentKnownGood in startup-dependency order. When every family loads, retirements of previous
 * generations are finalized per release set, and retryable failures continue in background tasks
 * whose combined outcome goes into the result. The startup barrier is completed with the result or
 * failed with the exception, so waiters are released either way. CancelPendingRecoveryAfterStop
 * fails the barrier with a cancellation if recovery has not finished.
 */
namespace ObmeNo.Core.ConnectorUpgrades;
/// <summary>
/// The logger falls back to the global Serilog logger when none is injected. In RecoverAsync,
/// loading stops at the first failing family, since later families may depend on it. An
/// OperationCanceledException counts as a load failure unless the caller's token was cancelled; in
/// that case it propagates and fails the barrier. If the dependency order is invalid, the ordered
/// list is empty and nothing loads.
/// </summary>
internal sealed class ConnectorUpgradeStartupRecovery { private readonly ConnectorPackageSelectionStore _selectionStore; private readonly IConnectorDurablePackageBootstrapper _bootstrapper; private readonly ConnectorUpgradeStartupBarrier _startupBarrier; private readonly IEnumerable<IConnectorReleaseSetFamilyRegistration>? _familyRegistrations; private readonly ConnectorReleaseSetRuntimeRegistry? _runtimeRegistry; private readonly List<IDisposable> _runtimeRegistrations=[]; private readonly object _registrationGate=new(); private readonly TimeProvider _timeProvider; private readonly Serilog.ILogger? _logger; private Serilog.ILogger Logger=>_logger??Serilog.Log.ForContext<ConnectorUpgradeStartupRecovery>(); private bool _registrationsInitialized; public ConnectorUpgradeStartupRecovery(ConnectorPackageSelectionStore selectionStore,IConnectorDurablePackageBootstrapper bootstrapper,ConnectorUpgradeStartupBarrier startupBarrier,IEnumerable<IConnectorReleaseSetFamilyRegistration>? familyRegistrations=null,ConnectorReleaseSetRuntimeRegistry? runtimeRegistry=null,TimeProvider? timeProvider=null,Serilog.ILogger? logger=null){_selectionStore=selectionStore;_bootstrapper=bootstrapper;_startupBarrier=startupBarrier;_familyRegistrations=familyRegistrations;_runtimeRegistry=runtimeRegistry;_logger=logger;_timeProvider=timeProvider??TimeProvider.System;} internal void CancelPendingRecoveryAfterStop(){if(!_startupBarrier.IsCompleted)_startupBarrier.Fail(new OperationCanceledException());} public async Task<ConnectorStartupRecoveryResult> RecoverAsync(CancellationToken cancellationToken){try{InitializeRuntimeRegistrations();var state=await _selectionStore.LoadAsync(cancellationToken).ConfigureAwait(false);var loaded=new List<string>(state.Packages.Count);var diagnostics=new List<ConnectorStartupRecoveryDiagnostic>();foreach(var family in state.Packages){var upgrade=family.PendingUpgrade;if(upgrade is not null)diagnostics.Add(new ConnectorStartupRecoveryDiagnostic(upgrade.Phase==ConnectorPackageUpgradePhase.RollbackBlocked?ConnectorStartupRecoveryCondition.RollbackBlocked:ConnectorStartupRecoveryCondition.PendingCandidateRolledBack,family.PackageId,upgrade.Phase==ConnectorPackageUpgradePhase.RollbackBlocked?"The package family requires explicit rollback recovery.":"The staged candidate was not selected; startup retained CurrentKnownGood."));} foreach(var family in OrderFamiliesForStartup(state.Packages,diagnostics)){try{await _bootstrapper.LoadCurrentKnownGoodAsync(family.PackageId,family.CurrentKnownGood,cancellationToken).ConfigureAwait(false);loaded.Add(family.PackageId);}catch(Exception exception)when(exception is not OperationCanceledException||!cancellationToken.IsCancellationRequested){diagnostics.Add(new ConnectorStartupRecoveryDiagnostic(ConnectorStartupRecoveryCondition.CurrentKnownGoodLoadFailed,family.PackageId,"CurrentKnownGood could not be loaded ("+exception.GetType().Name+")."));break;}}
// Stays null when no finalization retry is running, so callers have nothing to await.
Task<bool>? deferredRetirementFinalization=null;
// Retirements are finalized only when every family's CurrentKnownGood loaded; otherwise each
// family with a PreviousKnownGood just gets a pending diagnostic. With zero families both counts
// are zero, so finalization runs over an empty set and schedules nothing.
if(loaded.Count==state.Packages.Count){var retries=await FinalizeRestartedRetirementsAsync(state,diagnostics,cancellationToken).ConfigureAwait(false);if(retries.Count>0)deferredRetirementFinalization=AwaitFinalizationRetriesAsync(retries);}
else AddPendingRetirementDiagnostics(state.Packages,diagnostics);
var result=new ConnectorStartupRecoveryResult(loaded.AsReadOnly(),diagnostics.AsReadOnly(),deferredRetirementFinalization);_startupBarrier.Complete(result);return result;}catch(Exception exception){_startupBarrier.Fail(exception);throw;}}
/// <summary>
/// Families with a PreviousKnownGood are grouped by the ordinal release set ID of their
/// CurrentKnownGood, and each group is finalized in one store call. A blank ID cannot be finalized
/// and only yields diagnostics. Retry tasks start at once and are not awaited here, so startup does
/// not wait on them.
/// </summary>
private async Task<IReadOnlyList<Task<bool>>> FinalizeRestartedRetirementsAsync(ConnectorPackageSelectionState state,ICollection<ConnectorStartupRecoveryDiagnostic> diagnostics,CancellationToken cancellationToken){var retries=new List<Task<bool>>();foreach(var release in state.Packages.Where(family=>family.PreviousKnownGood is not null).GroupBy(family=>family.CurrentKnownGood.ReleaseSetId,StringComparer.Ordinal)){var families=release.ToArray();if(string.IsNullOrWhiteSpace(release.Key)){AddPendingRetirementDiagnostics(families,diagnostics);continue;}try{await _selectionStore.FinalizeRetirementsAsync(release.Key,families.Select(family=>family.PackageId).ToArray(),cancellationToken).ConfigureAwait(false);}catch(Exception exception)when(exception is not OperationCanceledException||!cancellationToken.IsCancellationRequested){var retryable=IsRetryableFinalizationFailure(exception);if(retryable)retries.Add(RetryRetirementFinalizationAsync(release.Key,families.Select(family=>family.PackageId).ToArray()));AddPendingRetirementDiagnostics(families,diagnostics," Durable finalization failed ("+exception.GetType().Name+")."+(retryable?" A retry is scheduled.":string.Empty));}}
return retries.AsReadOnly();}
/// <summary>
/// The first retry runs immediately after the startup failure, and retries use
/// CancellationToken.None so they outlive startup cancellation. Retryable failures loop without
/// limit. The attempt count saturates at int.MaxValue instead of overflowing, and logging escalates
/// to Error from the sixth attempt. Any other exception ends the loop with false.
/// </summary>
private async Task<bool> RetryRetirementFinalizationAsync(string releaseSetId,IReadOnlyList<string> packageIds){var attempt=0;while(true){attempt=attempt==int.MaxValue?attempt:attempt+1;try{await _selectionStore.FinalizeRetirementsAsync(releaseSetId,packageIds,CancellationToken.None).ConfigureAwait(false);return true;}catch(Exception exception)when(IsRetryableFinalizationFailure(exception)){var delay=GetRetirementFinalizationRetryDelay(attempt);Logger.Write(attempt>=6?Serilog.Events.LogEventLevel.Error:Serilog.Events.LogEventLevel.Warning,"Startup retirement finalization for connector release {ReleaseSetId} attempt {Attempt} failed; retrying in {RetryDelaySeconds} seconds. Exception type: {ExceptionType}",releaseSetId,attempt,delay.TotalSeconds,exception.GetType().FullName);await Task.Delay(delay,_timeProvider,CancellationToken.None).ConfigureAwait(false);}catch(Exception exception){Logger.Error("Startup retirement finalization for connector release {ReleaseSetId} failed without retry; durable recovery remains pending. Exception type: {ExceptionType}",releaseSetId,exception.GetType().FullName);return false;}}}
/// <summary>
/// Doubles from 5 seconds and caps at 60: attempts 1 to 4 wait 5, 10, 20 and 40 seconds, and from
/// attempt 5 the uncapped 80 is clamped to 60. Bounding the shift at 4 keeps it from growing with
/// the attempt count.
/// </summary>
private static TimeSpan GetRetirementFinalizationRetryDelay(int failedAttempt)=>TimeSpan.FromSeconds(Math.Min(5*(1<<Math.Min(failedAttempt-1,4)),60));
/// <summary>
/// The deferred result is true only if every retry task returned true. Only IO, access and timeout
/// failures are treated as retryable.
/// </summary>
private static async Task<bool> AwaitFinalizationRetriesAsync(IReadOnlyList<Task<bool>> retries)=>(await Task.WhenAll(retries).ConfigureAwait(false)).All(succeeded=>succeeded);private static bool IsRetryableFinalizationFailure(Exception exception)=>exception is IOException or UnauthorizedAccessException or TimeoutException;private static void AddPendingRetirementDiagnostics(IEnumerable<ConnectorPackageFamilySelection> families,ICollection<ConnectorStartupRecoveryDiagnostic> diagnostics,string suffix="") { foreach(var family in families.Where(item=>item.PreviousKnownGood is not null)) diagnostics.Add(new ConnectorStartupRecoveryDiagnostic(ConnectorStartupRecoveryCondition.PreviousGenerationRetirementPending,family.PackageId,"The current package is selected, but previous-generation retirement still requires reconciliation."+suffix)); }
/// <summary>
/// Kahn's topological sort over StartupProviderPackageIds with case-insensitive IDs; duplicate
/// package IDs make ToDictionary throw, which fails recovery. A dependency on an absent family
/// marks the dependent invalid. A repeated dependency ID is counted once because HashSet.Add
/// returns false the second time. A self-dependency leaves its count at one, so it is later
/// reported as a cycle.
/// </summary>
private static IReadOnlyList<ConnectorPackageFamilySelection> OrderFamiliesForStartup(IReadOnlyList<ConnectorPackageFamilySelection> families,ICollection<ConnectorStartupRecoveryDiagnostic> diagnostics){var byId=families.ToDictionary(family=>family.PackageId,StringComparer.OrdinalIgnoreCase);var remaining=families.ToDictionary(family=>family.PackageId,_=>0,StringComparer.OrdinalIgnoreCase);var dependents=families.ToDictionary(family=>family.PackageId,_=>new HashSet<string>(StringComparer.OrdinalIgnoreCase),StringComparer.OrdinalIgnoreCase);var invalid=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var family in families)foreach(var dependencyId in family.CurrentKnownGood.StartupProviderPackageIds){if(!byId.ContainsKey(dependencyId)){invalid.Add(family.PackageId);diagnostics.Add(new ConnectorStartupRecoveryDiagnostic(ConnectorStartupRecoveryCondition.CurrentKnownGoodLoadFailed,family.PackageId,"CurrentKnownGood requires unavailable startup provider '"+dependencyId+"'."));}else if(dependents[dependencyId].Add(family.PackageId))remaining[family.PackageId]++;}
// Ready IDs sit in a case-insensitive SortedSet and the smallest is taken first, giving a stable
// order. Example: A depends on B and B on nothing, so remaining is A=1, B=0. B is emitted, A drops
// to 0 and follows, giving B, A. Invalid families never enter the set, so their dependents stay
// blocked.
var ready=new SortedSet<string>(remaining.Where(item=>item.Value==0&&!invalid.Contains(item.Key)).Select(item=>item.Key),StringComparer.OrdinalIgnoreCase);var ordered=new List<ConnectorPackageFamilySelection>(families.Count);while(ready.Count>0){var packageId=ready.Min!;ready.Remove(packageId);ordered.Add(byId[packageId]);foreach(var dependentId in dependents[packageId])if(--remaining[dependentId]==0&&!invalid.Contains(dependentId))ready.Add(dependentId);}
if(ordered.Count==families.Count)return ordered;
var orderedIds=ordered.Select(item=>item.PackageId).ToHashSet(StringComparer.OrdinalIgnoreCase);
// Families left unordered that were not already reported as invalid get the cycle diagnostic.
foreach(var family in families.Where(item=>!orderedIds.Contains(item.PackageId)&&!invalid.Contains(item.PackageId)))diagnostics.Add(new ConnectorStartupRecoveryDiagnostic(ConnectorStartupRecoveryCondition.CurrentKnownGoodLoadFailed,family.PackageId,"CurrentKnownGood startup dependencies contain a cycle or depend on an invalid family."));
// An empty list means a single invalid or cyclic family keeps every family from loading.
return [];}
/// <summary>
/// Runs at most once per instance under the lock, and is a no-op without family registrations.
/// Registrations are made in case-insensitive PackageId order. If one throws, those made in this
/// call are disposed in reverse and the flag stays false, so a later RecoverAsync attempts them
/// again.
/// </summary>
private void InitializeRuntimeRegistrations(){lock(_registrationGate){if(_registrationsInitialized||_familyRegistrations is null)return;if(_runtimeRegistry is null)throw new InvalidOperationException("Connector runtime registrations require the host runtime registry.");var registrations=new List<IDisposable>();try{foreach(var family in _familyRegistrations.OrderBy(item=>item.PackageId,StringComparer.OrdinalIgnoreCase))registrations.Add(_runtimeRegistry.Register(family.PackageId,family.Runtime));_runtimeRegistrations.AddRange(registrations);_registrationsInitialized=true;}catch{for(var index=registrations.Count-1;index>=0;index--)registrations[index].Dispose();throw;}}}}
