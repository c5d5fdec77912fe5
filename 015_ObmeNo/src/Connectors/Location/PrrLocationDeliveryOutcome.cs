/*
 * Result of one location delivery attempt: delivered, retryable, or permanently failed.
 */
namespace ObmeNo.Connectors.Location;

internal enum PrrLocationDeliveryOutcome
{
    Delivered,
    RetryableFailure,
    PermanentFailure,
}
