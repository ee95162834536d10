/*
 * Starts a Klant web server on loopback, links a Verbinding to it through Signalering, and checks
 * status texts, screen info, the first video frame, the input events, and how the connection
 * reacts to customer messages. xUnit builds a new instance for each test, so each test gets its
 * own server and connection. InitializeAsync subscribes the Verbinding events into the fields and
 * queues, starts the socket read loop without awaiting it, and waits for screen info, so every
 * test begins connected. Tests act as the customer through Klant.Stuur.
 */
using System.Collections.Concurrent;
using System.Drawing;
using AlleRo;
using Xunit;

public class VerbindingTests : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, so Urls.First() only holds the real address after
    /// StartAsync.
    /// </summary>
    readonly Klant klant = new("1234", 321, 200, ["--urls", "http://127.0.0.1:0"]);
    readonly ConcurrentQueue<string> status = new(), invoer = new();
    Verbinding verbinding = null!;
    Task lezen = null!;
    bool? verbonden;
    (int, int) scherm;
    Bitmap? beeld;

    public async Task InitializeAsync()
    {
        await klant.App.StartAsync();
        // Klant also reports every signalling message with a "signalering: " prefix; dropping
        // those leaves only data-channel input, as "label: json".
        klant.Ontvangen += r => { if (!r.StartsWith("signalering")) invoer.Enqueue(r); };
        var sig = new Signalering(new(klant.App.Urls.First() + "/"));
        verbinding = new(sig);
        verbinding.Status += status.Enqueue;
        verbinding.Verbonden += v => verbonden = v;
        verbinding.SchermInfo += (w, h) => scherm = (w, h);
        // ??= keeps the first frame; later frames are ignored.
        verbinding.Beeld += b => beeld ??= b;
        lezen = sig.VerbindAsync("1234", default);
        // Screen info arrives over the data channel only after the peer connection is up, so this
        // wait also proves the connection.
        await Wacht(() => scherm != default);
    }

    public Task DisposeAsync() => Task.CompletedTask;

    static async Task Wacht(Func<bool> klaar)
    {
        // Polls every 100 ms, up to 100 times (about 10 s), then asserts, so a timeout fails the
        // test instead of hanging.
        for (var i = 0; i < 100 && !klaar(); i++) await Task.Delay(100);
        Assert.True(klaar());
    }

    [Fact]
    public void Verbindt()
    {
        Assert.Equal("Klant gevonden, verbinding opzetten…", status.First());
        Assert.Contains("Verbonden.", status);
    }

    [Fact]
    public void GeeftSchermInfo() => Assert.Equal((321, 200), scherm);

    [Fact]
    public async Task GeeftBeeld()
    {
        await Wacht(() => beeld is not null);
        Assert.Equal(new Size(321, 200), beeld!.Size);
        // Klant's pattern gives B = 255·320/321 = 254, G = 255·199/200 = 253 and R = 128 here; the
        // summed tolerance of 24 absorbs lossy compression.
        var p = beeld.GetPixel(320, 199); // where a row-padding fault shows most
        Assert.InRange(Math.Abs(p.B - 254) + Math.Abs(p.G - 253) + Math.Abs(p.R - 128), 0, 24);
    }

    [Fact]
    public async Task StuurtInvoer()
    {
        verbinding.MuisBeweegt(1.5, 0.123456);
        verbinding.MuisKnop(0, true, -0.2, 0.5);
        verbinding.MuisKnop(2, false, null, null);
        verbinding.Scroll(0, -120);
        verbinding.Toets("KeyA", "a", true);
        await Wacht(() => invoer.Count == 5);
        // The test expects mouse moves and scrolls on the "muis" channel and the rest on "invoer",
        // with x 1.5 → 1, -0.2 → 0 and y 0.123456 → 0.1235.
        Assert.Equal(
        [
            """muis: {"t":"mm","x":1,"y":0.1235,"l":1}""",
            """invoer: {"t":"md","k":0,"x":0,"y":0.5}""",
            """invoer: {"t":"mu","k":2}""",
            """muis: {"t":"wh","x":0,"y":-120}""",
            """invoer: {"t":"kd","code":"KeyA","key":"a"}""",
        ], invoer);
    }

    [Fact]
    public async Task LaatInvoerVallenZonderOvername()
    {
        // A message with a "t" field goes to Verbinding over the invoer data channel, not the
        // signalling socket.
        klant.Stuur("""{"t":"info","w":321,"h":200,"overname":false}""");
        await Wacht(() => !verbinding.Overname);
        verbinding.Toets("KeyA", "a", true);
        klant.Stuur("""{"t":"info","w":321,"h":200}"""); // no "overname": control is back
        await Wacht(() => verbinding.Overname);
        verbinding.Scroll(0, 1);
        await Wacht(() => !invoer.IsEmpty);
        // Only the scroll may arrive; the key press sent while Overname was false must have been
        // dropped.
        Assert.Equal(["""muis: {"t":"wh","x":0,"y":1}"""], invoer);
    }

    [Fact]
    public async Task DisposeStuurtEinde()
    {
        await verbinding.DisposeAsync();
        // Klant breaks its loop on einde and closes the socket, which ends the VerbindAsync read
        // loop.
        await lezen.WaitAsync(TimeSpan.FromSeconds(10)); // the stand-in closes on einde
    }

    [Theory]
    [InlineData("""{"type":"einde"}""", "De klant heeft de sessie", false)]
    [InlineData("""{"type":"peer","rol":"agent","aanwezig":false}""", "De klant heeft het programma", false)]
    [InlineData("""{"type":"offer"}""", "Fout: ", true)]
    [InlineData("""{"type":"offer","sdp":"geen sdp"}""", "Aanbod van de klant", false)]
    public async Task MeldtBerichtVanKlant(string bericht, string tekst, bool verbondenNa)
    {
        // Without a "t" field, Stuur sends the message over the signalling socket.
        klant.Stuur(bericht);
        await Wacht(() => status.Any(s => s.StartsWith(tekst)));
        Assert.Equal(verbondenNa, verbonden);
    }
}
