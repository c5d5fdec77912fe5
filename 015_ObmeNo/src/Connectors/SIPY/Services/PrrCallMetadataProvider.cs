
namespace ObmeNo.Connectors.SIPY.Services;

internal sealed class PrrCallMetadataProvider : ICallMetadataProvider
{
    public const string ProviderName = "prr";
    public string Name => ProviderName;

    /// <summary>
    /// Does no lookup. After it checks the context and cancellation, it returns an already
    /// completed result that carries an empty patch marked incomplete.
    /// </summary>
    public ValueTask<CallMetadataResult> ResolveAsync(CallMetadataContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(new CallMetadataResult(Name, CallMetadataPatch.Empty(isComplete: false), true));
    }
}
