/*
 * Plays audio files through one output graph that runs from a mixer through EqProvider and
 * VbProvider, is converted to 16-bit and goes to a WaveOutEvent. Up to two file chains share the
 * mixer: a main track and, during a crossfade, an incoming one. The caller starts a crossfade,
 * drives the gains with UpdateCrossGains over a progress value, then either finishes it, which
 * promotes the incoming chain to main, or cancels it. Volume, balance and EQ go to the shared
 * graph, so they survive track changes and output-device switches, and chain changes happen under
 * _sync.
 */
using System;
using System.Collections.Concurrent;
using NAudio.Wave;
using NAudio.Dsp;
using NAudio.Wave.SampleProviders;
using System.Collections.Generic;

public class MixEngine : IDisposable {
    MixerProvider _mixer;
    EqProvider _eq;
    VbProvider _vb;
    WaveOutEvent _wave;
    MixChain _main, _cross;
    readonly object _sync = new object();

    /// <summary>
    /// Last values set through SetVolume, SetBalance and SetEQBand.
    /// </summary>
    float _volCache = 0.9f, _balCache = 0f;
    Dictionary<int, float> _bandCache = new Dictionary<int, float>();
    string _mainPath, _crossPath;
    public string MainPath { get { return _mainPath; } }
    public string CrossPath { get { return _crossPath; } }
    /// <summary>
    /// Returns 0 when no chain is loaded or when reading the chain throws.
    /// </summary>
    public double PositionSec { get { if (_main != null) { try { return _main.PositionSec; } catch { } } return 0; } }
    public double DurationSec { get { if (_main != null) { try { return _main.DurationSec; } catch { } } return 0; } }
    public double CrossPositionSec { get { if (_cross != null) { try { return _cross.PositionSec; } catch { } } return 0; } }
    public MixEngine() {
        _mixer = new MixerProvider();
        _eq = new EqProvider(_mixer, 44100);
        _vb = new VbProvider(_eq); _vb.Volume = _volCache; _vb.Balance = _balCache;
        _wave = new WaveOutEvent(); _wave.DesiredLatency = 300; _wave.NumberOfBuffers = 2; _wave.Init(new SampleToWaveProvider16(_vb));
    }
    public bool Loaded { get { return _main != null; } }
    public void Play() {
        if (_wave != null) { try { if (_wave.PlaybackState != PlaybackState.Playing) _wave.Play(); } catch {} }
    }
    public bool Playing { get { return _wave != null && _wave.PlaybackState == PlaybackState.Playing; } }
    public void Pause() { if (_wave != null) { try { _wave.Pause(); } catch {} } }
    public bool Crossfading { get { return _cross != null; } }
    public void PlayMain(string path) {
        lock (_sync) {
            if (_cross != null) { RemoveChain(_cross); _cross = null; _crossPath = null; }
            if (_main  != null) { RemoveChain(_main);  _main  = null; _mainPath  = null; }
            // Both existing chains are removed and disposed before the new one is added, so
            // PlayMain always leaves exactly one chain and also starts the output.
            var c = new MixChain(path); _main = c; _mainPath = path; _mixer.Add(c); _wave.Play();
        }
    }
    public void StartCrossfade(string nextPath, double startGainMain) {   // startGainMain se ignora
        lock (_sync) {
            // Ignored while a crossfade is running or when nothing is loaded.
            if (_cross != null || _main == null) return;
            var c = new MixChain(nextPath); c.Gain = 0f;             // empieza silenciado, CF lo sube
            _cross = c; _crossPath = nextPath; _mixer.Add(c);
        }
    }
    /// <summary>
    /// With p=0 the main gain is 1 and the incoming gain is 0. With p=0.5 both gains are about
    /// 0.707, and with p=1 they are 0 and 1. The squares always sum to 1. This method takes no
    /// lock.
    /// </summary>
    public void UpdateCrossGains(double p) {          // curva equal-power
        if (_main  != null) _main.Gain  = (float)Math.Cos(p * Math.PI / 2);
        if (_cross != null) _cross.Gain = (float)Math.Sin(p * Math.PI / 2);
    }
    public void FinishCrossfade() {
        lock (_sync) {
            if (_cross == null || _main == null) return;
            // The incoming chain keeps the gain UpdateCrossGains last gave it, so it is at 1 only
            // if p reached 1.
            var old = _main; _main = _cross; _mainPath = _crossPath; _cross = null; _crossPath = null;
            _mixer.Remove(old); old.Dispose();
        }
    }
    public void CancelCrossfade() {
        lock (_sync) {
            if (_cross != null) { RemoveChain(_cross); _cross = null; _crossPath = null; }
            // Restores the main gain, which UpdateCrossGains may have lowered.
            if (_main  != null) _main.Gain = 1f;
        }
    }
    void RemoveChain(MixChain c) { _mixer.Remove(c); c.Dispose(); }
    public void Seek(double seconds) {
        if (_main != null) _main.Seek(seconds);
    }
    public void SetVolume(float v) { _volCache = v; if (_vb != null) _vb.Volume = v; }
    public void SetBalance(float b) { _balCache = b; if (_vb != null) _vb.Balance = b; }
    public void SetEQBand(int band, float db) { _bandCache[band] = db; if (_eq != null) _eq.SetBand(band, db); }

    // Dispositivos de salida disponibles (indice = deviceNumber para WaveOutEvent)
    public static List<string> GetOutputDevices() {
        // A device whose name can't be read still gets a placeholder entry, so list positions stay
        // equal to device numbers. If the count itself fails, the list comes back empty.
        List<string> names = new List<string>();
        try {
            int n = WaveOut.DeviceCount;
            for (int i = 0; i < n; i++) {
                try { names.Add(WaveOut.GetCapabilities(i).ProductName); }
                catch { names.Add("Dispositivo " + i); }
            }
        } catch {}
        return names;
    }

    // Reinicia la salida en otro dispositivo. El grafo de audio se preserva:
    // seguimos alimentando el mismo _vb al nuevo _wave
    public void SetOutputDevice(int deviceNumber) {
        lock (_sync) {
            if (_wave == null) return;
            WaveOutEvent w = new WaveOutEvent();
            // -1 en el config significa "por defecto del sistema"
            if (deviceNumber >= 0) w.DeviceNumber = deviceNumber;
            w.DesiredLatency = 300; w.NumberOfBuffers = 2;
            // si el dispositivo no se abre, la salida actual sigue sonando
            try { w.Init(new SampleToWaveProvider16(_vb)); } catch { w.Dispose(); throw; }
            // The state is read before Stop, so the new device resumes playback only if the old
            // one was playing.
            bool wasPlaying = false;
            try { wasPlaying = _wave.PlaybackState == PlaybackState.Playing; } catch {}
            try { _wave.Stop(); } catch {}
            try { _wave.Dispose(); } catch {}
            _wave = w;
            if (_vb != null) _vb.Volume = _volCache;
            if (wasPlaying) { try { w.Play(); } catch {} }
        }
    }
    public void GetAudioForViz(float[] dest, int n) {
        // Fills dest with the last n samples held in _vb.Ring, or zeros if there is no _vb.
        if (_vb != null) _vb.Ring.GetLast(dest, n);
        else Array.Clear(dest, 0, n);
    }
    public void Dispose() {
        lock (_sync) {
            // The output is stopped before the chains are disposed, so it does not pull from a
            // disposed chain.
            if (_wave != null) { try { _wave.Stop(); } catch {} try { _wave.Dispose(); } catch {} _wave = null; }
            _mixer.Clear();
            if (_main != null) _main.Dispose();
            if (_cross != null) _cross.Dispose();
            _main = _cross = null;
        }
    }
}
