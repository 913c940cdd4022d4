/*
 * Builds and runs the main window of a local music player: a playlist sidebar, a searchable song
 * list, a bottom bar with transport, seek, volume, EQ and output-device controls, and a spectrum
 * strip. Library, playlists and player settings are read from ConfigManager in the constructor and
 * written back by SaveConfig after most user actions, on every twentieth UI tick and on close. All
 * playback goes through one MixEngine; in mix mode a thread-pool loop fills a shared cache with
 * BPM and energy, which PickMixCandidate and GetFadeSec use to start crossfades that the 200 ms UI
 * timer advances and finishes. The song list always shows _view, a filtered copy of the selected
 * source that RefreshView rebuilds, and _viewIndex locates the loaded track in it. A Spotify
 * import matches a public playlist's titles against local file names to build a playlist, and
 * command-line switches run a scripted self-test, a layout dump or a screenshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NAudio.Dsp;
using Timer = System.Windows.Forms.Timer;

public class MainForm : Form
{
    // ---- Paleta ----
    static readonly Color C_Bg = Color.FromArgb(0x12, 0x12, 0x12);
    static readonly Color C_Sidebar = Color.FromArgb(0x08, 0x08, 0x08);
    static readonly Color C_Player = Color.FromArgb(0x18, 0x18, 0x18);
    static readonly Color C_Accent = Color.FromArgb(0x1D, 0xB9, 0x54);
    static readonly Color C_Card = Color.FromArgb(0x1E, 0x1E, 0x1E);
    static readonly Color C_Muted = Color.FromArgb(0xB3, 0xB3, 0xB3);
    static readonly Color C_Hover = Color.FromArgb(0x2A, 0x2A, 0x2A);

    /// <summary>
    /// Lower-case extensions accepted by the folder scan and by drag and drop; callers lower-case
    /// the file's extension before the lookup, so ".MP3" also matches.
    /// </summary>
    static readonly string[] AudioExt = new[] { ".mp3", ".wav", ".m4a", ".aac", ".flac", ".wma", ".aiff", ".aif", ".ogg", ".opus", ".mid", ".midi" };
    /// <summary>
    /// Output path for the PNG written by SaveShot; OnShown sets it from the argument that follows
    /// "--shot".
    /// </summary>
    public static string ShotSave = null;

    // ---- Estado ----
    Config _cfg;
    /// <summary>
    /// The single playback engine: main track, crossfade partner, EQ, volume, balance, output
    /// device and the samples for the visualizer all pass through it.
    /// </summary>
    readonly MixEngine _engine = new MixEngine();
    List<string> _library = new List<string>();
    List<Playlist> _playlists = new List<Playlist>();
    /// <summary>
    /// Snapshot of the selected source after the search filter; rebuilt by RefreshView, so edits to
    /// the library or a playlist only show after that call.
    /// </summary>
    List<string> _view = new List<string>();
    /// <summary>
    /// Position of _lastLoadedPath inside _view, or -1 when the loaded track is filtered out or
    /// nothing is loaded; PlayRelative steps from it.
    /// </summary>
    int _viewIndex = -1;
    /// <summary>
    /// _endedHandled is a latch set by OnUITick once a track's end has been acted on, so the
    /// end-of-track or auto-mix action runs once rather than on every 200 ms tick.
    /// </summary>
    bool _shuffle, _mix, _muted, _endedHandled;
    /// <summary>
    /// Cycled by CycleLoop in the order off, all, one; "one" also stops mix mode from starting
    /// automatic crossfades.
    /// </summary>
    string _loop = "off"; // off, all, one
    bool _eqEnabled = true;
    /// <summary>
    /// Per-band gains in dB, one for each of the ten EQ trackbars, kept even while the EQ is
    /// switched off so enabling it restores them.
    /// </summary>
    float[] _eqGains = new float[10];
    /// <summary>
    /// Linear volume from 0 to 1; the config stores it as a whole percent, so 0.9 is saved as 90.
    /// </summary>
    float _volume = 0.9f;
    int _balance = 0;
    /// <summary>
    /// Output device index as given to the engine; -1 means the system default and also switches
    /// off the device button's active look.
    /// </summary>
    int _deviceNumber = -1;
    string _lastLoadedPath;
    string _spId, _spSecret;
    /// <summary>
    /// Concurrent because the analysis loop writes results from a thread-pool thread while the UI
    /// thread reads them in PopulateList and PickMixCandidate.
    /// </summary>
    ConcurrentDictionary<string, SongAnalysis> _cache = new ConcurrentDictionary<string, SongAnalysis>();
    /// <summary>
    /// Paths that recently finished a crossfade; FinishMixCrossfade keeps at most three, and
    /// PickMixCandidate adds a large penalty to them so the mix does not bounce between the same
    /// songs.
    /// </summary>
    readonly List<string> _recent = new List<string>();
    /// <summary>
    /// Work queue for the analysis loop; every access, including counter updates, locks on the
    /// queue object itself.
    /// </summary>
    readonly Queue<string> _analysisQueue = new Queue<string>();
    /// <summary>
    /// Generation number captured by each analysis loop when started; incrementing it, as ToggleMix
    /// does when mix turns off, makes a running loop stop before its next file.
    /// </summary>
    int _analysisGen;
    bool _analysisRunning;
    /// <summary>
    /// Progress counters shown in the status line; _analysisTotal is reset to the queue length
    /// after each item, so it counts what remains rather than the original total.
    /// </summary>
    int _analysisDone, _analysisTotal;
    /// <summary>
    /// Times the running crossfade; OnUITick divides its elapsed seconds by _mixFadeSec to get the
    /// 0..1 progress passed to the engine.
    /// </summary>
    readonly Stopwatch _mixSw = new Stopwatch();
    double _mixFadeSec = 6.0;

    // ---- Visualizador ----
    Complex[] _vizIn = new Complex[1024];
    /// <summary>
    /// 1024 samples feed an FFT of exponent 10 (2^10 = 1024); OnVizTick copies the mono block into
    /// the real parts of _vizIn.
    /// </summary>
    float[] _monoIn = new float[1024];
    /// <summary>
    /// _barsS holds the smoothed level of each of the 56 bars between ticks and _bars is the copy
    /// VizPaint draws.
    /// </summary>
    readonly float[] _bars = new float[56];
    readonly float[] _barsS = new float[56];
    /// <summary>
    /// Off-screen canvas for the spectrum strip, recreated whenever the picture box changes size.
    /// </summary>
    Bitmap _vizBmp;

    // ---- Controles ----
    ListBox _lstPlaylists;
    ListView _lstSongs;
    TextBox _txtSearch;
    Label _lblStatus, _lblCur, _lblDur, _lblHeroTitle, _lblHeroSub, _lblTrackTitle, _lblTrackSub, _lblVol;
    ToolTip _tip;
    RoundButton _btnPlay, _btnHeroPlay, _btnShuf, _btnLoop, _btnMix, _btnMute, _btnEq, _btnDev;
    SmoothSlider _sldSeek, _sldVol;
    CheckBox _chkEq;
    TrackBar[] _tbEq = new TrackBar[10];
    Panel _pnlEq, _pnlArt;
    PictureBox _viz;
    Timer _tmrUI, _tmrViz;
    /// <summary>
    /// _hoverIdx and _hoverPlaylist track the row under the mouse for owner drawing (-1 for none);
    /// _ticks counts UI ticks for the periodic save.
    /// </summary>
    int _hoverIdx = -1, _hoverPlaylist = -1, _ticks;
    /// <summary>
    /// Holds one transparent 1×34 image that every song row points to, so the details view gives
    /// each row 34 px of height.
    /// </summary>
    ImageList _iml = new ImageList();

    /// <summary>
    /// Order matters here: config first, then BuildUI so every control exists, then transport
    /// state, lists and EQ, and only then restoring the last track, which calls into labels and the
    /// song list.
    /// </summary>
    public MainForm()
    {
        Text = "Veyra";
        StartPosition = FormStartPosition.Manual;
        BackColor = C_Bg;
        ForeColor = Color.White;
        Font = Ui.F(9.5f);
        MinimumSize = new Size(880, 620);

        _cfg = ConfigManager.Load();
        _library = new List<string>(_cfg.Library);
        _playlists = _cfg.Playlists ?? new List<Playlist>();
        _loop = _cfg.Loop ?? "off";
        _shuffle = _cfg.Shuffle;
        _mix = _cfg.Mix;
        _eqEnabled = _cfg.EqEnabled;
        // Bands missing from the stored list become 0 dB; a config holding six values fills bands
        // 0–5 and leaves 6–9 flat.
        for (int i = 0; i < 10; i++) _eqGains[i] = (float)(_cfg.Eq != null && i < _cfg.Eq.Count ? _cfg.Eq[i] : 0.0);
        // Config volume is a percent; 90 becomes 0.9 here.
        _volume = _cfg.Volume / 100f;
        _balance = _cfg.Balance;
        _spId = _cfg.SpId;
        _spSecret = _cfg.SpSecret;
        // If the saved device can no longer be opened the engine stays on the default device and
        // the index goes back to -1.
        if (_cfg.DeviceIdx >= 0) { try { _deviceNumber = _cfg.DeviceIdx; _engine.SetOutputDevice(_cfg.DeviceIdx); } catch { _deviceNumber = -1; } }

        BuildUI();
        UpdateTransportUI();
        LoadLists();
        ApplyEqEngine();

        // Restaurar última posición
        if (_cfg.LastPath != null && File.Exists(_cfg.LastPath))
        {
            try
            {
                // Reloads the last track and seeks to the saved position so the app resumes where
                // it was closed; no Play call is made here, and any failure simply leaves nothing
                // restored.
                _engine.PlayMain(_cfg.LastPath);
                _engine.Seek(_cfg.LastPos);
                // Volume, balance and the now-playing labels must be set after PlayMain, because
                // they refer to the newly loaded track.
                _engine.SetVolume(_muted ? 0f : _volume);
                _engine.SetBalance(_balance / 100f);
                _lastLoadedPath = _cfg.LastPath;
                UpdateNowPlaying(_cfg.LastPath);
                RefreshView();
                // Queues the restored track for analysis, which only happens if mix mode is
                // already on.
                ScheduleAnalysis(_cfg.LastPath);
            }
            catch { }
        }

        // Tamaño y posición de la ventana
        int w = _cfg.WindowW > 400 ? _cfg.WindowW : 980;
        int h = _cfg.WindowH > 400 ? _cfg.WindowH : 700;
        try
        {
            var wa = Screen.PrimaryScreen.WorkingArea;
            w = Math.Min(w, wa.Width);
            h = Math.Min(h, wa.Height);
        }
        catch { }
        Width = Math.Max(w, 880);
        Height = Math.Max(h, 620);
        try
        {
            var waPri = Screen.PrimaryScreen.WorkingArea;
            // Centers the window on the primary work area; Math.Max keeps the top-left corner on
            // screen when the window is larger than the work area.
            Location = new Point(waPri.Left + Math.Max(0, (waPri.Width - Width) / 2), waPri.Top + Math.Max(0, (waPri.Height - Height) / 2));
        }
        catch { }
        // A stored name that matches no playlist, such as the default "ALL", gives FindIndex -1
        // and so selects row 0, the all-songs entry.
        SelectPlaylist(_cfg.CurrentPlaylist ?? "ALL");

        _tmrUI = new Timer();
        // UI ticks run every 200 ms, so the autosave on every twentieth tick happens about every
        // four seconds.
        _tmrUI.Interval = 200;
        _tmrUI.Tick += OnUITick;
        _tmrUI.Start();

        _tmrViz = new Timer();
        _tmrViz.Interval = 33; // ~30fps
        _tmrViz.Tick += OnVizTick;
        _tmrViz.Start();

        // Restores mix mode silently: userAction false skips the explanatory dialog but still
        // starts the full analysis.
        if (_mix) ToggleMix(true, false);

        AllowDrop = true;
        DragEnter += OnDragEnter;
        DragDrop += OnDragDrop;
    }

    #region UI

    /// <summary>
    /// Creates a RoundButton with the given caption and fixed size; callers add styling and
    /// handlers.
    /// </summary>
    RoundButton RB(string t, int w, int h) { return new RoundButton { Text = t, Width = w, Height = h }; }
    /// <summary>
    /// Creates a transparent, ellipsizing label in Segoe UI at the given size and style.
    /// </summary>
    Label LB(string t, Color c, float size, FontStyle fs)
    {
        return new Label { Text = t, ForeColor = c, Font = new Font("Segoe UI", size, fs), AutoEllipsis = true, BackColor = Color.Transparent };
    }

    /// <summary>
    /// WinForms docks children from the last added to the first, so each container adds its Fill
    /// control first and its edge-docked controls after; at form level the bottom bar claims the
    /// bottom edge, the EQ panel sits above it, the sidebar takes the left and the main panel fills
    /// the rest.
    /// </summary>
    void BuildUI()
    {
        BackColor = C_Bg;

        // ===== Panel inferior (visualizador + reproductor) =====
        Panel pnlBottom = new Panel { Dock = DockStyle.Bottom, BackColor = C_Player, Height = 134 };
        _viz = new PictureBox { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(10, 0x0A, 0x0A) };
        _viz.Paint += VizPaint;

        Panel pnlPlayer = new Panel { Dock = DockStyle.Fill, BackColor = C_Player, Padding = new Padding(12, 5, 12, 7) };
        TableLayoutPanel tlpMain = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = C_Player };
        tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230F));
        tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300F));
        tlpMain.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        // Info
        Panel pnlInfo = new Panel { Dock = DockStyle.Fill, BackColor = C_Player };
        _lblTrackTitle = LB("Veyra", Color.White, 11f, FontStyle.Bold);
        _lblTrackTitle.Dock = DockStyle.Top; _lblTrackTitle.Height = 24; _lblTrackTitle.Padding = new Padding(2, 6, 0, 0);
        _lblTrackSub = LB("Tu música local — pulsa ▶ o haz doble clic en una canción.", C_Muted, 8.5f, FontStyle.Regular);
        _lblTrackSub.Dock = DockStyle.Fill; _lblTrackSub.Padding = new Padding(2, 2, 0, 0);
        pnlInfo.Controls.Add(_lblTrackSub); pnlInfo.Controls.Add(_lblTrackTitle);
        tlpMain.Controls.Add(pnlInfo, 0, 0);

        // Centro: transporte + seek
        Panel pnlCenter = new Panel { Dock = DockStyle.Fill, BackColor = C_Player };
        TableLayoutPanel tlpCtrl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = C_Player };
        tlpCtrl.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        tlpCtrl.RowStyles.Add(new RowStyle(SizeType.Percent, 45));

        FlowLayoutPanel pnlButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, BackColor = C_Player, Padding = new Padding(10, 2, 0, 0) };
        _btnShuf = RB("🔀", 34, 32); _btnShuf.Click += (s, e) => ToggleShuffle();
        // In mix mode both skip buttons go through ManualNext so that "next" can crossfade;
        // otherwise they step plainly through the view.
        RoundButton bPrev = RB("⏮", 34, 32); bPrev.Click += (s, e) => { if (_mix) { ManualNext(-1); return; } PlayRelative(-1); };
        _btnPlay = RB("▶", 40, 40); _btnPlay.Accent = true; _btnPlay.Circle = true; _btnPlay.Radius = 20; _btnPlay.Font = new Font("Segoe UI Symbol", 13f, FontStyle.Bold);
        _btnPlay.Click += (s, e) => TogglePlay();
        RoundButton bNext = RB("⏭", 34, 32); bNext.Click += (s, e) => { if (_mix) { ManualNext(1); return; } PlayRelative(1); };
        _btnLoop = RB("🔁", 34, 32); _btnLoop.Click += (s, e) => CycleLoop();
        // The toggle is a user action, so switching mix on shows the explanatory message box.
        _btnMix = RB("🎚 MIX", 64, 32); _btnMix.Click += (s, e) => ToggleMix(!_mix, true);
        foreach (Control c in new Control[] { _btnShuf, bPrev, _btnPlay, bNext, _btnLoop, _btnMix })
        {
            c.Margin = new Padding(3, 0, 3, 0);
            pnlButtons.Controls.Add(c);
        }
        tlpCtrl.Controls.Add(pnlButtons, 0, 0);

        TableLayoutPanel tlpProg = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, BackColor = C_Player };
        tlpProg.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42F));
        tlpProg.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpProg.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46F));
        _lblCur = LB("0:00", C_Muted, 8f, FontStyle.Regular); _lblCur.Dock = DockStyle.Fill; _lblCur.TextAlign = ContentAlignment.MiddleCenter;
        _lblDur = LB("-0:00", C_Muted, 8f, FontStyle.Regular); _lblDur.Dock = DockStyle.Fill; _lblDur.TextAlign = ContentAlignment.MiddleCenter;
        // The seek slider works in per-mille of the track: 0 is the start and 1000 the end.
        _sldSeek = new SmoothSlider { Dock = DockStyle.Fill, Minimum = 0, Maximum = 1000, TrackColor = Color.FromArgb(0x42, 0x42, 0x42), FillColor = Color.FromArgb(0xD6, 0xD6, 0xD6) };
        // Converts per-mille to seconds, so 250 on a 200 s track seeks to 50 s; seeking is ignored
        // during a crossfade, when two tracks are playing.
        _sldSeek.ValueChanged += (s, e) => { if (_engine.Loaded && !_engine.Crossfading) _engine.Seek(_sldSeek.Value / 1000.0 * _engine.DurationSec); };
        tlpProg.Controls.Add(_lblCur, 0, 0); tlpProg.Controls.Add(_sldSeek, 1, 0); tlpProg.Controls.Add(_lblDur, 2, 0);
        tlpCtrl.Controls.Add(tlpProg, 0, 1);
        pnlCenter.Controls.Add(tlpCtrl);
        tlpMain.Controls.Add(pnlCenter, 1, 0);

        // Volumen
        Panel pnlVol = new Panel { Dock = DockStyle.Fill, BackColor = C_Player };
        TableLayoutPanel tlpVol = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = C_Player };
        tlpVol.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34F));
        tlpVol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpVol.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46F));
        tlpVol.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58F));
        tlpVol.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44F));
        tlpVol.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _tip = new ToolTip();

        // Botón de silencio (estilo reproductor)
        _btnMute = RB("🔊", 34, 34); _btnMute.Anchor = AnchorStyles.None; _btnMute.Margin = new Padding(0);
        // Muting only sends 0 to the engine and keeps _volume, so unmuting restores the previous
        // level.
        _btnMute.Click += (s, e) => { _muted = !_muted; _engine.SetVolume(_muted ? 0f : _volume); UpdateMuteBtn(); };

        // Slider de volumen (estilo Spotify)
        _sldVol = new SmoothSlider();
        _sldVol.Dock = DockStyle.Fill; _sldVol.Minimum = 0; _sldVol.Maximum = 100; _sldVol.Value = _volume * 100;
        _sldVol.FillColor = C_Accent; _sldVol.TrackColor = Color.FromArgb(0x5C, 0x5C, 0x5C);
        _sldVol.Margin = new Padding(10, 0, 10, 0);
        // Any move of the volume slider unmutes first, then applies the new level and refreshes
        // the percentage label and tooltip.
        _sldVol.ValueChanged += (s, e) =>
        {
            if (_muted) { _muted = false; UpdateMuteBtn(); _engine.SetVolume(_volume); }
            // Slider range 0..100 maps to 0..1; a value of 45 gives 0.45.
            _volume = (float)(_sldVol.Value / 100.0);
            _engine.SetVolume(_volume);
            UpdateVolumeLabel();
        };

        // Etiqueta de porcentaje
        _lblVol = new Label { Width = 46, Height = 34, Text = (int)Math.Round(_volume * 100) + "%", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(0x99, 0x99, 0x99), Font = Ui.F(9f), BackColor = Color.Transparent, Anchor = AnchorStyles.None, Margin = new Padding(0) };

        // Botón de ecualizador
        _btnEq = RB("🎚 EQ", 58, 34); _btnEq.Anchor = AnchorStyles.None; _btnEq.Margin = new Padding(0);
        // Shows or hides the EQ panel, then refreshes the transport so the EQ button's active
        // state follows the panel's visibility.
        _btnEq.Click += (s, e) => { _pnlEq.Visible = !_pnlEq.Visible; UpdateTransportUI(); };

        // Botón de dispositivo de salida
        _btnDev = RB("🎧", 40, 34); _btnDev.Anchor = AnchorStyles.None; _btnDev.Margin = new Padding(2, 0, 2, 0);
        _btnDev.Click += (s, e) => ShowDeviceMenu();
        _tip.SetToolTip(_btnDev, "Dispositivo de salida (altavoces, auriculares Bluetooth...)");

        tlpVol.Controls.Add(_btnMute, 0, 0);
        tlpVol.Controls.Add(_sldVol, 1, 0);
        tlpVol.Controls.Add(_lblVol, 2, 0);
        tlpVol.Controls.Add(_btnEq, 3, 0);
        tlpVol.Controls.Add(_btnDev, 4, 0);
        pnlVol.Controls.Add(tlpVol);
        tlpMain.Controls.Add(pnlVol, 2, 0);
        UpdateVolumeLabel();

        pnlPlayer.Controls.Add(tlpMain);
        pnlBottom.Controls.Add(pnlPlayer);
        pnlBottom.Controls.Add(_viz);

        // Panel EQ
        _pnlEq = new Panel { Dock = DockStyle.Bottom, BackColor = Color.FromArgb(0x1B, 0x1B, 0x1B), Height = 108, Visible = false };
        Label lbl = LB("ECUALIZADOR REAL — 10 bandas (arriba +12, abajo -12 dB)", C_Muted, 8f, FontStyle.Bold);
        lbl.Dock = DockStyle.Top; lbl.Height = 22; lbl.Padding = new Padding(10, 4, 0, 0);
        FlowLayoutPanel pnlEqTop = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, WrapContents = false, BackColor = Color.Transparent, Padding = new Padding(10, 2, 0, 0) };
        _chkEq = new CheckBox { Text = "  EQ activo", ForeColor = C_Muted, Checked = _eqEnabled, AutoSize = true, Margin = new Padding(0, 4, 12, 0), BackColor = Color.Transparent };
        // Unticking stores the flag and sends 0 dB to every band while keeping the saved gains.
        _chkEq.CheckedChanged += (s, e) => { _eqEnabled = _chkEq.Checked; ApplyEqEngine(); };
        // Resets all stored gains to 0 dB, moves the trackbars to match and pushes the flat curve
        // to the engine.
        RoundButton bReset = RB("⟲ Reiniciar", 86, 26); bReset.Click += (s, e) => { for (int i = 0; i < 10; i++) _eqGains[i] = 0f; UpdateEqSliders(); ApplyEqEngine(); };
        pnlEqTop.Controls.Add(_chkEq); pnlEqTop.Controls.Add(bReset);
        _pnlEq.Controls.Add(pnlEqTop);
        _pnlEq.Controls.Add(lbl);

        TableLayoutPanel tlpEq = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 10, RowCount = 1, Padding = new Padding(10, 0, 10, 4), BackColor = Color.Transparent };
        for (int i = 0; i < 10; i++) tlpEq.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10));
        string[] freqs = new[] { "31", "62", "125", "250", "500", "1k", "2k", "4k", "8k", "16k" };
        for (int i = 0; i < 10; i++)
        {
            TableLayoutPanel col = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.Transparent };
            col.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            col.RowStyles.Add(new RowStyle(SizeType.Absolute, 16F));
            // Each trackbar spans whole dB from -12 to +12; stored gains are rounded to the
            // nearest step when shown.
            TrackBar tb = new TrackBar { Minimum = -12, Maximum = 12, TickStyle = TickStyle.None, Orientation = Orientation.Vertical, Dock = DockStyle.Fill, Value = (int)Math.Round(_eqGains[i]) };
            // A for-loop variable is shared by all iterations, so each handler needs its own copy
            // of the band index to write to the right slot.
            int idx = i;
            // Every slider move writes its band and re-sends all ten bands to the engine.
            tb.ValueChanged += (s, e) => { _eqGains[idx] = tb.Value; ApplyEqEngine(); };
            _tbEq[i] = tb;
            Label lf = new Label { Text = freqs[i], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = C_Muted, Font = new Font("Segoe UI", 7.5f), BackColor = Color.Transparent };
            col.Controls.Add(tb, 0, 0); col.Controls.Add(lf, 0, 1);
            tlpEq.Controls.Add(col, i, 0);
        }
        _pnlEq.Controls.Add(tlpEq);

        // ===== Sidebar =====
        Panel pnlSide = new Panel { Dock = DockStyle.Left, Width = 256, BackColor = C_Sidebar, Padding = new Padding(12, 12, 12, 10) };
        TableLayoutPanel tlpSide = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = C_Sidebar };
        tlpSide.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        tlpSide.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        tlpSide.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        tlpSide.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        tlpSide.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        Label lblTitle = LB("🎵  Veyra", Color.White, 15f, FontStyle.Bold);
        lblTitle.Dock = DockStyle.Fill; lblTitle.TextAlign = ContentAlignment.MiddleLeft;
        tlpSide.Controls.Add(lblTitle, 0, 0);

        FlowLayoutPanel pnlPLBtns = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, BackColor = C_Sidebar };
        RoundButton bNew = RB("＋  Nueva playlist", 150, 32); bNew.Accent = true; bNew.Font = Ui.FB(9f); bNew.Click += (s, e) => NewPlaylist();
        RoundButton bRen = RB("✎", 30, 32); bRen.Click += (s, e) => RenamePlaylist();
        RoundButton bDel = RB("🗑", 30, 32); bDel.Click += (s, e) => DeletePlaylist();
        bNew.Margin = new Padding(0, 4, 4, 0); bRen.Margin = new Padding(0, 4, 2, 0); bDel.Margin = new Padding(0, 4, 0, 0);
        pnlPLBtns.Controls.Add(bNew); pnlPLBtns.Controls.Add(bRen); pnlPLBtns.Controls.Add(bDel);
        tlpSide.Controls.Add(pnlPLBtns, 0, 1);

        RoundButton bImp = RB("🌐 Playlist de Spotify", 232, 32);
        bImp.Font = Ui.F(8.5f);
        bImp.Click += (s, e) => ImportSpotifyPlaylist();
        bImp.Margin = new Padding(0, 4, 0, 0);
        tlpSide.Controls.Add(bImp, 0, 2);

        Label lblPL = LB("TU BIBLIOTECA", C_Muted, 8f, FontStyle.Bold);
        lblPL.Dock = DockStyle.Fill; lblPL.TextAlign = ContentAlignment.MiddleLeft; lblPL.Padding = new Padding(2, 0, 0, 0);
        tlpSide.Controls.Add(lblPL, 0, 3);

        // Drawn by DrawPlaylistItem; the fixed 34 px item height matches the rounded highlight it
        // paints.
        _lstPlaylists = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = C_Sidebar, ForeColor = C_Muted, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 34, IntegralHeight = false };
        _lstPlaylists.DrawItem += DrawPlaylistItem;
        // Repaints only when the hovered row actually changes, not on every mouse move.
        _lstPlaylists.MouseMove += (s, e) => { int i = _lstPlaylists.IndexFromPoint(e.Location); if (i != _hoverPlaylist) { _hoverPlaylist = i; _lstPlaylists.Invalidate(); } };
        _lstPlaylists.MouseLeave += (s, e) => { if (_hoverPlaylist != -1) { _hoverPlaylist = -1; _lstPlaylists.Invalidate(); } };
        // A new selection rebuilds the song view and saves the selected playlist name; -1 (no
        // selection) is ignored.
        _lstPlaylists.SelectedIndexChanged += (s, e) => { if (_lstPlaylists.SelectedIndex >= 0) { RefreshView(); SaveConfig(); } };
        tlpSide.Controls.Add(_lstPlaylists, 0, 4);

        pnlSide.Controls.Add(tlpSide);

        // ===== Contenido principal =====
        Panel pnlMain = new Panel { Dock = DockStyle.Fill, BackColor = C_Bg };

        // Owner-drawn with no header; DrawSongCell paints every cell, and each item's Tag carries
        // its full file path.
        _lstSongs = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, BorderStyle = BorderStyle.None, BackColor = C_Bg, ForeColor = Color.White, OwnerDraw = true, HeaderStyle = ColumnHeaderStyle.None };
        // The details view sizes rows to its small image, so a blank 1×34 image sets the row
        // height.
        _iml.ImageSize = new Size(1, 34); _iml.ColorDepth = ColorDepth.Depth32Bit; _iml.Images.Add(new Bitmap(1, 34));
        _lstSongs.SmallImageList = _iml;
        _lstSongs.Columns.Add("#", 44);
        _lstSongs.Columns.Add("Título", 300);
        _lstSongs.Columns.Add("Detalle", 320);
        _lstSongs.DrawSubItem += DrawSongCell;
        _lstSongs.MouseMove += (s, e) => { var hit = _lstSongs.GetItemAt(e.X, e.Y); int i = hit == null ? -1 : hit.Index; if (i != _hoverIdx) { _hoverIdx = i; _lstSongs.Invalidate(); } };
        _lstSongs.MouseLeave += (s, e) => { if (_hoverIdx != -1) { _hoverIdx = -1; _lstSongs.Invalidate(); } };
        // Double-click plays the selected row's path from its Tag, independent of the row number
        // shown.
        _lstSongs.DoubleClick += (s, e) => { if (_lstSongs.SelectedItems.Count > 0) PlayPath((string)_lstSongs.SelectedItems[0].Tag); };
        // The title column takes the space left after the number column, a 330 px allowance for
        // the detail column and the scrollbar; with a 900 px client, 44 px first column and 17 px
        // scrollbar it becomes 509. It only changes when above 120 px and more than 20 px off, to
        // avoid constant relayouts.
        _lstSongs.Resize += (s, e) => { if (_lstSongs.Columns.Count >= 3) { int wd = _lstSongs.ClientSize.Width - _lstSongs.Columns[0].Width - 330 - SystemInformation.VerticalScrollBarWidth; if (wd > 120 && Math.Abs(_lstSongs.Columns[1].Width - wd) > 20) _lstSongs.Columns[1].Width = wd; } };

        // Hero
        Panel pnlHero = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = C_Bg, Padding = new Padding(18, 14, 18, 4) };
        TableLayoutPanel tlpHero = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = C_Bg };
        tlpHero.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78F));
        tlpHero.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpHero.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56F));

        _pnlArt = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        _pnlArt.Paint += ArtPaint;
        tlpHero.Controls.Add(_pnlArt, 0, 0);

        Panel pnlHeroText = new Panel { Dock = DockStyle.Fill, BackColor = C_Bg, Padding = new Padding(14, 10, 0, 0) };
        _lblHeroTitle = LB("Todas tus canciones", Color.White, 19f, FontStyle.Bold);
        _lblHeroTitle.Dock = DockStyle.Top; _lblHeroTitle.Height = 34;
        _lblHeroSub = LB("0 canciones", C_Muted, 11f, FontStyle.Regular);
        _lblHeroSub.Dock = DockStyle.Fill;
        pnlHeroText.Controls.Add(_lblHeroSub); pnlHeroText.Controls.Add(_lblHeroTitle);
        tlpHero.Controls.Add(pnlHeroText, 1, 0);

        _btnHeroPlay = RB("▶", 52, 52); _btnHeroPlay.Accent = true; _btnHeroPlay.Circle = true; _btnHeroPlay.Radius = 26; _btnHeroPlay.Font = new Font("Segoe UI Symbol", 15f, FontStyle.Bold);
        // PlayHero toggles play and pause when a track is loaded, or starts the first song in the
        // view otherwise.
        _btnHeroPlay.Click += (s, e) => PlayHero();
        tlpHero.Controls.Add(_btnHeroPlay, 2, 0);
        pnlHero.Controls.Add(tlpHero);

        // Barra de búsqueda + estado + acciones
        Panel pnlTools = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = C_Bg, Padding = new Padding(18, 8, 18, 4) };
        TableLayoutPanel tlpTools = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = C_Bg };
        tlpTools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300F));
        tlpTools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpTools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165F));
        tlpTools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165F));

        Panel pnlSearch = new Panel { Dock = DockStyle.Fill, BackColor = C_Card, Padding = new Padding(8, 0, 4, 0) };
        TableLayoutPanel tlpSearch = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = C_Card };
        tlpSearch.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24F));
        tlpSearch.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        Label lblSearch = LB("🔍", C_Muted, 10f, FontStyle.Regular);
        lblSearch.Dock = DockStyle.Fill; lblSearch.TextAlign = ContentAlignment.MiddleLeft;
        tlpSearch.Controls.Add(lblSearch, 0, 0);
        _txtSearch = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = C_Card, ForeColor = Color.White, Font = Ui.F(10f) };
        // Each keystroke rebuilds the filtered view and the whole song list.
        _txtSearch.TextChanged += (s, e) => RefreshView();
        tlpSearch.Controls.Add(_txtSearch, 1, 0);
        pnlSearch.Controls.Add(tlpSearch);
        tlpTools.Controls.Add(pnlSearch, 0, 0);

        _lblStatus = LB("", C_Muted, 9f, FontStyle.Regular);
        _lblStatus.Dock = DockStyle.Fill; _lblStatus.TextAlign = ContentAlignment.MiddleLeft; _lblStatus.Padding = new Padding(14, 0, 0, 0);
        tlpTools.Controls.Add(_lblStatus, 1, 0);

        RoundButton bAdd = RB("＋  Añadir música", 158, 34); bAdd.Click += (s, e) => AddFiles();
        RoundButton bFolder = RB("📁  Añadir carpeta", 158, 34); bFolder.Click += (s, e) => AddFolder();
        tlpTools.Controls.Add(bAdd, 2, 0); tlpTools.Controls.Add(bFolder, 3, 0);
        pnlTools.Controls.Add(tlpTools);

        // Lista de canciones
        Panel pnlSongs = new Panel { Dock = DockStyle.Fill, BackColor = C_Bg, Padding = new Padding(12, 0, 12, 6) };
        pnlSongs.Controls.Add(_lstSongs);

        pnlMain.Controls.Add(pnlSongs);
        pnlMain.Controls.Add(pnlTools);
        pnlMain.Controls.Add(pnlHero);

        // Añadir al formulario
        Controls.Add(pnlMain);
        Controls.Add(pnlSide);
        Controls.Add(_pnlEq);
        Controls.Add(pnlBottom);
    }

    /// <summary>
    /// Paints the placeholder cover: a rounded accent-coloured square with a note glyph centered in
    /// it.
    /// </summary>
    void ArtPaint(object s, PaintEventArgs e)
    {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle r = new Rectangle(1, 1, _pnlArt.ClientSize.Width - 2, _pnlArt.ClientSize.Height - 2);
        using (GraphicsPath path = Ui.RoundedRect(r, 12))
        using (SolidBrush sb = new SolidBrush(C_Accent)) { g.FillPath(sb, path); }
        using (SolidBrush sb2 = new SolidBrush(Color.FromArgb(8, 8, 8)))
        {
            StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString("♪", new Font("Segoe UI Symbol", 30f, FontStyle.Bold), sb2, r, sf);
        }
    }

    /// <summary>
    /// Owner-draws one sidebar row: a rounded fill that is lighter when selected and slightly lit
    /// when hovered, then the name ellipsized and vertically centered.
    /// </summary>
    void DrawPlaylistItem(object s, DrawItemEventArgs e)
    {
        // The list raises DrawItem with index -1 when it is empty; there is nothing to paint then.
        if (e.Index < 0) return;
        bool sel = (e.State & DrawItemState.Selected) != 0;
        bool hov = e.Index == _hoverPlaylist;
        Rectangle r = e.Bounds; r.Inflate(-3, -3);
        Color baseC = sel ? C_Hover : (hov ? Color.FromArgb(24, 24, 24) : C_Sidebar);
        using (GraphicsPath path = Ui.RoundedRect(r, 7))
        using (SolidBrush bg = new SolidBrush(baseC))
        {
            e.Graphics.FillPath(bg, path);
        }
        Color tc = sel ? Color.White : C_Muted;
        Font f = sel ? Ui.FB(9.8f) : Ui.F(9.8f);
        TextRenderer.DrawText(e.Graphics, _lstPlaylists.Items[e.Index].ToString(), f, new Rectangle(r.X + 10, r.Y, r.Width - 16, r.Height), tc, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Paints every cell of a song row: background by selection or hover, then the row number (or a
    /// play mark for the loaded track), the title and the detail text.
    /// </summary>
    void DrawSongCell(object s, DrawListViewSubItemEventArgs e)
    {
        var item = e.Item;
        if (item == null) return;
        string path = item.Tag as string;
        // The loaded track is recognised by comparing the row's Tag with _lastLoadedPath, so it
        // stays marked even when it sits at a different row after filtering.
        bool isCur = path != null && path == _lastLoadedPath;
        bool sel = item.Selected;
        bool hov = item.Index == _hoverIdx;
        Color bg = sel ? Color.FromArgb(0x26, 0x26, 0x26) : (hov ? Color.FromArgb(0x1E, 0x1E, 0x1E) : C_Bg);
        using (SolidBrush sb = new SolidBrush(bg)) { e.Graphics.FillRectangle(sb, e.Bounds); }
        Rectangle rect = e.Bounds;
        int ci = e.ColumnIndex;
        if (ci == 0)
        {
            // Row numbers are 1-based positions in the current view; the loaded track shows ▶ in
            // accent colour instead.
            string txt = isCur ? "▶" : (item.Index + 1).ToString();
            Color cc = isCur ? C_Accent : C_Muted;
            Font ff = isCur ? Ui.FB(9.5f) : Ui.F(9.5f);
            if (isCur) { using (SolidBrush sb = new SolidBrush(Color.FromArgb(24, 24, 24))) e.Graphics.FillRectangle(sb, rect); }
            TextRenderer.DrawText(e.Graphics, txt, ff, rect, cc, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        else
        {
            string txt = e.SubItem != null ? e.SubItem.Text : "";
            if (ci == 1)
            {
                Color c = isCur ? C_Accent : Color.White;
                Font f = isCur ? Ui.FB(10.5f) : Ui.F(10.5f);
                Rectangle r2 = new Rectangle(rect.X + 6, rect.Y, rect.Width - 10, rect.Height);
                TextRenderer.DrawText(e.Graphics, txt, f, r2, c, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
            else
            {
                TextRenderer.DrawText(e.Graphics, txt, Ui.F(9.5f), rect, C_Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }
    }

    /// <summary>
    /// Called after every mute change so the speaker glyph and the percentage label stay in step.
    /// </summary>
    void UpdateMuteBtn() { if (_btnMute != null) _btnMute.Text = _muted ? "🔇" : "🔊"; UpdateVolumeLabel(); }
    void UpdateVolumeLabel()
    {
        // Null until BuildUI has created the label; the slider handler can run before that.
        if (_lblVol == null) return;
        // While muted the label shows 0% even though _volume still holds the level to return to.
        _lblVol.Text = _muted ? "0%" : (int)Math.Round(_volume * 100) + "%";
        if (_tip != null && _sldVol != null) _tip.SetToolTip(_sldVol, _muted ? "Silenciado (pulsa 🔊 para activar)" : ("Volumen: " + (int)Math.Round(_volume * 100) + "%"));
    }

    /// <summary>
    /// Syncs the transport and toggle buttons with engine and mode state; OnUITick calls it every
    /// 200 ms, so engine-side changes show up within a tick.
    /// </summary>
    void UpdateTransportUI()
    {
        // Both play buttons show the pause glyph while the engine reports playing.
        if (_btnPlay != null) { _btnPlay.Text = _engine.Playing ? "❚❚" : "▶"; _btnHeroPlay.Text = _engine.Playing ? "❚❚" : "▶"; }
        if (_btnShuf != null) { _btnShuf.Active = _shuffle; }
        if (_btnLoop != null) { _btnLoop.Text = _loop == "one" ? "🔂" : "🔁"; _btnLoop.Active = _loop != "off"; }
        if (_btnMix != null) { _btnMix.Text = _mix ? "🎚 MIX ON" : "🎚 MIX"; _btnMix.Active = _mix; _btnMix.Accent = _mix; _btnMix.Invalidate(); }
        if (_btnEq != null) { _btnEq.Active = _pnlEq.Visible; }
        if (_btnDev != null) { _btnDev.Active = _deviceNumber >= 0; }
        UpdateStatusText();
    }

    /// <summary>
    /// Builds a fresh context menu listing "(Default)" plus each output device, with a check mark
    /// on the current one; choosing an entry switches the engine and saves the index.
    /// </summary>
    void ShowDeviceMenu()
    {
        var cm = new ContextMenuStrip();
        cm.BackColor = Color.FromArgb(0x24, 0x24, 0x24);
        cm.ForeColor = Color.White;
        var devs = MixEngine.GetOutputDevices();
        var nombres = new List<string> { "(Predeterminado)" };
        foreach (var d in devs) nombres.Add(d);
        for (int i = 0; i < nombres.Count; i++)
        {
            // Menu position 0 is the default device, so the engine index is one less: position 0
            // maps to -1 and position 3 to device 2.
            int idx = i - 1;
            var it = new ToolStripMenuItem((_deviceNumber == idx ? "✓  " : "    ") + nombres[i]);
            it.ForeColor = Color.White;
            it.Click += (s2, e2) =>
            {
                // The index is stored only if the engine accepted the device; a failing switch
                // leaves the previous choice in place.
                try { _engine.SetOutputDevice(idx); _deviceNumber = idx; _cfg.DeviceIdx = idx; } catch { }
                SaveConfig(); UpdateTransportUI();
            };
            cm.Items.Add(it);
        }
        if (nombres.Count == 0) { var it = new ToolStripMenuItem("No se encontraron dispositivos"); it.Enabled = false; it.ForeColor = Color.Gray; cm.Items.Add(it); }
        cm.Show(_btnDev, new Point(0, _btnDev.Height + 2));
    }


    /// <summary>
    /// The hero button pauses or resumes a loaded track; during a crossfade, or with nothing
    /// loaded, it starts the first song of the view instead.
    /// </summary>
    void PlayHero()
    {
        if (_engine.Loaded && !_engine.Crossfading) { TogglePlay(); return; }
        if (_view.Count > 0) PlayPath(_view[0]);
    }

    #endregion

    #region Datos y biblioteca

    /// <summary>
    /// Row 0 is always the all-songs entry and row k shows _playlists[k-1]; CurrentPlaylistIndex
    /// and SelectPlaylist rely on that offset.
    /// </summary>
    void LoadLists()
    {
        _lstPlaylists.Items.Clear();
        _lstPlaylists.Items.Add("🎵  Todas las canciones");
        foreach (var p in _playlists) _lstPlaylists.Items.Add("🎶  " + p.Name);
    }

    void SelectPlaylist(string name)
    {
        // FindIndex returns -1 for no match, which plus one becomes row 0, the all-songs entry.
        int idx = _playlists.FindIndex(p => p.Name == name) + 1;
        if (idx < 0) idx = 0;
        // Assigning the same index would raise no change event, so RefreshView is called directly
        // after it either way.
        if (_lstPlaylists.SelectedIndex != idx) _lstPlaylists.SelectedIndex = idx;
        RefreshView();
    }

    /// <summary>
    /// Also true when there are no playlists, which keeps the _playlists lookups below from
    /// indexing an empty list.
    /// </summary>
    bool IsAllSelected() { return _lstPlaylists.SelectedIndex <= 0 || _playlists.Count == 0; }
    /// <summary>
    /// Converts the list row to a playlist index; row 2 is _playlists[1].
    /// </summary>
    int CurrentPlaylistIndex() { return Math.Max(0, _lstPlaylists.SelectedIndex - 1); }
    List<string> CurrentSongs() { return IsAllSelected() ? _library : _playlists[CurrentPlaylistIndex()].Songs; }

    /// <summary>
    /// Rebuilds _view from the selected source, filters it, relocates the loaded track, sets the
    /// hero captions and repopulates the list.
    /// </summary>
    void RefreshView()
    {
        // The query is trimmed and lower-cased; an empty query copies the whole source.
        string q = _txtSearch.Text.Trim().ToLowerInvariant();
        var src = IsAllSelected() ? _library : _playlists[CurrentPlaylistIndex()].Songs;
        if (string.IsNullOrEmpty(q)) _view = new List<string>(src);
        else _view = src.Where(p => Path.GetFileNameWithoutExtension(p).ToLowerInvariant().Contains(q) || p.ToLowerInvariant().Contains(q)).ToList();
        _viewIndex = -1;
        // -1 when the loaded track is not in the filtered view; PlayRelative then starts from the
        // first or last song.
        if (_lastLoadedPath != null) { int i = _view.FindIndex(p => p == _lastLoadedPath); if (i >= 0) _viewIndex = i; }
        // The Spanish plural adds "es" for any count other than one, and 0 also takes the plural.
        if (!string.IsNullOrEmpty(q)) { _lblHeroTitle.Text = "«" + _txtSearch.Text.Trim() + "»"; _lblHeroSub.Text = _view.Count + " canción" + (_view.Count == 1 ? "" : "es") + " (filtro)"; }
        else if (IsAllSelected()) { _lblHeroTitle.Text = "Todas tus canciones"; _lblHeroSub.Text = _view.Count + " canción" + (_view.Count == 1 ? "" : "es"); }
        else { _lblHeroTitle.Text = _playlists[CurrentPlaylistIndex()].Name; _lblHeroSub.Text = _view.Count + " canción" + (_view.Count == 1 ? "" : "es"); }
        PopulateList();
    }

    /// <summary>
    /// Recreates every ListViewItem from _view inside BeginUpdate and EndUpdate; it runs after each
    /// analysis result so new BPM values appear.
    /// </summary>
    void PopulateList()
    {
        _lstSongs.BeginUpdate();
        _lstSongs.Items.Clear();
        for (int i = 0; i < _view.Count; i++)
        {
            string path = _view[i];
            SongAnalysis a = GetAnalysis(path);
            string info;
            // With an analysis the detail shows rounded BPM and energy as a percent: 127.6 BPM and
            // 0.834 energy give "128 BPM · energía 83%".
            if (a != null && a.Bpm > 0) info = Math.Round(a.Bpm) + " BPM · energía " + Math.Round(a.Energy * 100) + "%";
            else { string d = Path.GetDirectoryName(path); info = d != null ? Path.GetFileName(d) : path; }
            var li = new ListViewItem((i + 1).ToString());
            li.SubItems.Add(Path.GetFileNameWithoutExtension(path));
            li.SubItems.Add(info);
            li.Tag = path;
            li.ImageIndex = 0;
            _lstSongs.Items.Add(li);
        }
        _lstSongs.EndUpdate();
        UpdateStatusText();
    }

    /// <summary>
    /// Picks one status message in priority order: analysis progress first, then the crossfade
    /// target, then the song count when something is loaded; otherwise the line is cleared.
    /// </summary>
    void UpdateStatusText()
    {
        if (_lblStatus == null) return;
        if (_analysisRunning) { _lblStatus.Text = "🎶 Analizando canciones… " + _analysisDone + "/" + _analysisTotal; return; }
        if (_engine.Crossfading && _engine.CrossPath != null) { _lblStatus.Text = "🎛 Mezclando… → " + Path.GetFileNameWithoutExtension(_engine.CrossPath); return; }
        // "(filtro)" is appended whenever the view count differs from the library count, which
        // includes viewing a playlist as well as searching.
        if (_engine.Loaded) { _lblStatus.Text = _view.Count + " canción" + (_view.Count == 1 ? "" : "es") + (_view.Count != _library.Count ? " (filtro)" : ""); return; }
        _lblStatus.Text = "";
    }

    void NewPlaylist() { AddPlaylistDialog(); }

    /// <summary>
    /// Names are trimmed and compared case-sensitively for duplicates; on success the list is
    /// rebuilt, saved and the new playlist selected.
    /// </summary>
    void AddPlaylistDialog()
    {
        string name = Prompt("Nombre de la nueva playlist:", "Nueva playlist", "Crear");
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        if (_playlists.Any(p => p.Name == name)) { MessageBox.Show("Ya existe una playlist con ese nombre.", "Veyra"); return; }
        _playlists.Add(new Playlist { Name = name });
        LoadLists(); SaveConfig(); SelectPlaylist(name);
    }

    /// <summary>
    /// Only real playlists can be renamed; the duplicate check skips the playlist itself, so
    /// keeping the same name is allowed.
    /// </summary>
    void RenamePlaylist()
    {
        if (IsAllSelected()) { MessageBox.Show("Selecciona una playlist para renombrar (no «Todas»).", "Veyra"); return; }
        var pl = _playlists[CurrentPlaylistIndex()];
        string name = Prompt("Nuevo nombre para «" + pl.Name + "»:", "Renombrar playlist", "Renombrar");
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        if (_playlists.Any(p => p.Name == name && p != pl)) { MessageBox.Show("Ya existe una playlist con ese nombre.", "Veyra"); return; }
        pl.Name = name; LoadLists(); SaveConfig(); SelectPlaylist(name);
    }

    /// <summary>
    /// Removing a playlist leaves its files in the library; afterwards the all-songs row is
    /// selected.
    /// </summary>
    void DeletePlaylist()
    {
        if (IsAllSelected()) { MessageBox.Show("Selecciona una playlist para borrar (no «Todas»).", "Veyra"); return; }
        var pl = _playlists[CurrentPlaylistIndex()];
        if (MessageBox.Show("¿Borrar la playlist «" + pl.Name + "»?\n(Las canciones se mantienen en «Todas»)", "Veyra", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // "ALL" matches no playlist name, so SelectPlaylist lands on row 0.
        _playlists.Remove(pl); LoadLists(); SaveConfig(); SelectPlaylist("ALL");
    }

    /// <summary>
    /// Shows a small modal text prompt; returns null when cancelled and the raw, untrimmed text on
    /// OK, and callers treat null or blank text as cancel.
    /// </summary>
    static string Prompt(string message, string title, string okText)
    {
        var f = new Form { Width = 380, Height = 138, Text = title, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, ShowInTaskbar = false, BackColor = C_Bg, ForeColor = Color.White, Font = Ui.F(9.5f) };
        Label lbl = new Label { Text = message, Left = 14, Top = 12, Width = 350, ForeColor = Color.White };
        TextBox tb = new TextBox { Left = 14, Top = 38, Width = 350, BackColor = C_Card, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        RoundButton ok = new RoundButton { Text = okText, Left = 190, Top = 68, Width = 92, Height = 32, Accent = true, DialogResult = DialogResult.OK };
        RoundButton cancel = new RoundButton { Text = "Cancelar", Left = 288, Top = 68, Width = 82, Height = 32, DialogResult = DialogResult.Cancel };
        f.Controls.Add(lbl); f.Controls.Add(tb); f.Controls.Add(ok); f.Controls.Add(cancel);
        f.AcceptButton = ok; f.CancelButton = cancel;
        if (f.ShowDialog() != DialogResult.OK) return null;
        return tb.Text;
    }

    void AddFiles()
    {
        using (OpenFileDialog ofd = new OpenFileDialog())
        {
            ofd.Multiselect = true;
            ofd.Filter = "Audio|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.wma;*.aiff;*.aif;*.ogg;*.opus;*.mid;*.midi|Todos los archivos|*.*";
            ofd.Title = "Elige tu música";
            // FileNames is only read after OK; AddPaths handles deduplication and files that no
            // longer exist.
            if (ofd.ShowDialog(this) == DialogResult.OK) AddPaths(ofd.FileNames);
        }
    }

    /// <summary>
    /// Adds every file under the chosen folder and all its subfolders whose extension is in
    /// AudioExt; read errors are reported in a message box instead of propagating.
    /// </summary>
    void AddFolder()
    {
        using (FolderBrowserDialog fbd = new FolderBrowserDialog())
        {
            fbd.Description = "Elige una carpeta con música (se añade todo lo de adentro)";
            fbd.ShowNewFolderButton = false;
            if (fbd.ShowDialog(this) == DialogResult.OK)
            {
                try
                {
                    var files = Directory.GetFiles(fbd.SelectedPath, "*.*", SearchOption.AllDirectories)
                        .Where(f => AudioExt.Contains(Path.GetExtension(f).ToLowerInvariant())).ToArray();
                    if (files.Length == 0) MessageBox.Show("No se encontraron archivos de audio en esa carpeta.", "Veyra");
                    else AddPaths(files);
                }
                catch (Exception ex) { MessageBox.Show("Error leyendo la carpeta: " + ex.Message, "Veyra"); }
            }
        }
    }

    /// <summary>
    /// Adds paths to the library and, when a playlist is selected, to that playlist too; duplicate
    /// input, files that no longer exist and entries already present are skipped by exact string
    /// comparison.
    /// </summary>
    void AddPaths(IEnumerable<string> paths)
    {
        var current = IsAllSelected() ? null : CurrentSongs();
        foreach (var p in paths.Distinct().ToArray())
        {
            if (!File.Exists(p)) continue;
            // Only paths new to the library are queued for analysis; the queue itself only accepts
            // work in mix mode.
            if (!_library.Contains(p)) { _library.Add(p); ScheduleAnalysis(p); }
            if (current != null && !current.Contains(p)) current.Add(p);
        }
        // Saves and redraws once after the whole batch rather than per file.
        SaveConfig(); RefreshView();
    }

    #endregion

    #region Spotify — importar playlist al vuelo

    /// <summary>
    /// Field names are lower-case so JavaScriptSerializer maps them onto the matching JSON keys;
    /// keys without a field are ignored.
    /// </summary>
    class SpToken { public string access_token; }
    class SpSimplPlaylist { public string name; }
    class SpTracks { public int total; public List<SpItem> items; }
    class SpItem { public SpTrack track; }
    class SpTrack { public string name; public int duration_ms; public List<SpArtist> artists; }
    class SpArtist { public string name; }
    /// <summary>
    /// A Spotify track paired with the local file that BestLocalMatch picked, kept for the
    /// selection dialog.
    /// </summary>
    class TrackMatch { public string Path; public string Title; public string Artist; public int DurationMs; }

    /// <summary>
    /// Collects the playlist URL and client credentials, fetches a token and the playlist's tracks,
    /// matches each title against local file names, lets the user tick which matches to keep and
    /// creates a new local playlist from them; only files already in the library can end up in it.
    /// </summary>
    void ImportSpotifyPlaylist()
    {
        var f = new Form { Width = 460, Height = 262, Text = "Importar playlist de Spotify", StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = C_Bg, ForeColor = Color.White, Font = Ui.F(9.5f) };
        Label l1 = new Label { Text = "URL de la playlist (debe ser pública):", Left = 14, Top = 10, Width = 420, ForeColor = Color.White };
        TextBox tUrl = new TextBox { Left = 14, Top = 30, Width = 420, BackColor = C_Card, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        Label l2 = new Label { Text = "Client ID (Spotify for Developers):", Left = 14, Top = 58, Width = 420, ForeColor = Color.White };
        TextBox tId = new TextBox { Left = 14, Top = 80, Width = 420, BackColor = C_Card, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Text = _spId ?? "" };
        Label l3 = new Label { Text = "Client Secret:", Left = 14, Top = 108, Width = 420, ForeColor = Color.White };
        TextBox tSecret = new TextBox { Left = 14, Top = 130, Width = 420, BackColor = C_Card, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Text = _spSecret ?? "" };
        LinkLabel help = new LinkLabel { Text = "📝 ¿No tienes credenciales? Créalas gratis (2 min) en developer.spotify.com/dashboard", Left = 14, Top = 154, Width = 430, LinkColor = C_Accent, ActiveLinkColor = Color.White, Font = Ui.F(8.5f), BackColor = Color.Transparent };
        help.LinkClicked += (s, e) => { try { Process.Start("https://developer.spotify.com/dashboard"); } catch { } };
        RoundButton bOk = new RoundButton { Text = "Buscar en mi biblioteca", Left = 84, Top = 192, Width = 170, Height = 32, Accent = true, DialogResult = DialogResult.OK };
        RoundButton bNo = new RoundButton { Text = "Cancelar", Left = 262, Top = 192, Width = 84, Height = 32, DialogResult = DialogResult.Cancel };
        f.Controls.Add(l1); f.Controls.Add(tUrl); f.Controls.Add(l2); f.Controls.Add(tId); f.Controls.Add(l3); f.Controls.Add(tSecret);
        f.Controls.Add(help); f.Controls.Add(bOk); f.Controls.Add(bNo);
        f.AcceptButton = bOk; f.CancelButton = bNo;
        if (f.ShowDialog(this) != DialogResult.OK) return;
        string playlistUrl = tUrl.Text.Trim();
        if (string.IsNullOrEmpty(playlistUrl)) { MessageBox.Show("Pega la URL de una playlist de Spotify.", "Veyra"); return; }
        // Turns the URL into the 22-character playlist id; null means it was neither a recognised
        // link nor a bare id.
        string pid = SpUrlToId(playlistUrl);
        if (pid == null) { MessageBox.Show("Esa URL no parece una playlist de Spotify.\nEjemplo: https://open.spotify.com/playlist/37i9dQZF1DX...", "Veyra"); return; }
        // The entered credentials replace the stored ones and are saved before the request, so
        // they are prefilled next time.
        _spId = tId.Text.Trim(); _spSecret = tSecret.Text.Trim();
        if (string.IsNullOrEmpty(_spId) || string.IsNullOrEmpty(_spSecret)) { MessageBox.Show("Faltan el Client ID o el Client Secret.\nCréalos gratis en developer.spotify.com/dashboard", "Veyra"); return; }
        SaveConfig();
        try
        {
            // The web calls below run synchronously on the UI thread; DoEvents lets the status
            // label repaint before they block.
            _lblStatus.Text = "🌐 Conectando con Spotify…"; Application.DoEvents();
            string token = SpotifyToken();
            if (string.IsNullOrEmpty(token)) { _lblStatus.Text = ""; MessageBox.Show("Spotify rechazó las credenciales. Comprueba Client ID y Client Secret.", "Veyra"); return; }
            _lblStatus.Text = "🌐 Leyendo canciones de la playlist…"; Application.DoEvents();
            string playName;
            var spTracks = SpPlaylistTracks(token, pid, out playName);
            if (spTracks == null || spTracks.Count == 0) { _lblStatus.Text = ""; MessageBox.Show("No se pudo leer la playlist.\n¿Es pública? (las privadas no son accesibles).", "Veyra"); return; }
            // Normalised file names are computed once so each Spotify track is not re-normalising
            // the whole library.
            var normLib = new List<KeyValuePair<string, string>>();
            foreach (var p in _library) normLib.Add(new KeyValuePair<string, string>(p, Norm(Path.GetFileNameWithoutExtension(p))));
            var found = new List<TrackMatch>();
            int missing = 0;
            foreach (var it in spTracks)
            {
                int dur = it.track.duration_ms;
                string title = (it.track.name ?? "").Trim();
                // Only the first listed artist takes part in matching.
                string artist = (it.track.artists != null && it.track.artists.Count > 0 ? it.track.artists[0].name : "").Trim();
                string match = BestLocalMatch(title, artist, normLib);
                if (match != null) found.Add(new TrackMatch { Path = match, Title = title, Artist = artist, DurationMs = dur });
                else missing++;
            }
            _lblStatus.Text = "";
            if (found.Count == 0) { MessageBox.Show("No encontré en tu biblioteca ninguna de las " + spTracks.Count + " canciones de esa playlist.\n\nAñade primero tu música local y vuelve a intentarlo. La app solo reproduce tus propios archivos; no descarga canciones.", "Veyra"); return; }
            var dlg = new Form { Width = 540, Height = 480, Text = "Selecciona qué añadir", StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = C_Bg, ForeColor = Color.White, Font = Ui.F(9.5f) };
            Label info = new Label { Text = "Encontradas " + found.Count + " de " + spTracks.Count + " en tu biblioteca (" + missing + " no las tienes).", Left = 14, Top = 10, Width = 500, ForeColor = C_Muted, Font = Ui.F(9f) };
            CheckedListBox clb = new CheckedListBox { Left = 14, Top = 34, Width = 502, Height = 350, BackColor = C_Card, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, CheckOnClick = true, Font = Ui.F(9.5f) };
            foreach (var m in found)
            {
                string text = m.Artist + " — " + m.Title;
                if (m.DurationMs > 0) text += "  (" + Fmt(m.DurationMs / 1000.0) + ")";
                clb.Items.Add(text, true);
            }
            RoundButton create = new RoundButton { Text = "Crear playlist", Left = 90, Top = 400, Width = 150, Height = 32, Accent = true, DialogResult = DialogResult.OK };
            RoundButton cancel = new RoundButton { Text = "Cancelar", Left = 250, Top = 400, Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
            dlg.Controls.Add(info); dlg.Controls.Add(clb); dlg.Controls.Add(create); dlg.Controls.Add(cancel);
            dlg.AcceptButton = create; dlg.CancelButton = cancel;
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var selected = new List<string>();
            // The checklist was filled in the same order as found, so row i maps to found[i].Path.
            for (int i = 0; i < clb.Items.Count; i++) if (clb.GetItemChecked(i)) selected.Add(found[i].Path);
            if (selected.Count == 0) return;
            string pname = string.IsNullOrEmpty(playName) ? "Spotify" : playName;
            // Makes the name unique by appending a counter: if "Road" and "Road (2)" exist, the
            // new playlist becomes "Road (3)".
            if (_playlists.Any(p => p.Name == pname))
            {
                string baseName = pname;
                int k = 2;
                while (_playlists.Any(p => p.Name == pname)) pname = baseName + " (" + (k++) + ")";
            }
            var pl = new Playlist { Name = pname };
            // Two Spotify tracks that matched the same local file add it only once.
            pl.Songs.AddRange(selected.Distinct());
            _playlists.Add(pl);
            LoadLists(); SaveConfig(); SelectPlaylist(pname);
            MessageBox.Show("Playlist «" + pname + "» creada con " + pl.Songs.Count + " de tus canciones.\n\n" + missing + " de la lista de Spotify no están en tu biblioteca todavía.\nSi consigues esos archivos (tienda, CD que ya tengas…), añádelos y vuelve a importar para completarla.", "Veyra");
            UpdateTransportUI();
        }
        catch (WebException wex) { _lblStatus.Text = ""; MessageBox.Show("Error de conexión con Spotify: " + ReadWebError(wex) + "\n\nComprueba tu conexión a internet y que la playlist sea pública.", "Veyra"); }
        catch (Exception ex) { _lblStatus.Text = ""; MessageBox.Show("Error al importar: " + ex.Message, "Veyra"); }
    }

    /// <summary>
    /// Accepts a playlist link, optionally with one extra path segment before "playlist", the URI
    /// form with colons, or a bare id; the id must be exactly 22 letters or digits.
    /// </summary>
    static string SpUrlToId(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var m = Regex.Match(url.Trim(), @"(?:open\.spotify\.com/(?:[^/]+/)?playlist/|spotify:playlist:)([A-Za-z0-9]{22})");
        if (m.Success) return m.Groups[1].Value;
        if (Regex.IsMatch(url.Trim(), @"^[A-Za-z0-9]{22}$")) return url.Trim();
        return null;
    }

    /// <summary>
    /// Client-credentials token request: POST to the configured auth URL with HTTP Basic auth built
    /// from "id:secret" in Base64 and a form body naming the grant type; returns access_token from
    /// the JSON reply, or null if the reply deserialises to nothing.
    /// </summary>
    string SpotifyToken()
    {
        SetTls();
        var req = (HttpWebRequest)WebRequest.Create(_cfg.SpAuthUrl);
        req.Method = "POST";
        req.ContentType = "application/x-www-form-urlencoded";
        string basic = Convert.ToBase64String(Encoding.ASCII.GetBytes(_spId + ":" + _spSecret));
        req.Headers[HttpRequestHeader.Authorization] = "Basic " + basic;
        byte[] body = Encoding.ASCII.GetBytes("grant_type=client_credentials");
        req.ContentLength = body.Length;
        // A non-success HTTP status makes GetResponse throw a WebException, which reaches the
        // caller.
        using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (var stream = resp.GetResponseStream())
        using (var sr = new StreamReader(stream))
        {
            var js = new JavaScriptSerializer();
            var tok = js.Deserialize<SpToken>(sr.ReadToEnd());
            return tok != null ? tok.access_token : null;
        }
    }

    /// <summary>
    /// Reads the playlist name first, where any error just leaves the name null, then pages through
    /// the tracks 100 at a time, keeping only items with a named track.
    /// </summary>
    List<SpItem> SpPlaylistTracks(string token, string id, out string playName)
    {
        playName = null;
        var all = new List<SpItem>();
        try
        {
            string json0 = HttpJson(_cfg.SpApiUrl + "/playlists/" + id, token);
            var js = new JavaScriptSerializer();
            var simpl = js.Deserialize<SpSimplPlaylist>(json0);
            if (simpl != null) playName = simpl.name;
        }
        catch { }
        int offset = 0;
        // At most 12 pages, so no more than 1200 tracks are read.
        for (int page = 0; page < 12; page++)
        {
            string json = HttpJson(_cfg.SpApiUrl + "/playlists/" + id + "/tracks?limit=100&offset=" + offset, token);
            var js = new JavaScriptSerializer();
            var res = js.Deserialize<SpTracks>(json);
            if (res == null || res.items == null || res.items.Count == 0) break;
            foreach (var it in res.items)
                if (it != null && it.track != null && it.track.name != null) all.Add(it);
            // Stops once offset plus this page reaches the reported total; with total 250 the
            // pages start at 0, 100 and 200, and the third page of 50 items ends the loop.
            if (res.total <= 0 || res.total <= offset + res.items.Count) break;
            offset += res.items.Count;
        }
        return all;
    }

    /// <summary>
    /// GET with a Bearer token; returns the raw response body as text.
    /// </summary>
    static string HttpJson(string url, string token)
    {
        SetTls();
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
        req.UserAgent = "MiMusica/1.0 (local player)";
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (var stream = resp.GetResponseStream())
        using (var sr = new StreamReader(stream))
            return sr.ReadToEnd();
    }

    /// <summary>
    /// Adds TLS 1.1 and 1.2 to the process-wide ServicePointManager protocols, keeping whatever was
    /// already enabled; failures are ignored.
    /// </summary>
    static void SetTls()
    {
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
    }

    /// <summary>
    /// Prefers the body of the error response, which usually carries the service's own message, and
    /// falls back to the exception text.
    /// </summary>
    static string ReadWebError(WebException wex)
    {
        try { if (wex.Response != null) using (var s = wex.Response.GetResponseStream()) using (var r = new StreamReader(s)) return r.ReadToEnd(); }
        catch { }
        return wex.Message;
    }

    /// <summary>
    /// Makes titles comparable: lower-cases, decomposes accented letters, drops the combining marks
    /// and keeps only a–z and 0–9, so "Café del Mar" becomes "cafedelmar".
    /// </summary>
    static string Norm(string s)
    {
        try
        {
            s = (s ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
            }
            return sb.ToString();
        }
        catch { return (s ?? "").ToLowerInvariant(); }
    }

    /// <summary>
    /// Returns the library path whose normalised file name best contains, or is contained in, the
    /// normalised title; an artist found in the file name adds to the score, and a match must beat
    /// 0.45.
    /// </summary>
    string BestLocalMatch(string title, string artist, List<KeyValuePair<string, string>> normLib)
    {
        string t = Norm(title), a = Norm(artist);
        // Titles shorter than three characters after normalising are never matched, to avoid
        // hitting nearly every file.
        if (t.Length < 3) return null;
        string best = null;
        double bestScore = 0.45;
        foreach (var kv in normLib)
        {
            string fn = kv.Value;
            if (fn.Length < 3) continue;
            double score = 0;
            // When the title is at least as long as the file name, the file name must appear
            // inside the title and be 4+ characters; otherwise the title must appear inside the
            // file name and be 6+ characters.
            if (t.Length >= fn.Length) { if (fn.Length >= 4 && t.Contains(fn)) score = 0.7; }
            else { if (t.Length >= 6 && fn.Contains(t)) score = 0.7; }
            // Title "Blue Night" by "The Group" against file "The Group - Blue Night": "bluenight"
            // is inside "thegroupbluenight" for 0.7 and "thegroup" is too, giving 1.1. An artist
            // alone never scores.
            if (score > 0 && a.Length >= 3 && fn.Contains(a)) score += 0.4;
            // Strictly greater, so on a tie the earlier library entry wins.
            if (score > bestScore) { bestScore = score; best = kv.Key; }
        }
        return best;
    }

    #endregion

    #region Reproducción y modo mezcla

    /// <summary>
    /// With nothing loaded it starts the first song in the view; otherwise it flips between pause
    /// and play and re-arms the end-of-track latch.
    /// </summary>
    void TogglePlay()
    {
        if (!_engine.Loaded) { if (_view.Count > 0) PlayPath(_view[0]); return; }
        _endedHandled = false;
        if (_engine.Playing) { _engine.Pause(); UpdateTransportUI(); return; }
        _engine.Play(); UpdateTransportUI();
    }

    void StopNow() { _engine.Pause(); UpdateTransportUI(); }

    void Skip(double sec)
    {
        if (_engine.Loaded && !_engine.Crossfading) { _endedHandled = false; _engine.Seek(Math.Max(0, _engine.PositionSec + sec)); }
    }

    /// <summary>
    /// Loads and starts a track: any crossfade is dropped first, volume, balance and EQ are
    /// reapplied to the new track, then the UI, analysis queue and config are updated. Missing
    /// files are ignored silently.
    /// </summary>
    void PlayPath(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        try
        {
            _engine.CancelCrossfade();
            _engine.PlayMain(path);
            _lastLoadedPath = path;
            _endedHandled = false;
            int i = _view.FindIndex(p => p == path);
            _viewIndex = (i >= 0) ? i : -1;
            _engine.SetVolume(_muted ? 0f : _volume);
            _engine.SetBalance(_balance / 100f);
            ApplyEqEngine();
            _engine.Play();
            UpdateNowPlaying(path);
            UpdateTransportUI();
            PopulateList();
            ScheduleAnalysis(path);
            SaveConfig();
        }
        catch (Exception ex)
        {
            // In CLI self-test mode playback errors go to the log instead of a blocking message
            // box, so the script keeps running.
            if (_cliActive) { CliLog("PLAYERR " + ex.GetType().Name + " | " + ex.Message); return; }
            MessageBox.Show("No se pudo reproducir «" + Path.GetFileName(path) + "».\nEl formato puede no ser compatible.\n\nDetalle: " + ex.Message, "Veyra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void UpdateNowPlaying(string path)
    {
        Text = "Mi Música — " + Path.GetFileNameWithoutExtension(path);
        _lblTrackTitle.Text = Path.GetFileNameWithoutExtension(path);
        _lblTrackSub.Text = path;
    }

    /// <summary>
    /// Chooses the next or previous song in the view and plays it; shuffle only affects forward
    /// steps, and reaching the end with loop not set to "all" pauses instead of wrapping.
    /// </summary>
    void PlayRelative(int dir)
    {
        if (_view.Count == 0) return;
        int n = _view.Count;
        int idx;
        if (_shuffle && dir > 0)
        {
            if (n == 1) idx = 0;
            else
            {
                int r;
                // Draws again until the pick differs from the current position, so shuffle never
                // repeats the same song twice in a row when there are two or more.
                do { r = new Random().Next(n); } while (r == _viewIndex);
                idx = r;
            }
        }
        else if (_viewIndex >= 0)
        {
            idx = _viewIndex + dir;
            // Stepping back from the first song wraps to the last only with loop "all"; otherwise
            // it replays the first.
            if (idx < 0) idx = _loop == "all" ? n - 1 : 0;
            // With five songs at position 4, forward goes to 0 under loop "all" and pauses
            // otherwise; loop "one" behaves like "off" here.
            if (idx >= n) { if (_loop == "all") idx = 0; else { PauseAtEnd(); return; } }
        }
        else idx = dir > 0 ? 0 : n - 1;
        PlayPath(_view[idx]);
    }

    /// <summary>
    /// Pauses and shows the track as finished: seek bar at the end and both time labels at zero.
    /// </summary>
    void PauseAtEnd()
    {
        _engine.Pause();
        _sldSeek.Value = 1000;
        _lblCur.Text = Fmt(0);
        _lblDur.Text = "-0:00";
        UpdateTransportUI();
    }

    void ToggleShuffle() { _shuffle = !_shuffle; UpdateTransportUI(); SaveConfig(); }

    void CycleLoop()
    {
        // Cycle: off → all → one → off.
        _loop = _loop == "off" ? "all" : (_loop == "all" ? "one" : "off");
        UpdateTransportUI(); SaveConfig();
    }

    /// <summary>
    /// Mix on starts a full analysis pass; mix off invalidates the running analysis by bumping the
    /// generation and drops any crossfade in progress. Either way the state is saved.
    /// </summary>
    void ToggleMix(bool on, bool userAction)
    {
        _mix = on;
        if (_mix)
        {
            StartFullAnalysis();
            // Re-arms the latch so OnUITick can start an automatic crossfade near the end of the
            // current track.
            if (_engine.Loaded && !_engine.Crossfading) _endedHandled = false;
        }
        else
        {
            Interlocked.Increment(ref _analysisGen);
            // Cleared at once so the status line stops showing progress, even though the worker
            // only stops before its next file.
            _analysisRunning = false;
            _engine.CancelCrossfade();
        }
        UpdateTransportUI(); SaveConfig();
        if (userAction && _mix)
            MessageBox.Show("Modo Mezcla activado 🎚\nLa app analiza el ritmo (BPM) y la energía de tus canciones para mezclarlas en el mejor momento, con cruce automático.\n\nPulsa «Siguiente» o deja que el final de cada canción lance la mezcla.", "Veyra", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }

    #endregion

    #region Análisis de canciones (BPM y energía)

    /// <summary>
    /// Queues every not-yet-analysed song of the current view, or of the whole library when the
    /// view is empty, and starts a worker bound to the current generation.
    /// </summary>
    void StartFullAnalysis()
    {
        var list = new List<string>();
        if (_view.Count > 0) list.AddRange(_view); else list.AddRange(_library);
        // The generation is read before queuing, so a later ToggleMix(false) makes this worker
        // quit.
        int gen = _analysisGen;
        lock (_analysisQueue)
        {
            foreach (var p in list.Distinct()) if (!_cache.ContainsKey(p)) _analysisQueue.Enqueue(p);
            // The done counter restarts at zero and the total counts the whole queue, including
            // items left from earlier calls.
            _analysisTotal = _analysisQueue.Count; _analysisDone = 0;
        }
        if (_analysisTotal == 0) { _analysisRunning = false; UpdateStatusText(); return; }
        _analysisRunning = true; UpdateStatusText();
        ThreadPool.QueueUserWorkItem(_ => AnalysisLoop(gen));
    }

    /// <summary>
    /// Queues a single path, only in mix mode and only if not cached or already waiting, and starts
    /// a worker if none is running.
    /// </summary>
    void ScheduleAnalysis(string path)
    {
        if (path == null) return;
        lock (_analysisQueue)
        {
            if (_cache.ContainsKey(path)) return;
            if (_mix)
            {
                if (!_analysisQueue.Contains(path)) _analysisQueue.Enqueue(path);
                _analysisTotal = _analysisQueue.Count;
                if (!_analysisRunning) { int gen = _analysisGen; _analysisRunning = true; UpdateStatusText(); ThreadPool.QueueUserWorkItem(_ => AnalysisLoop(gen)); }
            }
        }
    }

    /// <summary>
    /// Thread-pool worker: dequeues one path at a time under the lock, analyses it outside the
    /// lock, stores the result and asks the UI thread to refresh; it ends when the queue is empty
    /// or the generation has moved on.
    /// </summary>
    void AnalysisLoop(int gen)
    {
        while (true)
        {
            if (gen != _analysisGen) break;
            string path;
            lock (_analysisQueue) { if (_analysisQueue.Count == 0) break; path = _analysisQueue.Dequeue(); }
            if (path == null) continue;
            if (_cache.ContainsKey(path)) continue;
            // Analysis runs outside the lock so the UI thread can keep queuing while a file is
            // processed.
            SongAnalysis a = Analyzer.Analyze(path);
            _cache[path] = a;
            lock (_analysisQueue) { _analysisDone++; _analysisTotal = _analysisQueue.Count; }
            // UI controls may only be touched on their own thread, so the refresh is marshalled
            // with BeginInvoke; if that call throws, the loop carries on without a refresh.
            try { BeginInvoke((Action)(() => { PopulateList(); UpdateStatusText(); })); } catch { }
        }
        // The running flag is cleared on the UI thread so it is ordered with the status update
        // that reads it.
        try { BeginInvoke((Action)(() => { _analysisRunning = false; UpdateStatusText(); PopulateList(); })); } catch { }
    }

    SongAnalysis GetAnalysis(string path)
    {
        SongAnalysis a; if (path != null && _cache.TryGetValue(path, out a)) return a; return null;
    }

    /// <summary>
    /// Picks the view song closest to the current one; score is the BPM difference (60 when either
    /// BPM is unknown) plus 25 times the energy difference, plus 1000 for songs in _recent, and the
    /// lowest score wins. With the current song at 120 BPM and 0.6 energy, a song at 124 BPM and
    /// 0.7 scores 6.5 while an unanalysed one scores 62.5.
    /// </summary>
    string PickMixCandidate(string currentPath)
    {
        // A view of one song or none offers nothing to mix into, so callers fall back to plain
        // playback.
        if (_view.Count <= 1) return null;
        var ca = GetAnalysis(currentPath);
        double cBpm = ca != null ? ca.Bpm : 0;
        double cEnergy = ca != null ? ca.Energy : 0.5;
        string best = null; double bestScore = double.MaxValue;
        foreach (var p in _view)
        {
            if (p == currentPath) continue;
            // Skips the track already fading in, so a second pick cannot choose it again.
            if (p == _engine.CrossPath && _engine.Crossfading) continue;
            var a = GetAnalysis(p);
            double bpm = a != null ? a.Bpm : 0, energy = a != null ? a.Energy : 0.5;
            double score;
            if (cBpm > 0 && bpm > 0) score = Math.Abs(bpm - cBpm); else score = 60;
            score += Math.Abs(energy - cEnergy) * 25.0;
            if (_recent.Contains(p)) score += 1000;
            if (score < bestScore) { bestScore = score; best = p; }
        }
        return best;
    }

    /// <summary>
    /// Uses the analysed outro to size the crossfade: the outro length minus half a second, clamped
    /// to 4–10 s. A 200 s song with its outro at 188 s gets 10 s and one at 195 s gets 4.5 s;
    /// without a usable outro of more than 1.5 s the fade is 6 s.
    /// </summary>
    double GetFadeSec(string path, double dur)
    {
        var a = GetAnalysis(path);
        if (a != null && a.HasOutro && dur > 0)
        {
            double outroStart = a.OutroStart;
            double avail = dur - outroStart;
            if (avail > 1.5) return Math.Max(4.0, Math.Min(10.0, avail - 0.5));
        }
        return 6.0;
    }

    /// <summary>
    /// Starts the engine's crossfade into nextPath and restarts the stopwatch OnUITick uses to
    /// advance the gains; if the engine fails to start it, the next song is simply played directly.
    /// </summary>
    void BeginMixCrossfade(string nextPath, double fadeSec)
    {
        // Only one crossfade at a time; a second request while fading is ignored.
        if (_engine.Crossfading) return;
        if (nextPath == null) return;
        try
        {
            _engine.SetVolume(_muted ? 0f : _volume);
            _engine.StartCrossfade(nextPath, 0);
            _mixFadeSec = fadeSec > 0 ? fadeSec : 6.0;
            _mixSw.Restart();
            ScheduleAnalysis(nextPath);
            UpdateStatusText();
        }
        catch { PlayPath(nextPath); }
    }

    /// <summary>
    /// Skip handling in mix mode: forward crossfades into the best candidate with a 6 s fade, back
    /// simply plays the previous song, and with nothing loaded it starts the first or last song of
    /// the view.
    /// </summary>
    void ManualNext(int dir)
    {
        if (_view.Count == 0) return;
        // Skips are ignored while a crossfade is in progress.
        if (_engine.Crossfading) return;
        string curPath = _engine.Loaded ? _lastLoadedPath : null;
        string target;
        if (curPath != null)
        {
            if (dir > 0) { target = PickMixCandidate(curPath); if (target == null) { PlayRelative(1); return; } }
            else { PlayRelative(-1); return; }
        }
        else if (_view.Count > 0)
        {
            PlayPath(dir > 0 ? _view[0] : _view[_view.Count - 1]); return;
        }
        else return;
        BeginMixCrossfade(target, 6.0);
    }

    /// <summary>
    /// Completes a crossfade: the engine's main track becomes the incoming one, and the player
    /// adopts it as the loaded track, records it in _recent and refreshes labels, list and config.
    /// </summary>
    void FinishMixCrossfade()
    {
        _engine.FinishCrossfade();
        string newPath = _engine.MainPath;
        if (newPath == null) return;
        _lastLoadedPath = newPath;
        _endedHandled = false;
        int i = _view.FindIndex(p => p == newPath);
        _viewIndex = (i >= 0) ? i : -1;
        if (!_recent.Contains(newPath)) _recent.Add(newPath);
        while (_recent.Count > 3) _recent.RemoveAt(0);
        UpdateNowPlaying(newPath);
        UpdateTransportUI();
        PopulateList();
        SaveConfig();
    }

    #endregion

    #region EQ

    /// <summary>
    /// Sends all ten band gains to the engine, or 0 dB for every band while the EQ is disabled.
    /// </summary>
    void ApplyEqEngine()
    {
        for (int i = 0; i < 10; i++) _engine.SetEQBand(i, _eqEnabled ? _eqGains[i] : 0f);
    }

    /// <summary>
    /// Each change of a trackbar's value fires its handler, which writes the value back into
    /// _eqGains and reapplies the EQ.
    /// </summary>
    void UpdateEqSliders()
    {
        for (int i = 0; i < 10; i++) _tbEq[i].Value = (int)Math.Round(_eqGains[i]);
    }

    #endregion

    #region Config

    /// <summary>
    /// Copies the whole player state into the config object and writes it through ConfigManager; it
    /// runs after most actions, every twentieth UI tick and on close.
    /// </summary>
    void SaveConfig()
    {
        _cfg.Library = new List<string>(_library);
        _cfg.Playlists = _playlists;
        // "ALL" stands for the all-songs row; otherwise the selected playlist's name is stored and
        // matched by name on the next start.
        _cfg.CurrentPlaylist = IsAllSelected() ? "ALL" : (_playlists.Count > 0 ? _playlists[CurrentPlaylistIndex()].Name : "ALL");
        _cfg.LastPath = _lastLoadedPath;
        // The current playback position is stored so the constructor can seek back to it.
        _cfg.LastPos = _engine.Loaded ? _engine.PositionSec : 0;
        _cfg.Volume = (int)Math.Round(_volume * 100);
        _cfg.Balance = _balance;
        _cfg.Loop = _loop;
        _cfg.Shuffle = _shuffle;
        _cfg.Mix = _mix;
        _cfg.EqEnabled = _eqEnabled;
        _cfg.SpId = _spId;
        _cfg.SpSecret = _spSecret;
        _cfg.Eq = _eqGains.Select(g => (double)g).ToList();
        _cfg.WindowW = Width;
        _cfg.WindowH = Height;
        ConfigManager.Save(_cfg);
    }

    #endregion

    #region Drag & drop

    void OnDragEnter(object s, DragEventArgs e)
    {
        // Only file drops are accepted; other data gets no drop effect.
        if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
    }

    /// <summary>
    /// If any dropped item has an audio extension, only those files are added and dropped folders
    /// are ignored; otherwise each dropped folder is scanned recursively for audio files.
    /// </summary>
    void OnDragDrop(object s, DragEventArgs e)
    {
        string[] drop = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (drop == null || drop.Length == 0) return;
        var audio = drop.Where(f => AudioExt.Contains(Path.GetExtension(f).ToLowerInvariant())).ToArray();
        if (audio.Length > 0) { AddPaths(audio); return; }
        var folders = drop.Where(f => Directory.Exists(f)).ToArray();
        if (folders.Length > 0)
        {
            var found = new List<string>();
            foreach (var fo in folders)
                found.AddRange(Directory.GetFiles(fo, "*.*", SearchOption.AllDirectories).Where(f => AudioExt.Contains(Path.GetExtension(f).ToLowerInvariant())));
            if (found.Count > 0) AddPaths(found);
        }
    }

    #endregion

    #region Timers y visualizador

    /// <summary>
    /// Runs every 200 ms on the UI thread: refreshes the transport, advances or finishes a
    /// crossfade, updates the seek bar and time labels, triggers automatic mixing or end-of-track
    /// handling, and autosaves on every twentieth tick.
    /// </summary>
    void OnUITick(object s, EventArgs e)
    {
        _ticks++;
        UpdateTransportUI();

        if (_engine.Crossfading)
        {
            double elapsed = _mixSw.ElapsedMilliseconds / 1000.0;
            // Crossfade progress from 0 to 1; with an 8 s fade and 2 s elapsed the engine gets
            // 0.25, and at 1 or more the crossfade is finished.
            double p = elapsed / _mixFadeSec;
            if (p >= 1.0) FinishMixCrossfade();
            else _engine.UpdateCrossGains(p);
        }

        // While the user drags the seek bar it is not overwritten, so the thumb does not jump
        // back.
        if (_engine.Loaded && !_sldSeek.Dragging)
        {
            double dur = _engine.DurationSec;
            double pos = _engine.PositionSec;
            _sldSeek.Value = dur > 0 ? (pos / dur) * 1000.0 : 0;
            if (!_engine.Crossfading) { _lblCur.Text = Fmt(pos); _lblDur.Text = "-" + Fmt(Math.Max(0, dur - pos)); }
            else { _lblCur.Text = Fmt(pos); _lblDur.Text = "…"; }
            // A zero or unknown duration stops the tick here, which also skips the periodic save
            // for that tick.
            if (dur <= 0) return;

            if (_mix && !_engine.Crossfading && !_endedHandled && _loop != "one" && _engine.MainPath != null)
            {
                double fade = GetFadeSec(_engine.MainPath, dur);
                // The crossfade starts early enough to finish with half a second to spare; a 200 s
                // track with a 6 s fade triggers at 193.5 s, or in any case within the last 0.7 s.
                double target = dur - fade - 0.5;
                if (pos >= target || (dur - pos) < 0.7)
                {
                    // The latch is set before picking; with no candidate it is cleared again so
                    // the next tick retries.
                    _endedHandled = true;
                    string cand = PickMixCandidate(_engine.MainPath);
                    if (cand != null) BeginMixCrossfade(cand, fade);
                    else _endedHandled = false;
                }
            }

            // Without mix, or with loop "one", the track is treated as ended in its last 0.4 s:
            // loop "one" seeks to 0 and keeps playing, otherwise the next song is played.
            if ((!_mix || _loop == "one") && (dur - pos) < 0.4 && !_endedHandled)
            {
                _endedHandled = true;
                if (_loop == "one") { _engine.Seek(0); _engine.Play(); _endedHandled = false; }
                else PlayRelative(1);
            }
        }

        // Every 20 ticks of 200 ms, about every four seconds.
        if (_ticks % 20 == 0) SaveConfig();
    }

    /// <summary>
    /// Computes the spectrum on each visualizer tick: pulls 1024 mono samples, runs the FFT, groups
    /// bin powers into 56 log-spaced bars from 30 Hz to half of an assumed 44.1 kHz rate, smooths
    /// them and requests a repaint.
    /// </summary>
    void OnVizTick(object s, EventArgs e)
    {
        if (_viz == null || _viz.Width < 10) return;
        // The canvas follows the picture box size; the old bitmap is disposed before the new one
        // replaces it.
        if (_vizBmp == null || _vizBmp.Width != _viz.ClientSize.Width || _vizBmp.Height != _viz.ClientSize.Height)
        {
            if (_vizBmp != null) _vizBmp.Dispose();
            _vizBmp = new Bitmap(_viz.ClientSize.Width, _viz.ClientSize.Height);
        }
        int n = 1024;
        if (_vizIn.Length != n) _vizIn = new Complex[n];
        if (_monoIn.Length != n) _monoIn = new float[n];
        _engine.GetAudioForViz(_monoIn, n);
        for (int i = 0; i < n; i++) { _vizIn[i].X = _monoIn[i]; _vizIn[i].Y = 0; }
        // Exponent 10 is a 1024-point FFT, matching n; a failure keeps whatever the buffer already
        // holds.
        try { FastFourierTransform.FFT(true, 10, _vizIn); } catch { }

        int nbars = _bars.Length;
        float sr = 44100f;
        float f0 = 30f;
        float fMax = sr / 2f;
        var newBars = new float[nbars];
        for (int b = 0; b < nbars; b++)
        {
            // Bar edges are spaced geometrically, so each bar covers the same frequency ratio
            // (22050 / 30 = 735 spread over 56 bars) instead of the same width in Hz.
            float fStart = (float)(f0 * Math.Pow(fMax / f0, (double)b / nbars));
            float fEnd = (float)(f0 * Math.Pow(fMax / f0, (double)(b + 1) / nbars));
            // A frequency maps to bin f·n/sr; the last bar, from about 19600 Hz to 22050 Hz,
            // covers bins 455 to 512.
            int iStart = (int)(fStart * n / sr);
            int iEnd = (int)(fEnd * n / sr);
            if (iStart < 1) iStart = 1;
            // Bins above n/2 mirror the lower half for real input, so the range stops at the
            // Nyquist bin.
            if (iEnd > n / 2) iEnd = n / 2;
            if (iStart >= iEnd) iStart = Math.Max(0, iEnd - 1);
            double sum = 0;
            for (int i = iStart; i < iEnd; i++)
            {
                double re = _vizIn[i].X, im = _vizIn[i].Y;
                sum += re * re + im * im;
            }
            // Average power of the bar's bins in dB; the tiny offset keeps the logarithm finite
            // when the power is zero.
            double db = 10.0 * Math.Log10(sum / Math.Max(1, iEnd - iStart) + 1e-9);
            // Maps -30 dB to 0 and +25 dB to 1, clamped in between.
            double v = (db + 30.0) / 55.0;
            if (v < 0) v = 0; if (v > 1) v = 1;
            newBars[b] = (float)v;
        }
        bool playing = _engine.Playing;
        for (int b = 0; b < nbars; b++)
        {
            // Blends 55% of the previous level with 45% of the new one so bars move smoothly; when
            // paused they also shrink by 14% each tick so they sink to the floor.
            _barsS[b] = _barsS[b] * 0.55f + newBars[b] * 0.45f;
            if (!playing) _barsS[b] *= 0.86f;
            _bars[b] = _barsS[b];
        }
        _viz.Invalidate();
    }

    /// <summary>
    /// Redraws all bars into the cached bitmap, then copies it to the control in one call; bars
    /// below 0.015 are left blank and visible bars are at least 2 px tall.
    /// </summary>
    void VizPaint(object s, PaintEventArgs e)
    {
        if (_vizBmp == null) return;
        using (Graphics g = Graphics.FromImage(_vizBmp))
        {
            g.Clear(Color.FromArgb(10, 0x0A, 0x0A));
            int w = _vizBmp.Width, h = _vizBmp.Height;
            int nbars = _bars.Length;
            float bw = (float)w / nbars;
            for (int b = 0; b < nbars; b++)
            {
                float v = _bars[b];
                if (v < 0.015f) continue;
                int barH = Math.Max(2, (int)(v * (h - 6)));
                using (SolidBrush sb = new SolidBrush(C_Accent))
                    g.FillRectangle(sb, b * bw + 1, h - barH - 2, Math.Max(1f, bw - 2), barH);
            }
        }
        e.Graphics.DrawImageUnscaled(_vizBmp, 0, 0);
    }

    #endregion

    #region Utilidades

    /// <summary>
    /// Formats seconds as m:ss, truncating and treating negatives as 0: 125.7 gives "2:05".
    /// </summary>
    static string Fmt(double s) { int x = (int)Math.Max(0, s); return (x / 60) + ":" + (x % 60).ToString("00"); }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try { Activate(); BringToFront(); } catch { }
        var args = Environment.GetCommandLineArgs();
        bool layout = false, shot = false;
        string cli = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--layout") layout = true;
            else if (args[i] == "--shot" && i + 1 < args.Length) { ShotSave = args[i + 1]; shot = true; }
            else if (args[i] == "--cli" && i + 1 < args.Length) cli = args[i + 1];
        }
        if (layout || shot)
        {
            Timer tm = new Timer();
            tm.Interval = 2100;
            tm.Tick += (s2, e2) => { tm.Stop(); if (layout) DumpLayout(); if (shot) SaveShot(); Close(); };
            tm.Start();
        }
        if (cli != null) StartCli(cli);
    }

    #region CLI self-test
    /// <summary>
    /// Self-test state: whether it runs, its 100 ms timer, the parsed commands, the next command
    /// index and how many ticks are left to wait.
    /// </summary>
    bool _cliActive;
    Timer _cliTmr;
    List<string[]> _cliCmds;
    int _cliStep, _cliWait;
    /// <summary>
    /// Commands are separated by '|' and split on spaces, though only the first word of each is
    /// used; "play | w2000 | next" plays, waits about 2 s and skips.
    /// </summary>
    void StartCli(string script)
    {
        _cliActive = true;
        _cliCmds = new List<string[]>();
        foreach (var raw in script.Split('|'))
        {
            string c = raw.Trim(); if (c.Length == 0) continue;
            _cliCmds.Add(c.Split(' '));
        }
        CliLog("START view=" + _view.Count + " last=" + (_lastLoadedPath ?? "(none)"));
        _cliStep = 0; _cliWait = 0;
        _cliTmr = new Timer(); _cliTmr.Interval = 100; _cliTmr.Tick += CliTick; _cliTmr.Start();
    }
    /// <summary>
    /// Appends one line to clitest.txt in the application directory; write errors are ignored.
    /// </summary>
    void CliLog(string msg)
    {
        try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clitest.txt"), msg + "\r\n"); } catch { }
    }
    /// <summary>
    /// Runs one script command per 100 ms tick and logs the player state after it; when the
    /// commands run out it logs DONE and closes the form.
    /// </summary>
    void CliTick(object s, EventArgs e)
    {
        if (_cliWait > 0) { _cliWait--; return; }
        if (_cliStep >= _cliCmds.Count) { _cliTmr.Stop(); CliLog("DONE"); Close(); return; }
        string[] cmd = _cliCmds[_cliStep]; _cliStep++;
        string op = cmd[0];
        // "wNNN" waits NNN ms in 100 ms ticks, at least one: "w2000" waits 20 ticks. An op
        // starting with "w" whose rest is not a number is consumed with no wait and no log line.
        if (op.StartsWith("w")) { int ms; if (int.TryParse(op.Substring(1), out ms)) _cliWait = Math.Max(1, ms / 100); return; }
        string res = op;
        try
        {
            if (op == "play") TogglePlay();
            else if (op == "pause") { _engine.Pause(); UpdateTransportUI(); }
            else if (op == "next") { if (_mix) ManualNext(1); else PlayRelative(1); }
            else if (op == "prev") { if (_mix) ManualNext(-1); else PlayRelative(-1); }
            else if (op == "mix") ToggleMix(!_mix, false);
            else if (op.StartsWith("seek:")) { double f; if (double.TryParse(op.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) { if (_engine.Loaded && !_engine.Crossfading) _engine.Seek(f * _engine.DurationSec); } }
            else if (op.StartsWith("vol:")) { float v; if (float.TryParse(op.Substring(4), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) { _volume = v; _engine.SetVolume(v); UpdateVolumeLabel(); } }
            else if (op == "hold") { _cliTmr.Stop(); CliLog("STEP " + _cliStep + " cmd=hold | HOLD (app abierta)"); return; }
            else if (op == "devs")
            {
                var devs = MixEngine.GetOutputDevices();
                for (int i = 0; i < devs.Count; i++) CliLog("DEV " + i + ": " + devs[i]);
                res = "devs count=" + devs.Count;
            }
            else res = "unknown:" + op;
        }
        catch (Exception ex) { res = op + " EX:" + ex.GetType().Name + " " + ex.Message; }
        // Each step logs the command result together with load, play, view and index state, plus
        // position and duration to one decimal.
        string curFile = (_engine.Loaded && _lastLoadedPath != null) ? Path.GetFileName(_lastLoadedPath) : "(none)";
        CliLog("STEP " + _cliStep + " cmd=" + res + " | loaded=" + _engine.Loaded + " playing=" + _engine.Playing + " view=" + _view.Count + " idx=" + _viewIndex + " pos=" + _engine.PositionSec.ToString("F1") + " dur=" + _engine.DurationSec.ToString("F1") + " song=" + curFile);
    }
    #endregion

    /// <summary>
    /// Renders the form's client area into a bitmap with DrawToBitmap and saves it as PNG to
    /// ShotSave; any failure is ignored.
    /// </summary>
    void SaveShot()
    {
        try
        {
            if (string.IsNullOrEmpty(ShotSave)) return;
            using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
            {
                DrawToBitmap(bmp, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
                bmp.Save(ShotSave, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes the form size and origin, then one line per visible control with a nonzero size as
    /// "type|name|parent type|x,y,width,height", into layout.txt in the application directory.
    /// </summary>
    void DumpLayout()
    {
        var sb = new StringBuilder();
        var origin = RectangleToScreen(ClientRectangle).Location;
        sb.AppendLine("FORM|" + ClientSize.Width + "x" + ClientSize.Height + "|clientOrigin=" + origin.X + "," + origin.Y);
        sb.AppendLine("FORMWND|" + RectangleToScreen(new Rectangle(0, 0, Width, Height)));
        foreach (Control c in FlattenControls(this))
        {
            if (!c.Visible || c.Width <= 0 || c.Height <= 0) continue;
            if (c.Parent == null) continue;
            // Offsets are the control's Bounds passed through its RectangleToScreen, minus the
            // form's client origin.
            var rs = c.RectangleToScreen(c.Bounds);
            sb.AppendLine(c.GetType().Name + "|" + c.Name + "|" + c.Parent.GetType().Name + "|" + (rs.X - origin.X) + "," + (rs.Y - origin.Y) + "," + c.Width + "," + c.Height);
        }
        try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "layout.txt"), sb.ToString()); } catch { }
    }

    /// <summary>
    /// Yields the root, then every descendant depth-first, each parent before its children.
    /// </summary>
    static IEnumerable<Control> FlattenControls(Control root)
    {
        yield return root;
        foreach (Control c in root.Controls)
        {
            foreach (var child in FlattenControls(c)) yield return child;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Saved before the engine is disposed, because SaveConfig reads the live playback position
        // from it.
        SaveConfig();
        _engine.Dispose();
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Timers are stopped once the form has closed so no tick reaches the disposed engine or
        // controls.
        if (_tmrUI != null) _tmrUI.Stop();
        if (_tmrViz != null) _tmrViz.Stop();
        base.OnFormClosed(e);
    }

    #endregion
}
