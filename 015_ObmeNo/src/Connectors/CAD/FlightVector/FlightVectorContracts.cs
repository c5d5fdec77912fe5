/*
 * Defaults and contracts for the connector in this namespace. They cover a listener port and path,
 * retry, certificate and spool timings, a choice between managed and manual TLS certificates, an
 * incident upload interface, and a repository for managed root and server certificates.
 */
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.CAD;
using System.Security.Cryptography.X509Certificates;

namespace ObmeNo.Connectors.CAD.FlightVector;

public static class FlightVectorConnectorDefaults
{
    /// <summary>
    /// Each name states its unit: port, minutes, hours, days or years.
    /// </summary>
    public const int ListenerPort = 5101;
    public const string ListenerPath = "flightvector";
    public const int RetryIntervalMinutes = 5;
    public const int CertificateMaintenanceIntervalHours = 24;
    /// <summary>
    /// The 60-day window is shorter than the 365-day server certificate lifetime set below.
    /// </summary>
    public const int CertificateRenewalWindowDays = 60;
    public const int PreviousCertificateRetentionDays = 7;
    public const int RootCertificateLifetimeYears = 10;
    public const int ServerCertificateLifetimeDays = 365;
    public const int SpoolRetentionHours = 72;
    public const int SpoolCleanupIntervalMinutes = 60;
}

public enum FlightVectorTlsCertificateMode
{
    Managed,
    Manual,
}

public interface IFlightVectorCadUploader
{
    Task<FlightVectorUploadResult> UploadAsync(CADIncidentRecord incident, ConnectorDto connector, CancellationToken cancellationToken = default);
}

public interface IFlightVectorManagedCertificateRepository
{
    bool IsSupported { get; }

    X509Certificate2 LoadRoot(int connectorId);

    bool HasManagedServerCertificates(int connectorId);

    /// <summary>
    /// Server certificates are loaded against a root that the caller passes in, so a root from
    /// LoadRoot or CreateRoot is needed first.
    /// </summary>
    IReadOnlyList<X509Certificate2> LoadServerCertificates(int connectorId, X509Certificate2 rootCertificate);

    X509Certificate2 CreateRoot(int connectorId, DateTimeOffset notBefore, DateTimeOffset notAfter);

    /// <summary>
    /// Issues a server certificate for one endpoint address, signed against the given root, valid
    /// from notBefore to notAfter.
    /// </summary>
    X509Certificate2 CreateServerCertificate(int connectorId, string endpointAddress, X509Certificate2 rootCertificate, DateTimeOffset notBefore, DateTimeOffset notAfter);

    void DeleteServerCertificate(int connectorId, X509Certificate2 certificate);
}
