using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NAudio.Wave;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Carpeta temporal (música y config.json), WAV generados, y manejo de MainForm bajo Xvfb
public static class H
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "veyra-tests-" + Process.GetCurrentProcess().Id);
    public static readonly string ConfigHome = Path.Combine(Dir, "config");
    public static string ConfigFile { get { return Path.Combine(ConfigHome, "MiMusica", "config.json"); } }
    public static readonly string ExeDir = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);

    static H()
    {
        Directory.CreateDirectory(Path.Combine(ConfigHome, "MiMusica"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }

    public static Func<double, double> Tone(double hz, double amp = 0.5) { return t => amp * Math.Sin(2 * Math.PI * hz * t); }
    public static Func<double, double> Clicks(double bpm, double amp = 0.8)
    {
        return t => { double ph = t % (60.0 / bpm); return ph < 0.02 ? amp * Math.Sin(2 * Math.PI * 1000 * ph) : 0; };
    }

    public static string Wav(string name, double sec, Func<double, double> f, int rate = 44100, int ch = 2)
    {
        string p = Path.Combine(Dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        var buf = new float[(int)(sec * rate) * ch];
        for (int i = 0; i < buf.Length; i++) buf[i] = (float)f((double)(i / ch) / rate);
        using (var w = new WaveFileWriter(p, new WaveFormat(rate, 16, ch))) w.WriteSamples(buf, 0, buf.Length);
        return p;
    }

    public static void WriteConfig(object cfg) { File.WriteAllText(ConfigFile, new JavaScriptSerializer().Serialize(cfg)); }
    public static Dictionary<string, object> ReadConfig() { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(ConfigFile)); }

    // Abre MainForm como Program (config.json escrito antes) y la muestra
    public static MainForm Open(object cfg = null)
    {
        if (cfg != null) WriteConfig(cfg);   // null: arranca con el config.json que dejó la sesión anterior
        var f = new MainForm();
        f.Show();
        Pump(300);
        return f;
    }

    public static void Close(MainForm f) { f.Close(); f.Dispose(); Pump(100); }

    public static void Pump(int ms) { var sw = Stopwatch.StartNew(); while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); } }

    public static void Until(Func<bool> cond, string what, int ms = 8000)
    {
        var sw = Stopwatch.StartNew();
        while (!cond()) { Assert.True(sw.ElapsedMilliseconds < ms, "esperando: " + what); Application.DoEvents(); Thread.Sleep(10); }
    }

    public static T Get<T>(object o, string name)
    {
        for (Type t = o.GetType(); t != null; t = t.BaseType)
        {
            var fi = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (fi != null) return (T)fi.GetValue(o);
        }
        throw new MissingFieldException(o.GetType().Name, name);
    }

    public static object Call(object o, string name, params object[] args)
    {
        var m = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).First(x => x.Name == name && x.GetParameters().Length == args.Length);
        return m.Invoke(o, args);
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            var t = c as T;
            if (t != null && match(t)) return t;
            var inner = Find(c, match);
            if (inner != null) return inner;
        }
        return null;
    }

    public static RoundButton Btn(Control root, string text) { return Find<RoundButton>(root, b => b.Text == text); }

    // Arrastre del usuario sobre un SmoothSlider hasta la fracción frac de su ancho
    public static void Drag(SmoothSlider s, double frac)
    {
        Call(s, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 2, s.Height / 2, 0));
        Call(s, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, (int)(s.Width * frac), s.Height / 2, 0));
        Call(s, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, (int)(s.Width * frac), s.Height / 2, 0));
    }

    public static MixEngine Engine(MainForm f) { return Get<MixEngine>(f, "_engine"); }

    // Texto de un MessageBox de Mono (null si el diálogo es otro)
    public static string MessageText(Form f)
    {
        var fi = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
        return fi == null ? null : (string)fi.GetValue(f);
    }

    // Ejecuta la acción respondiendo desde un timer a cada diálogo modal que abra, en orden;
    // devuelve los textos de los MessageBox que aparecieron
    public static List<string> Answer(Action act, params Action<Form>[] answers)
    {
        var msgs = new List<string>();
        var seen = new HashSet<Form>();
        int k = 0;
        var tm = new System.Windows.Forms.Timer { Interval = 150 };
        tm.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!f.Modal || !f.Visible || seen.Contains(f)) continue;
                seen.Add(f);
                string m = MessageText(f);
                if (m != null) msgs.Add(m);
                if (k < answers.Length) answers[k++](f); else f.DialogResult = m != null ? DialogResult.OK : DialogResult.Cancel;
            }
        };
        tm.Start();
        try { act(); } finally { tm.Stop(); tm.Dispose(); }
        return msgs;
    }

    public static Action<Form> Type(params string[] texts)
    {
        return f =>
        {
            var boxes = f.Controls.OfType<TextBox>().ToList();
            for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
            ((Button)f.AcceptButton).PerformClick();
        };
    }

    public static Action<Form> Reply(DialogResult r) { return f => f.DialogResult = r; }
}
