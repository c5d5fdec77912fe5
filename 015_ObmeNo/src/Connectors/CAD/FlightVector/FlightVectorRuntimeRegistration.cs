/*
 * Bundles the connector options, webhook listener and certificate provider into one positional
 * record.
 */
namespace ObmeNo.Connectors.CAD.FlightVector;

internal sealed record FlightVectorRuntimeRegistration(
    FlightVectorConnectorOptions Options,
    FlightVectorWebhookListener Listener,
    FlightVectorServerCertificateProvider CertificateProvider);
