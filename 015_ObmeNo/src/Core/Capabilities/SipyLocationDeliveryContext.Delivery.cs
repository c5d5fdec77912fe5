using SolleVia.DataAgent.ConnectorContracts;

#nullable enable

namespace ObmeNo.Core.Capabilities;

internal sealed partial class SipyLocationDeliveryContext
{
	/// <summary>
	/// Sends one location record to the platform with the SIPY connector's token, as
	/// POST /u/agent/location/record. A failed request is retryable; a context without a token or
	/// service cannot deliver at all.
	/// </summary>
	internal async ValueTask<ConnectorLocationDeliveryOutcome> DeliverLocationAsync(
		ConnectorLocationRecord record,
		CancellationToken cancellationToken)
	{
		if (_appConnectService is null || string.IsNullOrWhiteSpace(_connectorToken))
		{
			_logger.Error("SIPY location delivery {ProviderGenerationId} has no platform token; location dropped", ProviderGenerationId);
			return ConnectorLocationDeliveryOutcome.PermanentFailure;
		}

		try
		{
			await _appConnectService.PushLocationRecordAsync(_connectorToken, MapLocationRecord(record), cancellationToken)
				.ConfigureAwait(false);
			return ConnectorLocationDeliveryOutcome.Delivered;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			_logger.Warning(ex, "SIPY location delivery {ProviderGenerationId} failed", ProviderGenerationId);
			return ConnectorLocationDeliveryOutcome.RetryableFailure;
		}
	}
}
