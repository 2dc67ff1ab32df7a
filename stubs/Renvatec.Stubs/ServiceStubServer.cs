// Stand-in for the licence, purchase and telemetry servers on one base address (127.0.0.1).
// The licence part always refuses and never issues a licence. The purchase part serves a catalog
// and keeps orders unpaid; only a caller holding this object (a test) can mark one paid, and even
// then no licence is issued. The telemetry part keeps the events it receives in Received.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renvatec.Stubs;

public sealed class ServiceStubServer : IDisposable
{
    private readonly HttpListener _listener;
    private readonly ConcurrentDictionary<string, JsonObject> _orders = new();
    private readonly ConcurrentDictionary<string, string> _credentials = new();
    private readonly JsonArray _catalog;
    private readonly Task _loop;

    public ServiceStubServer(string product = "RENVATEC", int majorVersion = 1, int port = 0)
    {
        // A free port is looked up when none is given; another listener may take it first, so
        // the lookup is tried again a few times.
        for (var attempt = 1; ; attempt++)
        {
            var chosen = port == 0 ? FreePort() : port;
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{chosen}/");
            try
            {
                _listener.Start();
                BaseAddress = new Uri($"http://127.0.0.1:{chosen}/");
                break;
            }
            catch (HttpListenerException) when (port == 0 && attempt < 5)
            {
                _listener.Close();
            }
        }
        _catalog = new JsonArray(
            Product("monthly", "月付", product, majorVersion, "Monthly", 9_900, 31),
            Product("annual", "年付", product, majorVersion, "Annual", 69_900, 365),
            Product("perpetual", "永久买断", product, majorVersion, "Perpetual", 199_900, null));
        _loop = Task.Run(ServeAsync);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public Uri BaseAddress { get; }

    /// <summary>Telemetry events as they arrived, oldest first.</summary>
    public ConcurrentQueue<JsonObject> Received { get; } = new();

    /// <summary>
    /// Marks an order paid and reported delivered, so the client may ask to activate it; the
    /// activation itself is still refused and no licence is issued.
    /// </summary>
    public void MarkPaid(string orderId)
    {
        _orders[orderId]["paymentStatus"] = "paid";
        _orders[orderId]["deliveryStatus"] = "issued";
        _orders[orderId]["licenseId"] = "license-" + orderId;
    }

    private static JsonObject Product(string plan, string name, string product, int majorVersion, string planName, long amount, int? days) => new()
    {
        ["id"] = $"{product.ToLowerInvariant()}-{majorVersion}-{plan}", ["name"] = name, ["product"] = product,
        ["majorVersion"] = majorVersion, ["plan"] = planName, ["amountFen"] = amount, ["currency"] = "CNY",
        ["validityDays"] = days, ["maxDevices"] = 1
    };

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            try
            {
                var body = await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
                var (status, reply) = Handle(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, body);
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = reply.StartsWith('<') ? "text/html; charset=utf-8" : "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
            {
                context.Response.StatusCode = 400;
            }
            context.Response.Close();
        }
    }

    private (int Status, string Body) Handle(string method, string path, string body)
    {
        switch (path)
        {
            case "/api/license/trial": return Error(403, "trial_unavailable", "授权服务替身不发放试用许可证。");
            case "/api/license/activate": return Error(400, "invalid_activation_code", "激活码无效。");
            case "/api/license/refresh" or "/api/license/deactivate": return Error(400, "invalid_license", "许可证无效。");
            case "/api/telemetry/events":
                foreach (var item in JsonNode.Parse(body)!.AsArray()) Received.Enqueue(item!.AsObject());
                return (200, "{}");
            case "/api/purchase/catalog" when method == "GET":
                return (200, new JsonObject { ["enabled"] = true, ["products"] = _catalog.DeepClone() }.ToJsonString());
        }
        var purchase = JsonNode.Parse(body)!.AsObject();
        var requestId = purchase["requestId"]!.GetValue<string>();
        if (path == "/api/purchase/orders")
        {
            var quote = purchase["product"]!;
            if (!_catalog.Any(product => JsonNode.DeepEquals(product, quote)))
                return Error(409, "purchase_quote_changed", "商品信息已变化。");
            var created = _orders.Values.FirstOrDefault(order => order["requestId"]!.GetValue<string>() == requestId)
                ?? NewOrder(purchase);
            return (200, created.ToJsonString());
        }
        var id = purchase["orderId"]?.GetValue<string>() ?? "";
        if (!_orders.TryGetValue(id, out var order) || _credentials[id] != purchase["credential"]?.GetValue<string>())
            return Error(404, "order_not_found", "订单不存在。");
        switch (path)
        {
            case "/api/purchase/orders/get": return (200, order.ToJsonString());
            case "/api/purchase/orders/payment":
                return (200, "<!doctype html><html><body><p>购买服务替身：没有支付渠道，订单 " + id + " 保持待支付。</p></body></html>");
            case "/api/purchase/orders/activate":
                return order["paymentStatus"]!.GetValue<string>() == "paid"
                    ? Error(503, "license_issuance_unavailable", "购买服务替身不签发许可证。")
                    : Error(409, "order_not_paid", "订单尚未支付。");
            case "/api/purchase/orders/cancel":
                if (order["paymentStatus"]!.GetValue<string>() == "pending") order["paymentStatus"] = "closed";
                return (200, order.ToJsonString());
            default: return Error(404, "not_found", "未知接口。");
        }
    }

    private JsonObject NewOrder(JsonObject purchase)
    {
        var id = "order-" + Guid.NewGuid().ToString("N")[..12];
        var now = DateTimeOffset.UtcNow;
        var order = new JsonObject
        {
            ["id"] = id, ["product"] = purchase["product"]!.DeepClone(), ["paymentStatus"] = "pending", ["deliveryStatus"] = "none",
            ["activationStatus"] = "unactivated", ["tradeNo"] = null, ["licenseId"] = null, ["createdAtUtc"] = now,
            ["expiresAtUtc"] = now.AddMinutes(30), ["requestId"] = purchase["requestId"]!.DeepClone(),
            ["deviceName"] = purchase["deviceName"]!.DeepClone(), ["checking"] = false
        };
        _credentials[id] = purchase["credential"]!.GetValue<string>();
        return _orders[id] = order;
    }

    private static (int, string) Error(int status, string code, string message) =>
        (status, new JsonObject { ["error"] = code, ["message"] = message }.ToJsonString());

    public void Dispose()
    {
        _listener.Stop();
        _loop.Wait(TimeSpan.FromSeconds(5));
        _listener.Close();
    }
}
