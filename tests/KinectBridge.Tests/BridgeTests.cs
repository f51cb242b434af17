using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Kinect;
using Xunit;

/// <summary>
/// Bridge.Run as the programs call it, against the session server stand-in and the Kinect stand-in.
/// Bridge's fields are static, so these tests share one class and run one at a time.
/// </summary>
public class BridgeTests : IClassFixture<SessionServer>
{
    readonly SessionServer server;
    readonly List<string> log = new List<string>();

    public BridgeTests(SessionServer server)
    {
        this.server = server;
        Bridge.Log = line => { lock (log) log.Add(line); };
        Bridge.ImagePreview = (pixels, w, h) => { };
        Bridge.PreviewMode = 0;
    }

    /// <summary>
    /// One recorded body: the id, then 25 joints as x,y,z,state with x = j, y = -j, z = 2 and state
    /// 2. The frame test reads these back per JointType.
    /// </summary>
    static string Person(ulong id) => id + " " + string.Join(" ", Enumerable.Range(0, 25).Select(j => j + "," + -j + ",2,2"));

    static void Recording(params string[] lines)
    {
        var path = Path.GetTempFileName(); File.WriteAllLines(path, lines);
        // The Kinect source plays this file. A line is count*frame, with - for a frame without
        // bodies and # for a comment.
        Environment.SetEnvironmentVariable("KINECT_RECORDING", path);
    }

    static string Pairing(string url, string type, string role, long expiresIn, string signature = "signature")
    {
        // The claims carry only exp, in Unix seconds from now, base64url-encoded without padding.
        // The signature part is free text, so only the server can reject it.
        var claims = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"exp\":" + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn) + "}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var path = Path.GetTempFileName();
        File.WriteAllText(path, new JavaScriptSerializer().Serialize(new { url, join = new { type, role, token = claims + "." + signature } }));
        return path;
    }

    static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms and gives up after 30 s without failing; the asserts that follow
        // decide.
        for (var clock = Stopwatch.StartNew(); !condition() && clock.ElapsedMilliseconds < 30000;) await Task.Delay(50);
    }

    /// <summary>Runs the bridge until it ends, or until done holds and it is stopped; returns what it threw.</summary>
    static async Task<Exception> Run(string pairing, Func<bool> done)
    {
        using (var stop = new CancellationTokenSource())
        {
            var run = Bridge.Run(new[] { pairing }, stop.Token);
            // The token is cancelled whether the run ended or the condition held.
            // Record.ExceptionAsync gives null for a run that finished without throwing.
            await Task.WhenAny(run, Until(done)); stop.Cancel();
            return await Record.ExceptionAsync(() => run);
        }
    }

    /// <summary>
    /// The server prints each message it receives as one JSON line. from skips the lines of earlier
    /// tests, since the fixture is shared.
    /// </summary>
    List<Dictionary<string, object>> Messages(int from) => server.Lines.Skip(from).Select(l => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(l)).ToList();

    [Fact]
    public async Task StreamsTheSelectedPersonsJointsWithStatusesBeforeTheSelection()
    {
        Recording("# nobody, then one person", "5*-", "60*" + Person(7));
        int from = server.Lines.Length;
        await Run(server.Pairing(), () => Messages(from).Count(m => (string)m["type"] == "kinect_frame") >= 5);
        var messages = Messages(from);
        // Only no_body statuses may come before the first frame.
        var statuses = messages.TakeWhile(m => (string)m["type"] != "kinect_frame").ToList();
        Assert.NotEmpty(statuses);
        Assert.All(statuses, m => Assert.Equal("no_body", m["status"]));
        var frames = messages.Skip(statuses.Count).ToList();
        // frame_number counts sent frames from 1 without gaps.
        Assert.Equal(Enumerable.Range(1, frames.Count), frames.Select(f => (int)f["frame_number"]));
        foreach (var frame in frames)
        {
            // person_id arrives as a JSON string.
            Assert.Equal("7", frame["person_id"]);
            var joints = (Dictionary<string, object>)frame["joints"];
            // One entry per joint, in JointType declaration order.
            Assert.Equal(Enum.GetNames(typeof(JointType)), joints.Keys);
            foreach (JointType type in Enum.GetValues(typeof(JointType)))
            {
                var joint = (Dictionary<string, object>)joints[type.ToString()];
                Assert.Equal(new[] { (int)type, -(int)type, 2, 2 }, new[] { joint["x"], joint["y"], joint["z"], joint["tracking_state"] }.Select(Convert.ToInt32));
            }
        }
        Assert.Contains(log, l => l.Contains("Person selected"));
    }

    [Fact]
    public async Task RefusesBadPairingsForgedTokensAndAMissingSensor()
    {
        // Refused before connecting: nothing listens on port 1, so any attempt to connect would fail otherwise.
        foreach (var pairing in new[] { Pairing("ws://localhost:1/", "join", "sensor", 600), Pairing("wss://localhost:1/", "join", "viewer", 600), Pairing("wss://localhost:1/", "hello", "sensor", 600), Pairing("wss://localhost:1/", "join", "sensor", -5), Pairing("wss://localhost:1/", "join", "sensor", 10900) })
            Assert.IsType<ArgumentException>(await Run(pairing, () => false));
        // With a sensor present, the forged signature passes the local checks and can only fail at
        // the server's join.
        Recording(Person(7));
        var rejected = await Run(Pairing("wss://localhost:" + server.Port + "/session", "join", "sensor", 600, "forged"), () => false);
        Assert.Equal("Join rejected", Assert.IsType<InvalidOperationException>(rejected).Message);
        // Without a recording no sensor is found, even with a valid pairing.
        Environment.SetEnvironmentVariable("KINECT_RECORDING", null);
        var noSensor = await Run(server.Pairing(), () => false);
        Assert.Equal("Kinect not found", Assert.IsType<InvalidOperationException>(noSensor).Message);
    }

    [Fact]
    public async Task TheServerStoppingEndsTheRun()
    {
        Recording("1000*-");
        // A server of its own, so stopping it leaves the shared fixture running.
        using (var stopping = new SessionServer())
        {
            var run = Run(stopping.Pairing(), () => false);
            // More than the startup line means the bridge has sent something.
            await Until(() => stopping.Lines.Length > 1);
            stopping.Stop();
            // The server closing ends the run with a cancellation before the token is cancelled.
            // IsAssignableFrom also accepts TaskCanceledException.
            Assert.IsAssignableFrom<OperationCanceledException>(await run);
        }
        Assert.Contains(log, l => l.Contains("Server stopped the stream"));
    }

    [Fact]
    public async Task PreviewsEveryThirdColourPixelThenTheDepthInColour()
    {
        Recording("1000*-");
        var images = new List<Tuple<byte[], int, int>>();
        // Switching to mode 2 inside the callback makes the next preview the depth image.
        Bridge.ImagePreview = (pixels, w, h) => { lock (images) { images.Add(Tuple.Create(pixels, w, h)); Bridge.PreviewMode = 2; } };
        Bridge.PreviewMode = 1;
        await Run(server.Pairing(), () => { lock (images) return images.Any(i => i.Item2 == 512); });
        var colour = images[0];
        Assert.Equal(Tuple.Create(640, 360), Tuple.Create(colour.Item2, colour.Item3));
        // Preview pixel i comes from source column 3·(i mod 640) and row 3·(i div 640). Its bytes
        // are x, y and x + y cut to a byte, then 255. For example, i = 641 gives x = 3, y = 3: 3,
        // 3, 6, 255.
        var expected = Enumerable.Range(0, 640 * 360).SelectMany(i => { int x = i % 640 * 3, y = i / 640 * 3; return new[] { (byte)x, (byte)y, (byte)(x + y), (byte)255 }; });
        Assert.Equal(expected, colour.Item1);
        var depth = images.First(i => i.Item2 == 512);
        Assert.Equal(424, depth.Item3);
        // Bytes of pixel x in the top row.
        Func<int, byte[]> column = x => depth.Item1.Skip(x * 4).Take(4).ToArray();
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, column(10));
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, column(500));
        // Byte 2 is red and byte 0 blue; columns 10 and 500 read black.
        Assert.True(column(60)[2] > 240 && column(60)[0] < 15, "near is red");
        Assert.True(column(440)[0] > 240 && column(440)[2] < 15, "far is blue");
    }

    [Fact]
    public void KinectBridgeExePrintsWhyItRefusesAPairingAndExitsNonZero()
    {
        var pairing = Pairing("wss://localhost:1/", "join", "viewer", 600, "secret-signature");
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KinectBridge.exe");
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + pairing + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            // The refusal may be printed to either stream.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.Contains("Invalid pairing", output);
            Assert.NotEqual(0, process.ExitCode);
        }
    }
}
