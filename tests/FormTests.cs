using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// MainForm bajo Xvfb, usada como la usa una persona
public class FormTests
{
    static string[] Songs(string dir, double sec, params string[] names)
    {
        return names.Select((n, i) => H.Wav(dir + "/" + n + ".wav", sec, H.Tone(330 + 110 * i))).ToArray();
    }

    static void Run(object cfg, Action<MainForm, MixEngine> body)
    {
        var f = H.Open(cfg);
        try { body(f, H.Engine(f)); } finally { H.Close(f); }
    }

    [Fact]
    public void SlidersAndTransportButtonsDriveTheEngine()
    {
        var s = Songs("ctl", 20, "A - Uno", "B - Dos");
        Run(new { Library = s }, (f, e) =>
        {
            var play = H.Get<RoundButton>(f, "_btnPlay");
            play.PerformClick();
            Assert.True(e.Playing);
            Assert.Equal(s[0], e.MainPath);
            Assert.Equal("❚❚", play.Text);

            H.Drag(H.Get<SmoothSlider>(f, "_sldVol"), 0.5);
            Assert.InRange(H.Get<float>(e, "_volCache"), 0.45f, 0.55f);
            Assert.Equal("50%", H.Get<Label>(f, "_lblVol").Text);
            H.Get<RoundButton>(f, "_btnMute").PerformClick();
            Assert.Equal(0f, H.Get<float>(e, "_volCache"));
            H.Get<RoundButton>(f, "_btnMute").PerformClick();
            Assert.InRange(H.Get<float>(e, "_volCache"), 0.45f, 0.55f);

            var seek = H.Get<SmoothSlider>(f, "_sldSeek");
            H.Drag(seek, 0.5);
            Assert.InRange(e.PositionSec, 9.5, 10.6);
            seek.Value = 900;
            H.Pump(300);
            Assert.InRange(e.PositionSec, 9.5, 11.5);
        });
    }

    [Fact]
    public void MixModeAnalysesAndCrossfadesToTheNearestTempo()
    {
        string a = H.Wav("mix/A - 120.wav", 14, H.Clicks(120)), b = H.Wav("mix/B - 90.wav", 14, H.Clicks(90)), c = H.Wav("mix/C - 124.wav", 14, H.Clicks(124));
        Run(new { Library = new[] { a, b, c } }, (f, e) =>
        {
            var msgs = H.Answer(() => H.Get<RoundButton>(f, "_btnMix").PerformClick());
            Assert.Contains("Modo Mezcla activado", msgs.Single());
            var list = H.Get<ListView>(f, "_lstSongs");
            H.Until(() => list.Items.Cast<ListViewItem>().All(i => i.SubItems[2].Text.Contains("BPM")), "análisis");
            Assert.StartsWith("120 BPM", list.Items[0].SubItems[2].Text);

            H.Get<RoundButton>(f, "_btnPlay").PerformClick();
            H.Btn(f, "⏭").PerformClick();
            Assert.True(e.Crossfading);
            Assert.Equal(c, e.CrossPath);
            H.Pump(300);
            Assert.StartsWith("🎛 Mezclando…", H.Get<Label>(f, "_lblStatus").Text);
            H.Until(() => !e.Crossfading, "fin del fundido", 9000);
            Assert.Equal(c, e.MainPath);

            e.Seek(e.DurationSec - 7);
            H.Until(() => e.Crossfading, "fundido automático", 3000);
            Assert.Equal(a, e.CrossPath);
        });
    }

    [Fact]
    public void DroppingAFolderAddsItsSongsOnce()
    {
        var s = Songs("drop", 2, "X - Uno", "Y - Dos");
        File.WriteAllText(Path.Combine(H.Dir, "drop/notas.txt"), "no es música");
        string extra = H.Wav("drop2/Z - Tres.wav", 2, H.Tone(500));
        Run(new { Library = new string[0], Playlists = new[] { new { Name = "Fiesta", Songs = new string[0] } } }, (f, e) =>
        {
            Action<string> drop = p => H.Call(f, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { p }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            drop(Path.Combine(H.Dir, "drop"));
            Assert.Equal(s.OrderBy(x => x), H.Get<List<string>>(f, "_library").OrderBy(x => x));
            Assert.Equal(2, ((System.Collections.ArrayList)H.ReadConfig()["Library"]).Count);

            H.Get<ListBox>(f, "_lstPlaylists").SelectedIndex = 1;
            drop(extra);
            drop(extra);
            Assert.Equal(new[] { extra }, H.Get<List<Playlist>>(f, "_playlists")[0].Songs);
            Assert.Equal(3, H.Get<List<string>>(f, "_library").Count);
        });
    }

    [Fact]
    public void SearchFiltersTheList()
    {
        Run(new { Library = Songs("search", 2, "Luna - Alta", "Sol - Bajo", "Mar - Alto") }, (f, e) =>
        {
            H.Get<TextBox>(f, "_txtSearch").Text = "alt";
            Assert.Equal(2, H.Get<ListView>(f, "_lstSongs").Items.Count);
            Assert.Equal("«alt»", H.Get<Label>(f, "_lblHeroTitle").Text);
            Assert.StartsWith("2 ", H.Get<Label>(f, "_lblHeroSub").Text);
        });
    }

    [Fact]
    public void PlaylistsAreCreatedRenamedAndDeleted()
    {
        var s = Songs("pl", 2, "P - Uno");
        Run(new { Library = s }, (f, e) =>
        {
            var side = H.Get<ListBox>(f, "_lstPlaylists");
            var pls = H.Get<List<Playlist>>(f, "_playlists");
            Action<string> create = name => H.Answer(() => H.Btn(f, "＋  Nueva playlist").PerformClick(), H.Type(name));
            create("Rock");
            Assert.Equal("🎶  Rock", side.SelectedItem);
            create("  ");
            Assert.Single(pls);
            Assert.Equal(new[] { "Ya existe una playlist con ese nombre." }, H.Answer(() => H.Btn(f, "＋  Nueva playlist").PerformClick(), H.Type("Rock")));
            Assert.Single(pls);

            H.Answer(() => H.Btn(f, "✎").PerformClick(), H.Type("Jazz"));
            Assert.Equal("🎶  Jazz", side.SelectedItem);
            H.Answer(() => H.Btn(f, "🗑").PerformClick(), H.Reply(DialogResult.Yes));
            Assert.Empty(pls);
            Assert.Equal(0, side.SelectedIndex);
            Assert.Equal(s, H.Get<List<string>>(f, "_library"));
        });
    }

    [Fact]
    public void PlayOrderFollowsLoopAndShuffle()
    {
        var s = Songs("order", 3, "O - Uno", "O - Dos", "O - Tres");
        Run(new { Library = s }, (f, e) =>
        {
            Action<string> end = expect => { e.Seek(e.DurationSec - 0.5); H.Until(() => e.MainPath == expect && e.PositionSec < 1 && e.Playing, "sigue " + expect); };
            H.Get<RoundButton>(f, "_btnHeroPlay").PerformClick();
            Assert.Equal(s[0], e.MainPath);
            var list = H.Get<ListView>(f, "_lstSongs");
            list.Items[2].Selected = true;
            H.Call(list, "OnDoubleClick", EventArgs.Empty);
            Assert.Equal(s[2], e.MainPath);
            H.Btn(f, "⏮").PerformClick();
            Assert.Equal(s[1], e.MainPath);
            H.Btn(f, "⏭").PerformClick();
            Assert.Equal(s[2], e.MainPath);

            e.Seek(e.DurationSec - 0.5);
            H.Until(() => !e.Playing, "pausa al final");
            Assert.Equal(s[2], e.MainPath);
            var play = H.Get<RoundButton>(f, "_btnPlay");
            play.PerformClick();                     // se lee el fichero hasta el final
            H.Until(() => !e.Playing && e.PositionSec >= e.DurationSec, "pausa con el fichero leído");
            e.Seek(1);
            play.PerformClick();
            H.Until(() => e.PositionSec > 1.2, "vuelve a sonar");
            H.Until(() => !e.Playing, "pausa al final otra vez");
            var loop = H.Get<RoundButton>(f, "_btnLoop");
            loop.PerformClick();                     // all
            play.PerformClick();
            end(s[0]);
            end(s[1]);
            loop.PerformClick();                     // one
            end(s[1]);

            H.Get<RoundButton>(f, "_btnShuf").PerformClick();
            for (int i = 0; i < 12; i++)
            {
                string cur = e.MainPath;
                H.Btn(f, "⏭").PerformClick();
                Assert.NotEqual(cur, e.MainPath);
            }
            H.Answer(() => H.Get<RoundButton>(f, "_btnMix").PerformClick());   // mezcla con loop one
            end(e.MainPath);
        });
    }

    [Fact]
    public void EqPanelReachesTheEngine()
    {
        Run(new { Library = Songs("eq", 2, "E - Uno") }, (f, e) =>
        {
            var bands = H.Get<Dictionary<int, float>>(e, "_bandCache");
            var tb = H.Get<TrackBar[]>(f, "_tbEq");
            tb[5].Value = 6;
            Assert.Equal(6f, bands[5]);
            var chk = H.Get<CheckBox>(f, "_chkEq");
            chk.Checked = false;
            Assert.All(bands.Values, v => Assert.Equal(0f, v));
            chk.Checked = true;
            Assert.Equal(6f, bands[5]);
            H.Get<RoundButton>(f, "_btnEq").PerformClick();
            H.Btn(f, "⟲ Reiniciar").PerformClick();
            Assert.All(tb, t => Assert.Equal(0, t.Value));
            Assert.All(bands.Values, v => Assert.Equal(0f, v));
        });
    }

    [Fact]
    public void OutputDeviceIsPickedSavedAndReopened()
    {
        Func<MainForm, ContextMenuStrip> openMenu = f =>
        {
            H.Get<RoundButton>(f, "_btnDev").PerformClick();
            var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            return strips.Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);
        };
        var s = Songs("dev", 2, "D - Uno");
        Run(new { Library = s }, (f, e) =>
        {
            var menu = openMenu(f);
            Assert.Equal(new[] { "✓  (Predeterminado)", "    Altavoces (Veyra stand-in)", "    Auriculares (Veyra stand-in)" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
            menu.Items[2].PerformClick();
            menu.Close();
            Assert.Equal(1, H.ReadConfig()["DeviceIdx"]);
        });
        Run(null, (f, e) =>
        {
            Assert.Equal(1, H.Get<NAudio.Wave.WaveOutEvent>(e, "_wave").DeviceNumber);
            var menu = openMenu(f);
            menu.Items[0].PerformClick();
            menu.Close();
            Assert.Equal(-1, H.ReadConfig()["DeviceIdx"]);
            Assert.Equal(-1, H.Get<NAudio.Wave.WaveOutEvent>(e, "_wave").DeviceNumber);
        });
        // el dispositivo guardado ya no está: suena en el predeterminado
        Run(new { Library = s, DeviceIdx = 5 }, (f, e) =>
        {
            Assert.Empty(H.Answer(() => H.Get<RoundButton>(f, "_btnPlay").PerformClick()));
            H.Until(() => e.PositionSec > 0.5, "suena");
        });
    }

    [Fact]
    public void SettingsComeBackAfterARestart()
    {
        var s = Songs("cfg", 10, "C - Uno", "C - Dos", "C - Tres");
        Run(new { Library = s, Playlists = new[] { new { Name = "Lista", Songs = new[] { s[0], s[2] } } } }, (f, e) =>
        {
            H.Get<ListBox>(f, "_lstPlaylists").SelectedIndex = 1;
            H.Drag(H.Get<SmoothSlider>(f, "_sldVol"), 0.5);
            H.Get<RoundButton>(f, "_btnLoop").PerformClick();
            H.Get<RoundButton>(f, "_btnShuf").PerformClick();
            H.Get<TrackBar[]>(f, "_tbEq")[2].Value = -5;
            var list = H.Get<ListView>(f, "_lstSongs");
            list.Items[1].Selected = true;
            H.Call(list, "OnDoubleClick", EventArgs.Empty);
            e.Seek(4);
            e.Pause();
            f.Size = new System.Drawing.Size(1000, 700);
        });
        File.Delete(s[0]);
        Run(null, (f, e) =>
        {
            Assert.Equal(new[] { s[1], s[2] }, H.Get<List<string>>(f, "_library"));
            Assert.Equal(new[] { s[2] }, H.Get<List<Playlist>>(f, "_playlists").Single().Songs);
            Assert.Equal(1, H.Get<ListBox>(f, "_lstPlaylists").SelectedIndex);
            Assert.InRange(H.Get<float>(f, "_volume"), 0.45f, 0.55f);
            Assert.Equal("all", H.Get<string>(f, "_loop"));
            Assert.True(H.Get<bool>(f, "_shuffle"));
            Assert.Equal(-5, H.Get<TrackBar[]>(f, "_tbEq")[2].Value);
            Assert.Equal(-5f, H.Get<Dictionary<int, float>>(e, "_bandCache")[2]);
            Assert.Equal(s[2], e.MainPath);
            Assert.InRange(e.PositionSec, 3.9, 6.0);   // al restaurar sigue sonando mientras se abre la ventana
            Assert.Equal(new System.Drawing.Size(1000, 700), f.Size);
        });
    }

    [Fact]
    public void VisualizerBarsRiseWhileATonePlays()
    {
        Run(new { Library = Songs("viz", 10, "V - Uno") }, (f, e) =>
        {
            var bars = H.Get<float[]>(f, "_bars");
            Assert.Equal(0f, bars.Max());
            H.Get<RoundButton>(f, "_btnPlay").PerformClick();
            H.Pump(1000);
            Assert.True(bars.Max() > 0.15f);
        });
    }
}
