// STAND-IN: the vendor's License Manager (LM), the licence and payment server, can't be had here.
// This small server answers the library's LM calls on 127.0.0.1 and always refuses: no licence,
// no key, no payment. `--maintenance` answers every call as LM in maintenance.
//
//   dotnet run --project stubs/LmStandIn -- 5080 [--maintenance]
//   LICENSE_MANAGER_URL=http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace LmStandIn;

public sealed class LicenseManagerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly bool _maintenance;
    private readonly ConcurrentDictionary<string, bool> _checkouts = new();

    public LicenseManagerStandIn(int port, bool maintenance)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _maintenance = maintenance;
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    /// <summary>Arguments: the port, then --maintenance if wanted.</summary>
    public static LicenseManagerStandIn Start(string[] args) =>
        new(int.Parse(args.First(arg => !arg.StartsWith("--"))), args.Contains("--maintenance"));

    public static void Main(string[] args)
    {
        using var server = Start(args);
        Console.WriteLine($"License Manager stand-in on {server.BaseUrl}{(server._maintenance ? " (maintenance)" : string.Empty)}. Ctrl+C stops it.");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream);
            var body = JsonDocument.Parse(await reader.ReadToEndAsync() is { Length: > 0 } text ? text : "{}").RootElement;
            var (status, answer) = Answer(context.Request.Url!.AbsolutePath, body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(answer, JsonSerializerOptions.Web));
            context.Response.Close();
        }
    }

    private (int Status, object Answer) Answer(string path, JsonElement body)
    {
        if (_maintenance)
        {
            return (503, new { Ok = false, Code = "maintenance", Message = "License Manager is in maintenance." });
        }

        switch (path)
        {
            case "/api/probe":
                return (200, new { Ok = true });
            case "/api/validate":
                return (200, new { Ok = false, Code = "not_licensed", Message = "This computer is not licensed." });
            case "/api/submit":
                return (200, new { Ok = false, Code = "refused", Message = "License Manager did not accept this request." });
            case "/api/settings":
                return (200, new { Ok = true, YearEnabled = true, PerpetualEnabled = true, PackEnabled = true, DiscountCodeEnabled = true });
            case "/api/tax":
                return (200, new { Ok = false, Code = "tax_unavailable", Message = "Tax could not be calculated." });
            case "/api/discount":
                return (200, new { Ok = true, Matched = false, Message = "The code entered is invalid." });
            case "/api/checkout":
                var requestId = "req_" + Guid.NewGuid().ToString("N");
                _checkouts[requestId] = false;
                return (200, new { Ok = true, RequestId = requestId, Url = $"{BaseUrl}/pay/{requestId}" });
            case "/api/checkout-status":
                // A checkout stays unpaid: no payment is ever taken, so no key is ever issued.
                var known = body.TryGetProperty("requestId", out var id) && _checkouts.ContainsKey(id.GetString() ?? string.Empty);
                return known
                    ? (200, new { Ok = true, Cancelled = false, Message = "Waiting for payment." })
                    : (404, new { Ok = false, Code = "not_found", Message = "No such checkout." });
            case "/api/published":
                return (404, new { Ok = false, Code = "not_found", Message = "No published build." });
            case var page when page.StartsWith("/pay/"):
                return (200, new { Ok = false, Message = "This stand-in takes no payments: the checkout stays unpaid." });
            default:
                return (404, new { Ok = false, Code = "not_found", Message = "No such call." });
        }
    }

    public void Dispose() => _listener.Close();
}
