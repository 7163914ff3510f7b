/*
 * Async WhatsApp API client contract covering connection status, embedded signup start, sending or
 * queueing messages, a gateway call whose operation defaults to "status", and delivery listing.
 * Every result may be null, and CanReachApi reports reachability.
 */
using ObtaVex.MobileContracts;

namespace ObtaVex.Services.Reporting;

public interface IMetaWhatsAppApiClient
{
    bool CanReachApi { get; }

    Task<WhatsAppConnectionStatusResponse?> GetConnectionAsync(CancellationToken ct = default);

    Task<WhatsAppEmbeddedSignupStartResponse?> StartEmbeddedSignupAsync(CancellationToken ct = default);

    Task<WhatsAppSendResponse?> SendAsync(WhatsAppSendRequest request, CancellationToken ct = default);

    Task<WhatsAppSendResponse?> QueueAsync(WhatsAppDeliveryRequest request, CancellationToken ct = default);

    Task<WhatsAppGatewayStatus?> GatewayAsync(string operation = "status", CancellationToken ct = default);

    Task<List<WhatsAppDeliveryStatus>?> GetDeliveriesAsync(CancellationToken ct = default);
}
