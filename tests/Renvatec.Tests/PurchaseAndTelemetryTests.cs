using System.Net.Http;
using System.Security.Cryptography;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Infrastructure;
using Renvatec.Stubs;

namespace Renvatec.Tests;

public class PurchaseAndTelemetryTests
{
    private static (PurchaseCoordinator Coordinator, MemoryPendingPurchaseStore Store) Coordinator(Uri server)
    {
        // The verifier's key comes from a pair created here and then discarded, so no licence
        // signed elsewhere can pass verification.
        var manager = new LicenseManager("RENVATEC", 1, new EcdsaLicenseVerifier(ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo(), "RENVATEC", 1),
            new LicensePolicy(), new MemoryLicenseCache(), new HttpLicenseActivationService(new HttpClient(), server),
            new WindowsLicenseDeviceIdentityProvider("RENVATEC"));
        var store = new MemoryPendingPurchaseStore();
        // The store is returned as well so tests can see what the coordinator persisted.
        return (new PurchaseCoordinator(manager, new HttpPurchaseService(new HttpClient(), server), store), store);
    }

    [Fact]
    public async Task OrderStaysUnpaidAndActivationIsRefused()
    {
        using var server = new ServiceStubServer();
        var (coordinator, store) = Coordinator(server.BaseAddress);

        var catalog = await coordinator.GetProductsAsync();
        var order = await coordinator.CreateOrderAsync(catalog.Products.Single(product => product.Plan == LicensePlan.Annual));
        var refreshed = await coordinator.RefreshOrderAsync();

        Assert.Equal(3, catalog.Products.Count);
        // Refreshing leaves the order unpaid, and the stored pending purchase still points at it.
        Assert.Equal(("pending", order.Id), (refreshed.PaymentStatus, store.Pending!.OrderId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.ActivateAsync());
        // A refused activation keeps the pending purchase stored.
        Assert.NotNull(store.Pending);
    }

    [Fact]
    public async Task PaidOrderActivationReachesTheServerAndIsRefusedWithoutInstallingALicence()
    {
        using var server = new ServiceStubServer();
        var (coordinator, store) = Coordinator(server.BaseAddress);
        var order = await coordinator.CreateOrderAsync((await coordinator.GetProductsAsync()).Products[0]);

        // The stub server is told the order is paid, so activation gets as far as the server's
        // refusal.
        server.MarkPaid(order.Id);
        var refused = await Assert.ThrowsAsync<LicenseServiceException>(() => coordinator.ActivateAsync());

        Assert.Equal("license_issuance_unavailable", refused.ErrorCode);
        Assert.Equal("paid", (await coordinator.RefreshOrderAsync()).PaymentStatus);
        // The server's refusal leaves the pending purchase in place.
        Assert.NotNull(store.Pending);
    }

    [Fact]
    public async Task StaleQuoteIsRefusedAndCancelledOrderEndsClosed()
    {
        using var server = new ServiceStubServer();
        var (coordinator, store) = Coordinator(server.BaseAddress);
        var product = (await coordinator.GetProductsAsync()).Products[0];

        // Changing the amount makes the quote differ from the catalog, and the server refuses it.
        var stale = await Assert.ThrowsAsync<LicenseServiceException>(() => coordinator.CreateOrderAsync(product with { AmountFen = 1 }));
        await coordinator.CreateOrderAsync(product);
        var cancelled = await coordinator.CancelAsync();

        Assert.Equal("purchase_quote_changed", stale.ErrorCode);
        Assert.Equal("closed", cancelled.PaymentStatus);
        // Cancelling clears the pending purchase from the store.
        Assert.Null(store.Pending);
    }

    [Fact]
    public async Task TrackedSessionArrivesAfterFlushAndRejectedEventsStayLocal()
    {
        using var server = new ServiceStubServer();
        await using var telemetry = new ProductTelemetryService(new HttpClient(), new TelemetryOptions(server.BaseAddress, Directory.CreateTempSubdirectory().FullName, "1.0", "stable"));

        await telemetry.StartSessionAsync(new Dictionary<string, object?> { ["startupDurationMs"] = 120 });
        telemetry.Track("connection.completed", new Dictionary<string, object?> { ["transport"] = "tcp", ["result"] = "success" });
        // A free-text transport value and the unknown event on the next line are not sent.
        telemetry.Track("connection.completed", new Dictionary<string, object?> { ["transport"] = "COM3 at the plant" });
        telemetry.Track("user.clicked");
        await telemetry.EndSessionAsync("normal");
        await telemetry.FlushAsync(TimeSpan.FromSeconds(5));

        // Only the three accepted events reach the server, in the order they were tracked.
        Assert.Equal(["session.started", "connection.completed", "session.ended"], server.Received.Select(item => (string)item["name"]!));
        // The session summary counts only the accepted connection event.
        Assert.Equal(1, (int)server.Received.Last()["properties"]!["featureSummary"]!["connection.completed"]!);
    }

    [Fact]
    public async Task QueueSurvivesAnUnreachableServerAndIsSentLater()
    {
        // A bound socket that does not listen refuses connections, as a stopped server does.
        var down = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
        down.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        var port = ((System.Net.IPEndPoint)down.LocalEndPoint!).Port;
        var folder = Directory.CreateTempSubdirectory().FullName;
        await using var telemetry = new ProductTelemetryService(new HttpClient(), new TelemetryOptions(new Uri($"http://127.0.0.1:{port}/"), folder, "1.0", "stable"));

        telemetry.Track("trend.opened", new Dictionary<string, object?> { ["seriesCountBucket"] = "1_2" });
        // Every send fails, so the event is written to queue.jsonl instead of being lost.
        await telemetry.FlushAsync(TimeSpan.FromSeconds(2));
        Assert.Single(File.ReadAllLines(Path.Combine(folder, "queue.jsonl")));

        // The socket must be released before the stub server can bind the same port.
        down.Dispose();
        using var server = new ServiceStubServer(port: port);
        await telemetry.FlushAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("trend.opened", (string)server.Received.Single()["name"]!);
        // A successful send empties the queue file.
        Assert.Empty(File.ReadAllLines(Path.Combine(folder, "queue.jsonl")));
    }
}
