/*
 * Builds an audio pipeline from NAudio sample providers. Each MixChain opens one file, turns mono
 * into stereo, resamples to 44.1 kHz and scales the result by its gain. MixerProvider sums
 * whichever chains are added to it. EqProvider and VbProvider each wrap a source: one applies
 * equalization, the other applies volume, balance and a mono capture that is written into a
 * SampleRing. Locks protect state that another thread may change during a read: the reader
 * position, the filter coefficients and the ring contents.
 */
using System;
using NAudio.Wave;
using NAudio.Dsp;
using NAudio.Wave.SampleProviders;

// Una canción abierta, entregada como float estéreo a 44100 Hz y multiplicada por Gain (crossfade)
public class MixChain : ISampleProvider, IDisposable {
    readonly AudioFileReader _reader;
    readonly ISampleProvider _src;
    readonly object _lock = new object();
    public float Gain = 1f;
    public WaveFormat WaveFormat { get { return _src.WaveFormat; } }
    public MixChain(string path) {
        _reader = new AudioFileReader(path);
        ISampleProvider s = _reader;
        // Mono is widened before resampling, so the resampler works on the final channel count.
        if (s.WaveFormat.Channels == 1) s = new MonoToStereoSampleProvider(s);
        if (s.WaveFormat.SampleRate != 44100) s = new WdlResamplingSampleProvider(s, 44100);
        _src = s;
    }
    public double PositionSec { get { lock (_lock) return _reader.CurrentTime.TotalSeconds; } }
    public double DurationSec { get { return _reader.TotalTime.TotalSeconds; } }
    public void Seek(double seconds) {
        // Clamps the target to the file length, e.g. Seek(-3) goes to 0 and a time past the end
        // goes to the end. The lock keeps the seek from landing in the middle of a Read.
        lock (_lock) _reader.CurrentTime = TimeSpan.FromSeconds(Math.Max(0, Math.Min(seconds, DurationSec)));
    }
    public int Read(float[] buffer, int offset, int count) {
        int n;
        // Only the source read is locked. Gain is copied into g once, so a whole buffer uses one
        // value even if another thread changes Gain meanwhile.
        lock (_lock) n = _src.Read(buffer, offset, count);
        float g = Gain;
        if (g != 1f) for (int i = 0; i < n; i++) buffer[offset + i] *= g;
        Array.Clear(buffer, offset + n, count - n);   // fichero acabado: silencio, la cadena sigue en el mezclador hasta que MixEngine la quite
        // Always reporting count makes the chain look endless to its caller, so ending playback is
        // up to the code that removes it.
        return count;
    }
    public void Dispose() { lock (_lock) _reader.Dispose(); }
}

// Suma de las canciones activas; sin ninguna devuelve silencio para que la salida siga viva
public class MixerProvider : MixingSampleProvider {
    /// <summary>
    /// Inputs added to this mixer must have this format, which is the 44.1 kHz stereo float that
    /// MixChain outputs.
    /// </summary>
    public MixerProvider() : base(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)) { ReadFully = true; }
    public void Add(ISampleProvider s) { AddMixerInput(s); }
    public void Remove(ISampleProvider s) { RemoveMixerInput(s); }
    public void Clear() { RemoveAllMixerInputs(); }
}

// Ecualizador gráfico de 10 bandas (picos en las frecuencias de los sliders de MainForm)
public class EqProvider : ISampleProvider {
    /// <summary>
    /// Centre frequencies in Hz. Index b here is the band argument of SetBand, so it must be 0..9.
    /// </summary>
    static readonly float[] Freqs = { 31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };
    const float Q = 1.4f;
    readonly ISampleProvider _src;
    readonly int _rate, _ch;
    readonly BiQuadFilter[,] _filters;
    readonly float[] _gains = new float[10];
    public WaveFormat WaveFormat { get { return _src.WaveFormat; } }
    public EqProvider(ISampleProvider source, int sampleRate) {
        _src = source; _rate = sampleRate; _ch = source.WaveFormat.Channels;
        // Each channel gets its own filter because a biquad keeps the previous samples as state.
        // Sharing one filter would mix the left and right histories.
        _filters = new BiQuadFilter[10, _ch];
        for (int b = 0; b < 10; b++)
            for (int c = 0; c < _ch; c++) _filters[b, c] = BiQuadFilter.PeakingEQ(_rate, Freqs[b], Q, 0);
    }
    /// <summary>
    /// Changes the coefficients of the existing filters under the same lock that Read holds, so a
    /// buffer is never filtered with half-updated bands.
    /// </summary>
    public void SetBand(int band, float db) {
        lock (_filters) {
            _gains[band] = db;
            for (int c = 0; c < _ch; c++) _filters[band, c].SetPeakingEq(_rate, Freqs[band], Q, db);
        }
    }
    public int Read(float[] buffer, int offset, int count) {
        int n = _src.Read(buffer, offset, count);
        lock (_filters) {
            for (int b = 0; b < 10; b++) {
                if (_gains[b] == 0f) continue;      // banda plana: el sonido queda igual
                // In interleaved data, i % _ch picks the channel: with stereo, even i is left and
                // odd i is right.
                for (int i = 0; i < n; i++) buffer[offset + i] = _filters[b, i % _ch].Transform(buffer[offset + i]);
            }
        }
        return n;
    }
}

// Volumen, balance y las últimas muestras (mono) para el visualizador
public class VbProvider : ISampleProvider {
    readonly ISampleProvider _src;
    public volatile float Volume = 1f, Balance = 0f;
    public readonly SampleRing Ring = new SampleRing(8192);
    public WaveFormat WaveFormat { get { return _src.WaveFormat; } }
    public VbProvider(ISampleProvider source) { _src = source; }
    public int Read(float[] buffer, int offset, int count) {
        int n = _src.Read(buffer, offset, count);
        float v = Volume, b = Balance;
        // Balance only attenuates the opposite side. With v=1 and b=0.5, gl=0.5 and gr=1. With
        // b=-0.25, gl=1 and gr=0.75.
        float gl = v * (b > 0 ? 1f - b : 1f), gr = v * (b < 0 ? 1f + b : 1f);
        // Treats the data as interleaved stereo, one mono sample per pair, and allocates a new
        // array on every read.
        var mono = new float[n / 2];
        for (int i = 0; i + 1 < n; i += 2) {
            buffer[offset + i] *= gl; buffer[offset + i + 1] *= gr;
            mono[i / 2] = (buffer[offset + i] + buffer[offset + i + 1]) * 0.5f;
        }
        Ring.Write(mono, mono.Length);
        return n;
    }
}

// Buffer circular: el hilo de audio escribe, el timer de la UI lee
public class SampleRing {
    readonly float[] _buf;
    int _pos, _filled;
    public SampleRing(int size) { _buf = new float[size]; }
    public void Write(float[] src, int n) {
        lock (_buf) {
            // _pos is the next slot to write. Once the buffer is full, each write overwrites the
            // oldest sample.
            for (int i = 0; i < n; i++) { _buf[_pos] = src[i]; _pos = (_pos + 1) % _buf.Length; }
            _filled = Math.Min(_buf.Length, _filled + n);
        }
    }
    public void GetLast(float[] dest, int n) {
        lock (_buf) {
            // Pads the front with zeros when fewer samples exist. With 100 samples written and
            // n=512, dest gets 412 zeros followed by the 100 samples, oldest first, read backwards
            // from _pos.
            int have = Math.Min(n, _filled), zeros = n - have;
            Array.Clear(dest, 0, zeros);
            for (int i = 0; i < have; i++) dest[zeros + i] = _buf[(_pos - have + i + _buf.Length) % _buf.Length];
        }
    }
}
