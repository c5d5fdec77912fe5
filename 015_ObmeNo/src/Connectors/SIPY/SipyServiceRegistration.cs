/*
 * Fills one connector's service collection with the SIPY capture graph. It adds logging, wraps
 * each supplied options object as IOptions<T>, and registers an optional transfer detector,
 * telemetry objects when given, and the capture and core components. It adds the SipRec packet
 * builders only when SIP options enable SipRec. Every registration is a singleton, so each built
 * provider shares one instance per service. The Serilog logger is used only to report registration
 * decisions.
 */
using SolleVia.Sipy.Core.Monitoring;
using SolleVia.Sipy.Core.Options;
using SolleVia.Sipy.Core.Services;
using SolleVia.Sipy.Core.Buffers;
using SolleVia.Sipy.Core.Net;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.SIP.Transfer;
using SolleVia.Sipy.Core.SipRec;
using SolleVia.Sipy.Core.TCP;
using SolleVia.Viper;
using ObmeNo.Connectors.SIPY.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;

namespace ObmeNo.Connectors.SIPY;

public sealed class SipyServicesOptions
{
	public bool CdrService { get; set; }
}

/// <summary>
/// Registers a source-backed SIPY capture graph in one connector scope.
/// </summary>
public static class SipyServiceRegistration
{
	/// <summary>
	/// Registers a complete source-backed SIPY capture object graph for one connector scope.
	/// </summary>
	public static void RegisterSipyServicesInScope(
		IServiceCollection services,
		RTPOptions rtpOptions,
		B2BuaCorrelationOptions b2buaOptions,
		PacketCaptureFilterOptions packetFilterOptions,
		PacketCaptureDeviceOptions packetDeviceOptions,
		SipOptions sipOptions,
		PacketDecapsulationOptions packetDecapsulationOptions,
		TransferOptions transferOptions,
		TcpStreamOptions tcpStreamOptions,
		ILoggerFactory loggerFactory,
		TelemetryHelper? telemetryHelper,
		TelemetryContextAccessor? telemetryContextAccessor,
		Serilog.ILogger logger)
	{
		// Register logging infrastructure
		services.AddLogging();
		// AddLogging already supplies a factory. Registering this instance afterwards makes it the
		// last registration, which is the one GetRequiredService<ILoggerFactory> resolves.
		services.AddSingleton<ILoggerFactory>(loggerFactory);

		// Register options as instances
		services.AddSingleton(Microsoft.Extensions.Options.Options.Create(rtpOptions));
		// Options.Create wraps the given object, so consumers get these values as passed in and
		// not bound from configuration.
		services.AddSingleton(Microsoft.Extensions.Options.Options.Create(b2buaOptions));
		services.AddSingleton(Microsoft.Extensions.Options.Options.Create(packetFilterOptions));
		services.AddSingleton(Microsoft.Extensions.Options.Options.Create(packetDeviceOptions));
		services.AddSingleton(Microsoft.Extensions.Options.Options.Create(sipOptions));
		services.AddSingleton(Microsoft.Extensions.Options.Options.Create(packetDecapsulationOptions));
		services.AddSingleton(Microsoft.Extensions.Options.Options.Create(transferOptions));
		services.AddSingleton(Microsoft.Extensions.Options.Options.Create(tcpStreamOptions));

		// Register optional transfer detector
		if (transferOptions.Enabled)
		{
			// Lower-casing makes the type check case-insensitive, so "PBX_FanOut" selects the
			// fan-out detector. A null TransferType stays null and falls to the default branch.
			var transferType = transferOptions.TransferType?.ToLowerInvariant();
			switch (transferType)
			{
				case "pbx_fanout":
					// A factory is needed because the detector takes the raw TransferOptions
					// object. Construction waits until the first resolve and uses the provider's
					// logger factory.
					services.AddSingleton<ITransferDetector>(sp =>
					{
						var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
						return new PbxFanOutTransferDetector(loggerFactory.CreateLogger<PbxFanOutTransferDetector>(), transferOptions);
					});
					logger.Debug("Transfer detection enabled (type: {Type})", transferOptions.TransferType);
					break;
				default:
					// An unknown type leaves ITransferDetector unregistered even though transfer
					// detection is enabled.
					logger.Warning(
						"Unknown transfer type '{Type}', transfer detection disabled",
						transferOptions.TransferType);
					break;
			}
		}

		// Register telemetry components
		if (telemetryHelper is not null)
		{
			// AddSingleton with an instance rejects null, so each telemetry object is registered
			// only when supplied.
			services.AddSingleton(telemetryHelper);
		}

		if (telemetryContextAccessor is not null)
		{
			services.AddSingleton(telemetryContextAccessor);
		}

		// Register capture components
		services.AddSingleton<ICaptureService, NullCaptureService>();
		services.AddSingleton<ICallCaptureAllocator, B2BuaCallCaptureAllocator>();

		// Register core components
		services.AddSingleton<FragmentCache>();
		services.AddSingleton<RTPMediaBuffer>();
		services.AddSingleton<IAllowListPickupCorrelator, ViperAllowListPickupCorrelator>();
		services.AddSingleton<SIPUserAgentServer>();
		services.AddSingleton<PacketBuffer>();
		services.AddSingleton<PacketCaptureService>();

		// Register SipRec components for synthetic SIP packet generation
		if (sipOptions.EnableSipRec)
		{
			services.AddSingleton<ISipRecParticipantMapper, SipRecParticipantMapper>();
			services.AddSingleton<ISipRecDialogBuilder, SipRecDialogBuilder>();
			// A factory supplies SyntheticSourceIpAddress, a plain string the container cannot
			// inject. The logger comes from the captured loggerFactory parameter, not from the
			// provider.
			services.AddSingleton<ISipRecPacketBuilder>(sp =>
			{
				var dialogBuilder = sp.GetRequiredService<ISipRecDialogBuilder>();
				return new SipRecPacketBuilder(dialogBuilder, loggerFactory.CreateLogger<SipRecPacketBuilder>(), sipOptions.SyntheticSourceIpAddress);
			});
			services.AddSingleton<SipRecPacketConverter>();
		}

		logger.Debug("SIPY services registered in connector scope with custom options");
	}
}
