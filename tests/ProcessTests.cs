/*
 * Runs Veyra.exe under mono as its own process and checks what it writes: the log from the --cli
 * command script, and the files from --layout and --shot. It also tests the Spotify playlist
 * import by opening the form in-process with H.Open against a local SpotifyStub.exe server.
 * RunVeyra writes the config through H first, then starts the process with XDG_CONFIG_HOME set to
 * H.ConfigHome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Veyra.exe arrancado como proceso propio, y la importación de Spotify contra su stand-in local
public class ProcessTests
{
    static void RunVeyra(object cfg, params string[] args)
    {
        // Each argument is wrapped in double quotes, so paths with spaces and the pipe-joined
        // command script each reach Veyra.exe as a single argument.
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(H.ExeDir, "Veyra.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardError = true };
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = H.ConfigHome;
        H.WriteConfig(cfg);
        using (var p = Process.Start(psi))
        {
            // Draining stderr before WaitForExit keeps the child from blocking on a full pipe, and
            // it returns only once the stream closes.
            p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(60000), "Veyra.exe no terminó");
        }
    }

    [Fact]
    public void CliPlaysOnTheStandInDevices()
    {
        string[] songs = { H.Wav("cli/A - Uno.wav", 4, H.Tone(440)), H.Wav("cli/B - Dos.wav", 4, H.Tone(550)) };
        string log = Path.Combine(H.ExeDir, "clitest.txt");
        // The old log is removed so the assertions only see lines from this run.
        File.Delete(log);
        RunVeyra(new { Library = songs }, "--cli", "devs|play|w1000|pause");
        var lines = File.ReadAllLines(log);
        Assert.StartsWith("START view=2", lines[0]);
        Assert.Contains("DEV 0: Altavoces (Veyra stand-in)", lines);
        Assert.Contains("DEV 1: Auriculares (Veyra stand-in)", lines);
        Assert.Contains(lines, l => l.Contains("cmd=play |") && l.Contains("playing=True") && l.Contains("song=A - Uno.wav"));
        string pause = lines.Single(l => l.Contains("cmd=pause |"));
        // A line such as "... pos=1.5 x" is split at "pos=", keeping "1.5". That value is parsed
        // with the invariant culture and must be above zero, showing that playback moved before
        // the pause.
        Assert.True(double.Parse(pause.Split(new[] { "pos=" }, StringSplitOptions.None)[1].Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture) > 0);
        Assert.Equal("DONE", lines.Last());
    }

    [Fact]
    public void LayoutAndShotSwitchesWriteTheirFiles()
    {
        string shot = Path.Combine(H.Dir, "shot.png"), layout = Path.Combine(H.ExeDir, "layout.txt");
        File.Delete(layout);
        RunVeyra(new { Library = new string[0] }, "--layout", "--shot", shot);
        Assert.StartsWith("FORM|", File.ReadAllLines(layout)[0]);
        // These four bytes are the start of the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot).Take(4));
    }

    [Fact]
    public void SpotifyImportBuildsAPlaylistFromTheLocalMatches()
    {
        string mine1 = H.Wav("sp/Aurora Lane - Sunrise Drive.wav", 2, H.Tone(440)), mine2 = H.Wav("sp/Blue Coast - Night Harbour.wav", 2, H.Tone(550));
        string other = H.Wav("sp/Someone - Other Thing.wav", 2, H.Tone(660));
        // With 130 tracks, one match sits among the first 100 entries (index 5) and one after them
        // (index 120). The 2000 ms durations match the two-second files.
        var tracks = Enumerable.Range(0, 130).Select(i => (object)new { name = "Missing Song " + i, duration_ms = 200000, artists = new[] { new { name = "Nobody" } } }).ToList();
        tracks[5] = new { name = "Sunrise Drive", duration_ms = 2000, artists = new[] { new { name = "Aurora Lane" } } };
        tracks[120] = new { name = "Night Harbour", duration_ms = 2000, artists = new[] { new { name = "Blue Coast" } } };
        string data = Path.Combine(H.Dir, "sp/data.json");
        File.WriteAllText(data, new JavaScriptSerializer().Serialize(new
        {
            clients = new[] { new { id = "test-client", secret = "test-secret" } },
            playlists = new[] { new { id = "37i9dQZF1DXcBWIGoYBM5M", name = "Mix de prueba", tracks = tracks } }
        }));
        // Binding to port 0 lets the OS choose a free port, which is released so the stub can
        // listen on it.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        var stub = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(H.ExeDir, "SpotifyStub.exe") + "\" " + port + " \"" + data + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            // The first stdout line is awaited so requests are not sent before the stub is
            // listening.
            stub.StandardOutput.ReadLine();    // escuchando
            string url = "https://open.spotify.com/playlist/37i9dQZF1DXcBWIGoYBM5M";
            var f = H.Open(new { Library = new[] { mine1, other, mine2 }, SpAuthUrl = "http://127.0.0.1:" + port + "/api/token", SpApiUrl = "http://127.0.0.1:" + port + "/v1" });
            try
            {
                // This is the form's live list, so later imports show up in it.
                var pls = H.Get<System.Collections.Generic.List<Playlist>>(f, "_playlists");
                var import = H.Btn(f, "🌐 Playlist de Spotify");
                var msgs = H.Answer(() => import.PerformClick(), H.Type(url, "test-client", "wrong"));
                Assert.Contains("invalid_client", msgs.Single());
                Assert.Empty(pls);

                // The third handler confirms the follow-up dialog through its AcceptButton.
                msgs = H.Answer(() => import.PerformClick(), H.Type(url, "test-client", "test-secret"), d => ((Button)d.AcceptButton).PerformClick());
                Assert.StartsWith("Playlist «Mix de prueba» creada con 2", msgs.Single());
                Assert.Equal("Mix de prueba", pls.Single().Name);
                Assert.Equal(new[] { mine1, mine2 }, pls.Single().Songs);
            }
            finally { H.Close(f); }
        }
        finally { stub.Kill(); }
    }
}
