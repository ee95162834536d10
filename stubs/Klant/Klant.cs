// Stand-in for the signalling server and the customer's program behind it (neither can be had here).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;

var klant = new Klant(args[0], int.Parse(args[1]), int.Parse(args[2]), args[3..]);
klant.Ontvangen += Console.WriteLine;
await klant.App.StartAsync();
while (Console.ReadLine() is { } regel) klant.Stuur(regel);
await klant.App.WaitForShutdownAsync();

public sealed class Klant
{
    public readonly WebApplication App;
    public event Action<string>? Ontvangen;
    private readonly string _info;
    private readonly byte[] _beeld;
    private WebSocket? _ws;
    private RTCDataChannel? _invoer;

    public Klant(string sessie, int breedte, int hoogte, string[] args)
    {
        _info = $$"""{"t":"info","w":{{breedte}},"h":{{hoogte}},"overname":true}""";
        // The screen, packed BGR: a colour pattern from x and y.
        var bgr = Enumerable.Range(0, breedte * hoogte)
            .SelectMany(i => new[] { (byte)(255 * (i % breedte) / breedte), (byte)(255 * (i / breedte) / hoogte), (byte)128 });
        using var encoder = new VpxVideoEncoder();
        _beeld = encoder.EncodeVideo(breedte, hoogte, bgr.ToArray(), VideoPixelFormatsEnum.Bgr, VideoCodecsEnum.VP8);
        App = WebApplication.Create(args);
        App.UseWebSockets();
        App.MapGet("/ice", (HttpRequest r) => new[] { new { urls = new[] { $"stun:{r.Host}" } } });
        App.Map("/ws", async (HttpContext c) =>
        {
            if (c.Request.Query["sessie"] == sessie) await Medewerker(await c.WebSockets.AcceptWebSocketAsync());
            else c.Response.StatusCode = 404;
        });
    }

    public void Stuur(string json)
    {
        if (JsonNode.Parse(json)?["t"] is not null) _invoer?.send(json);
        else Signaal(json);
    }

    private async Task Medewerker(WebSocket ws)
    {
        _ws = ws;
        Signaal("""{"type":"peer","rol":"agent","aanwezig":true}""");
        var pc = new RTCPeerConnection(new());
        pc.addTrack(new(new(VideoCodecsEnum.VP8, 96, 90000, null), MediaStreamStatusEnum.SendOnly));
        pc.onconnectionstatechange += s => { if (s == RTCPeerConnectionState.connected) _ = Deel(pc); };
        var aanbod = pc.createOffer();
        await pc.setLocalDescription(aanbod);
        Signaal(JsonSerializer.Serialize(new { type = "offer", aanbod.sdp }));
        var buffer = new byte[1 << 16];
        while (await ws.ReceiveAsync(buffer.AsMemory(), default) is { MessageType: WebSocketMessageType.Text } r)
        {
            var tekst = Encoding.UTF8.GetString(buffer, 0, r.Count);
            Ontvangen?.Invoke("signalering: " + tekst);
            var bericht = JsonNode.Parse(tekst)!;
            var type = (string?)bericht["type"];
            if (type == "einde") break;
            if (type == "answer") pc.setRemoteDescription(new() { type = RTCSdpType.answer, sdp = (string?)bericht["sdp"] });
            if (type == "ice") pc.addIceCandidate(new() { candidate = (string)bericht["candidate"]! });
        }
        pc.close();
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
    }

    private async Task Deel(RTCPeerConnection pc)
    {
        _invoer = pc.createDataChannel("invoer");
        pc.createDataChannel("muis").onmessage += Print;
        _invoer.onmessage += Print;
        _invoer.send(_info);
        for (uint tijd = 0; pc.connectionState == RTCPeerConnectionState.connected; tijd += 18000)
        {
            pc.SendVideo(tijd, _beeld);
            await Task.Delay(200);
        }
    }

    private void Print(RTCDataChannel kanaal, string _, byte[] data) => Ontvangen?.Invoke($"{kanaal.label}: {Encoding.UTF8.GetString(data)}");

    // Sends queue in the socket; a failed one (the other side gone) stays in its task.
    private void Signaal(string json) =>
        _ws?.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, default);
}
