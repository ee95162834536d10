// Stand-in for the SIPSorcery packages (not served here): peers meet over loopback TCP.
using System.Net;
using System.Net.Sockets;
using System.Text;
using SIPSorceryMedia.Abstractions;
using static SIPSorcery.Net.RTCPeerConnectionState;

namespace SIPSorcery.Net;

public enum RTCPeerConnectionState { connecting, connected, disconnected, failed, closed }
public enum RTCSdpType { offer, answer }
public enum SetDescriptionResultEnum { OK, Error }
public enum RTCIceCredentialType { password }
public enum RTCDataChannelState { open, closed }
public enum MediaStreamStatusEnum { SendOnly, RecvOnly }
public class RTCConfiguration { public List<RTCIceServer> iceServers = []; }
public class RTCIceServer { public string? urls, username, credential; public RTCIceCredentialType credentialType; }
public class RTCIceCandidateInit { public string candidate = ""; public string? sdpMid; public ushort sdpMLineIndex; }
public class RTCSessionDescriptionInit { public RTCSdpType type; public string? sdp; }
public record MediaStreamTrack(VideoFormat Format, MediaStreamStatusEnum Status);

public class RTCDataChannel(RTCPeerConnection pc, string label)
{
    public string label { get; } = label;
    public Action<RTCDataChannel, string, byte[]>? onmessage;
    public RTCDataChannelState readyState =>
        pc.connectionState == connected ? RTCDataChannelState.open : RTCDataChannelState.closed;
    public void send(string tekst) => pc.Schrijf(1, label, Encoding.UTF8.GetBytes(tekst));
}

public class RTCPeerConnection
{
    private readonly Dictionary<string, RTCDataChannel> _kanalen = [];
    private VideoFormat? _formaat;
    private TcpListener? _luisteraar;
    private TcpClient? _tcp;
    private BinaryWriter? _schrijver;

    /// <summary>
    /// The configuration is ignored, so ICE servers play no part; peers meet over loopback TCP.
    /// </summary>
    public RTCPeerConnection(RTCConfiguration configuratie) { }

    public RTCPeerConnectionState connectionState { get; private set; }
    public event Action<IPEndPoint, uint, byte[], VideoFormat>? OnVideoFrameReceived;
    public event Action<RTCDataChannel>? ondatachannel;
    public event Action<RTCIceCandidateInit?>? onicecandidate;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;

    public void addTrack(MediaStreamTrack track) => _formaat = track.Format;
    /// <summary>
    /// Both descriptions carry a fixed minimal SDP, and setRemoteDescription only checks its "v=0"
    /// start, whereas SIPSorcery builds and parses full SDP.
    /// </summary>
    public RTCSessionDescriptionInit createOffer() => new() { type = RTCSdpType.offer, sdp = "v=0\r\n" };
    public RTCSessionDescriptionInit createAnswer(object? opties) => new() { type = RTCSdpType.answer, sdp = "v=0\r\n" };

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit beschrijving) =>
        beschrijving.sdp?.StartsWith("v=0") == true ? SetDescriptionResultEnum.OK : SetDescriptionResultEnum.Error;

    public Task setLocalDescription(RTCSessionDescriptionInit beschrijving)
    {
        // Only the answering side listens and sends a candidate; SIPSorcery gathers candidates for
        // the offerer too.
        if (beschrijving.type == RTCSdpType.offer) return Task.CompletedTask;
        var luisteraar = _luisteraar = new TcpListener(IPAddress.Loopback, 0);
        luisteraar.Start();
        Zet(connecting);
        var adres = luisteraar.LocalEndpoint.ToString()!.Replace(':', ' ');
        onicecandidate?.Invoke(new() { candidate = $"candidate:1 1 tcp 1 {adres} typ host", sdpMid = "0" });
        onicecandidate?.Invoke(null);
        Start(luisteraar.AcceptTcpClientAsync);
        return Task.CompletedTask;
    }

    public void addIceCandidate(RTCIceCandidateInit kandidaat)
    {
        var delen = kandidaat.candidate.Split(' ');
        Zet(connecting);
        // Connects straight to the candidate's address over TCP, with no ICE connectivity checks.
        Start(async () =>
        {
            var tcp = new TcpClient();
            await tcp.ConnectAsync(delen[4], int.Parse(delen[5]));
            return tcp;
        });
    }

    public RTCDataChannel createDataChannel(string label)
    {
        var kanaal = _kanalen[label] = new(this, label);
        Schrijf(0, label, []);
        return kanaal;
    }

    public void SendVideo(uint tijd, byte[] frame) => Schrijf(2, "", frame, tijd);

    public void close()
    {
        Zet(closed);
        _luisteraar?.Stop();
        _tcp?.Close();
    }

    private async void Start(Func<Task<TcpClient>> verbinden)
    {
        try
        {
            var tcp = _tcp = await verbinden();
            _schrijver = new BinaryWriter(tcp.GetStream());
            Zet(connected);
            var lezer = new BinaryReader(tcp.GetStream());
            while (true)
            {
                var (soort, label, tijd, data) = (lezer.ReadByte(), lezer.ReadString(), lezer.ReadUInt32(), lezer.ReadBytes(lezer.ReadInt32()));
                if (soort == 0) ondatachannel?.Invoke(_kanalen[label] = new(this, label));
                else if (soort == 1) _kanalen[label].onmessage?.Invoke(_kanalen[label], label, data);
                else OnVideoFrameReceived?.Invoke((IPEndPoint)tcp.Client.RemoteEndPoint!, tijd, data, _formaat!);
            }
        }
        catch { if (_schrijver is null) Zet(failed); else close(); }
    }

    // A frame: kind (0 channel opened, 1 message, 2 video), label, timestamp, bytes.
    internal void Schrijf(byte soort, string label, byte[] data, uint tijd = 0)
    {
        lock (_kanalen)
            try
            {
                _schrijver!.Write(soort);
                _schrijver.Write(label);
                _schrijver.Write(tijd);
                _schrijver.Write(data.Length);
                _schrijver.Write(data);
            }
            catch { } // the other side has gone: the write is dropped
    }

    private void Zet(RTCPeerConnectionState toestand)
    {
        if (connectionState == closed) return;
        connectionState = toestand;
        onconnectionstatechange?.Invoke(toestand);
    }
}
