using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace AlleRo;

/// <summary>Praat met de signaleringsserver: berichten van en naar de klant, en de ICE-servers.</summary>
public sealed class Signalering(Uri basis)
{
    private static readonly HttpClient _http = new();
    private readonly ClientWebSocket _ws = new();
    private readonly SemaphoreSlim _zenden = new(1, 1);

    public event Action<JsonNode>? BerichtOntvangen;

    /// <summary>Verbindt en leest dan berichten tot de socket sluit.</summary>
    public async Task VerbindAsync(string sessie, CancellationToken ct)
    {
        var schema = basis.Scheme == "https" ? "wss" : "ws";
        await _ws.ConnectAsync(new Uri($"{schema}://{basis.Authority}/ws?sessie={Uri.EscapeDataString(sessie)}&rol=medewerker"), ct);
        var (buffer, lengte) = (new byte[1 << 16], 0);
        while (await _ws.ReceiveAsync(buffer.AsMemory(lengte), ct) is { MessageType: WebSocketMessageType.Text } r)
        {
            lengte += r.Count;
            if (lengte == buffer.Length) Array.Resize(ref buffer, lengte * 2);
            if (!r.EndOfMessage) continue;
            BerichtOntvangen?.Invoke(JsonNode.Parse(buffer.AsSpan(0, lengte))!);
            lengte = 0;
        }
    }

    // One send at a time: Verbinding sends an ICE candidate and the answer at once.
    public async Task StuurAsync(object bericht)
    {
        await _zenden.WaitAsync();
        try { await _ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(bericht).AsMemory(), WebSocketMessageType.Text, true, default); }
        finally { _zenden.Release(); }
    }

    public async Task<IceServer[]> IceServersAsync(CancellationToken ct)
        => await _http.GetFromJsonAsync<IceServer[]>(new Uri(basis, "ice"), ct) ?? [];
}

public sealed record IceServer(string[] Urls, string? Username, string? Credential);
