/*
 * Defines how connector capabilities are published and acquired by interface type. The public
 * generic methods check the type argument with a type guard before handing off to protected core
 * methods that implementations supply. Publishing also requires the service to implement that
 * type. The attribute holds a required name and version for an interface, and the records carry
 * names, versions and provider identifiers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolleVia.DataAgent.ConnectorContracts;

[AttributeUsage(AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
public sealed class ConnectorCapabilityContractAttribute : Attribute
{
    public ConnectorCapabilityContractAttribute(string name, string version)
    {
        // Null, empty or whitespace-only values throw during attribute construction, so both
        // properties only ever hold non-blank text.
        Name = string.IsNullOrWhiteSpace(name)
            ? throw new ArgumentException("Capability name is required.", nameof(name))
            : name;
        Version = string.IsNullOrWhiteSpace(version)
            ? throw new ArgumentException("Capability version is required.", nameof(version))
            : version;
    }

    public string Name { get; }

    public string Version { get; }
}

public interface IConnectorCapabilityRegistry
{
    public ValueTask<IConnectorCapabilityRegistration> PublishAsync<TCapability>(
        ConnectorCapabilityPublication publication,
        IConnectorCapability service,
        CancellationToken cancellationToken)
        where TCapability : class, IConnectorCapability
    {
        ConnectorCapabilityTypeGuard.EnsureContractInterface<TCapability>();
        // This is checked against the runtime object, so a service that implements a different
        // capability interface fails with ArgumentException before any core publication runs.
        if (service is not TCapability)
        {
            throw new ArgumentException(
                $"Capability service must implement '{typeof(TCapability).FullName}'.",
                nameof(service));
        }

        return PublishCoreAsync(publication, typeof(TCapability), service, cancellationToken);
    }

    /// <summary>
    /// Implementing types must provide this bodiless member, and PublishAsync reaches it only after
    /// both checks pass.
    /// </summary>
    protected ValueTask<IConnectorCapabilityRegistration> PublishCoreAsync(
        ConnectorCapabilityPublication publication,
        Type capabilityType,
        IConnectorCapability service,
        CancellationToken cancellationToken);

    public ValueTask<IConnectorCapabilityLease<TCapability>> AcquireAsync<TCapability>(
        ConnectorCapabilityRequest request,
        CancellationToken cancellationToken)
        where TCapability : class, IConnectorCapability
    {
        ConnectorCapabilityTypeGuard.EnsureContractInterface<TCapability>();
        // No service instance exists yet when acquiring, so only the type argument is validated
        // here.
        return AcquireCoreAsync<TCapability>(request, cancellationToken);
    }

    protected ValueTask<IConnectorCapabilityLease<TCapability>> AcquireCoreAsync<TCapability>(
        ConnectorCapabilityRequest request,
        CancellationToken cancellationToken)
        where TCapability : class, IConnectorCapability;
}

public sealed record ConnectorCapabilityRequest(
    string Name,
    ConnectorVersionRange VersionRange,
    bool Optional = false);

public sealed record ConnectorCapabilityPublication(
    string Name,
    string Version,
    string ProviderPackageId,
    string ProviderInstanceId);

public sealed record ConnectorCapabilityIdentity(
    string Name,
    string Version,
    string ProviderPackageId,
    string ProviderInstanceId);
