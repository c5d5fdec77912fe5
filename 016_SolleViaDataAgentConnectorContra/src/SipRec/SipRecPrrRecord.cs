/*
 * Carries one PRR record as an ingress message and passes its occurrence time to the base message.
 * The ids go through the contract guard, with the CNC id and the JSON payload required, and the
 * record derives its own tenant routing.
 */
using System;

namespace SolleVia.DataAgent.ConnectorContracts.SipRec
{
    public sealed record SipRecPrrRecord : SipRecIngressMessage
    {
        public SipRecPrrRecord(string recordId, string correlationId, string cncId, string payloadJson, DateTimeOffset occurredAt, int contractVersion = 1)
            : base(contractVersion, occurredAt)
        {
            RecordId = SipRecContractGuard.Optional(recordId);
            CorrelationId = SipRecContractGuard.Optional(correlationId);
            CncId = SipRecContractGuard.Required(cncId, nameof(cncId));
            PayloadJson = SipRecContractGuard.Required(payloadJson, nameof(payloadJson));
            // This routing has no signaling address or port. It uses the fixed host prr.local and
            // the CNC id as tenant, which lets it meet SipRecTenantRouting's rule that an address
            // or a host be present.
            TenantRouting = new SipRecTenantRouting(null, null, "prr.local", CncId);
        }
        public string RecordId { get; }
        public string CorrelationId { get; }
        public string CncId { get; }
        public string PayloadJson { get; }
        public SipRecTenantRouting TenantRouting { get; }
        public override SipRecIngressMessageKind Kind => SipRecIngressMessageKind.PrrRecord;
    }
}
