// The library's example (see README.md).
using System.Drawing.Imaging;
using AlleRo;

var sig = new Signalering(new Uri(args[0]));
await using var verbinding = new Verbinding(sig);
// Asynchronous continuations keep the end of the program off the thread that raises Verbonden.
var einde = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
var beelden = 0;
verbinding.Status += Console.WriteLine;
verbinding.Verbonden += aan => { if (!aan) einde.TrySetResult(); };
verbinding.SchermInfo += (w, h) =>
{
    Console.WriteLine($"Scherm: {w}x{h}");
    verbinding.MuisBeweegt(0.5, 0.25);
    verbinding.MuisKnop(0, true, 0.5, 0.25);
    verbinding.MuisKnop(0, false, 0.5, 0.25);
    verbinding.Scroll(0, 120);
    verbinding.Toets("KeyA", "a", true);
    verbinding.Toets("KeyA", "a", false);
};
verbinding.Beeld += bmp =>
{
    // Only the first frame is saved.
    if (beelden++ > 0) return;
    bmp.Save("beeld.png", ImageFormat.Png);
    Console.WriteLine($"beeld.png: {bmp.Width}x{bmp.Height}");
};
// Ends on whichever comes first: the socket closing, the connection dropping, or a line or end of
// input on the console; await using then disposes the connection.
await Task.WhenAny(sig.VerbindAsync(args[1], CancellationToken.None), einde.Task, Task.Run(Console.ReadLine));
