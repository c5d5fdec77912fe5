/*
 * Runs a mutual-TLS probe against a Capture installation that pairing has already approved. It
 * looks up the approved peer entries for the requested instance id and picks the pending or the
 * active local client certificate. It then sends an HTTP/2 GET to /pairing/probe over a socket
 * that is always dialled to the approved endpoint. The certificate callback records which approved
 * entry the server's leaf certificate matched. Success is recorded only when that match exists and
 * the JSON reply names the same instance id, and for a pending client the receipt in the reply is
 * also accepted.
 */
using System.Net.Http.Json;
using SolleVia.Capture.Pairing;
using SolleVia.Capture.Setup;
using Microsoft.AspNetCore.Mvc;

namespace ObmeNo.Capture;

[ApiController]
[Route("~/api/capture-setup/test")]
[LocalSetupAccess]
[RequireCaptureSetupEnabled]
public sealed class CapturePairingTestController(PairingManager pairing) : ControllerBase
{
    [HttpPost]
    public async Task<object> Test(TestRequest request, CancellationToken ct)
    {
        var status = pairing.Status();
        // Every approved entry with this id may authenticate the server leaf, but only the first
        // entry's endpoint is used for the connection.
        var approved = status.Peers.Where(p => p.InstanceId == request.InstanceId).ToArray();
        if (approved.Length == 0)
            throw new PairingException("peer_required", "Approve Capture before testing.");
        var endpoint = new Uri(approved[0].Endpoint);
        var client = request.PendingClient ? pairing.PendingCertificate() : pairing.ActiveCertificate();
        if (client == null)
            throw new PairingException("certificate_required", "Create the local certificate before testing.");
        // For a pending server, only the host is swapped for a name under the reserved .invalid
        // domain, keeping the scheme and port; the request carries this name while the socket
        // still goes to the approved endpoint.
        var target = request.PendingServer
            ? new UriBuilder(endpoint) { Host = $"gwcapture-migration-{request.InstanceId:N}.invalid" }.Uri
            : endpoint;
        PairingDocument? authenticatedPeer = null;
        using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false };
        // The callback ignores the resolved request endpoint and dials the approved host and port,
        // so the placeholder host is never looked up in DNS.
        handler.ConnectCallback = async (_, token) =>
        {
            var socket = new System.Net.Sockets.Socket(
                System.Net.Sockets.SocketType.Stream,
                System.Net.Sockets.ProtocolType.Tcp);
            try
            {
                await socket.ConnectAsync(endpoint.DnsSafeHost, endpoint.Port, token);
                return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                // NetworkStream takes ownership of the socket only when it is created, so a failed
                // connect must dispose the socket here.
                socket.Dispose();
                throw;
            }
        };
        handler.SslOptions.ClientCertificates = [client];
        // Returns true only when the leaf validates against an approved entry for the current time
        // and endpoint host; the matched entry is kept in authenticatedPeer for the checks after
        // the response.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, remote, _, _) =>
        {
            var leaf = remote as System.Security.Cryptography.X509Certificates.X509Certificate2;
            authenticatedPeer = leaf is null
                ? null
                : approved.FirstOrDefault(peer =>
                    PairingProtocol.ValidateLeaf(leaf, peer, DateTimeOffset.UtcNow, endpoint.DnsSafeHost));
            return authenticatedPeer is not null;
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        // RequestVersionExact makes the request fail instead of falling back when HTTP/2 cannot be
        // negotiated.
        using var message = new HttpRequestMessage(HttpMethod.Get, new Uri(target, "/pairing/probe"))
        {
            Version = System.Net.HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact
        };
        if (request.PendingClient)
            message.Headers.Add("X-SolleVia-Candidate-Client", "true");
        try
        {
            using var response = await http.SendAsync(
                message,
                HttpCompletionOption.ResponseHeadersRead,
                ct);
            response.EnsureSuccessStatusCode();
            // Buffering with a 32 KiB limit caps the reply size; an oversized body surfaces as
            // HttpRequestException and ends up as local_test_failed.
            await response.Content.LoadIntoBufferAsync(32 * 1024, ct);
            var reply = await response.Content.ReadFromJsonAsync<ProbeResponse>(
                PairingProtocol.Json,
                ct);
            if (reply?.InstanceId != request.InstanceId || authenticatedPeer is null)
                throw new PairingException(
                    "identity_mismatch",
                    "The responding Capture does not match the approved installation.");
            var receipt = pairing.RecordSuccessfulPeerTest(
                authenticatedPeer,
                activeCertificateConfirmed: !request.PendingServer);
            if (request.PendingClient)
                pairing.AcceptReceipt(pairing.Status().Revision, reply.Receipt);
            return new
            {
                message = "Mutual TLS and Capture identity verified. This does not prove cloud enrollment or recording delivery.",
                receipt
            };
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            throw new PairingException(
                "local_test_failed",
                "Capture could not be verified. Check listener activation, both pairing approvals, the delivery address, and the firewall port.");
        }
    }

    public sealed record TestRequest(Guid InstanceId, bool PendingServer, bool PendingClient);

    private sealed record ProbeResponse(Guid InstanceId, MigrationReceipt Receipt);
}
