using System;
using System.Collections.Generic;
using NAudio.Wave;

public class SongAnalysis
{
    public double Bpm { get; set; }          // 0 si no se encontró tempo
    public double Energy { get; set; }       // 0..1
    public bool HasOutro { get; set; }
    public double OutroStart { get; set; }   // segundos desde el inicio
}

public static class Analyzer
{
    const int Hop = 256;              // muestras por trama de energía
    const double OutroBlockSec = 0.5;  // bloques para buscar el final tranquilo

    public static SongAnalysis Analyze(string path)
    {
        var res = new SongAnalysis();
        try
        {
            var frames = new List<double>();   // energía (RMS) por trama, mono
            int rate;
            double sumSq = 0; long total = 0;
            using (var reader = new AudioFileReader(path))
            {
                rate = reader.WaveFormat.SampleRate;
                int ch = reader.WaveFormat.Channels;
                float[] buf = new float[Hop * ch * 64];
                double acc = 0; int inFrame = 0;
                int n;
                while ((n = reader.Read(buf, 0, buf.Length)) > 0)
                {
                    for (int i = 0; i + ch <= n; i += ch)
                    {
                        double m = 0;
                        for (int c = 0; c < ch; c++) m += buf[i + c];
                        m /= ch;
                        acc += m * m; sumSq += m * m; total++;
                        if (++inFrame == Hop) { frames.Add(Math.Sqrt(acc / Hop)); acc = 0; inFrame = 0; }
                    }
                }
            }
            if (total == 0 || frames.Count < 8) return res;

            // Energía: RMS global en escala 0..1 (-40 dBFS = 0, 0 dBFS = 1)
            double rms = Math.Sqrt(sumSq / total);
            double db = 20 * Math.Log10(rms + 1e-9);
            res.Energy = Math.Max(0, Math.Min(1, (db + 40) / 40));

            double fps = (double)rate / Hop;
            res.Bpm = EstimateBpm(frames, fps);
            FindOutro(frames, fps, res);
        }
        catch { }                           // archivo ilegible: Bpm 0
        return res;
    }

    // Autocorrelación de las subidas de energía, en los retardos de 60 a 200 BPM
    static double EstimateBpm(List<double> frames, double fps)
    {
        int n = frames.Count;
        double[] env = new double[n], onset = new double[n];
        for (int i = 0; i < n; i++)              // energía en ventanas de 4 tramas: sin el rizado de los tonos graves
        {
            double s = 0;
            for (int k = Math.Max(0, i - 3); k <= i; k++) s += frames[k] * frames[k];
            env[i] = Math.Sqrt(s / 4);
        }
        double mean = 0, level = 0;
        for (int i = 1; i < n; i++) { onset[i] = Math.Max(0, env[i] - env[i - 1]); mean += onset[i]; level += env[i]; }
        if (mean < 0.04 * level) return 0;     // sonido plano: sin golpes que seguir
        mean /= n;
        for (int i = 0; i < n; i++) onset[i] -= mean;

        int minLag = (int)Math.Floor(fps * 60 / 200), maxLag = (int)Math.Ceiling(fps * 60 / 60);
        if (maxLag + 2 >= n) return 0;
        double ac0 = 0;
        for (int i = 0; i < n; i++) ac0 += onset[i] * onset[i];
        if (ac0 <= 0) return 0;
        double[] ac = new double[maxLag + 2];
        for (int lag = minLag - 1; lag <= maxLag + 1; lag++)
        {
            double s = 0;
            for (int i = lag; i < n; i++) s += onset[i] * onset[i - lag];
            ac[lag] = s;
        }
        int best = -1;
        for (int lag = minLag; lag <= maxLag; lag++) if (best < 0 || ac[lag] > ac[best]) best = lag;
        if (ac[best] < 0.1 * ac0) return 0;    // sin pulso claro

        // Interpolación parabólica alrededor del pico
        double a = ac[best - 1], b = ac[best], c = ac[best + 1];
        double den = a - 2 * b + c;
        double lagF = best + (den != 0 ? 0.5 * (a - c) / den : 0);
        return 60.0 * fps / lagF;
    }

    // Final tranquilo: tramo que llega hasta el final muy por debajo del volumen medio de la canción
    static void FindOutro(List<double> frames, double fps, SongAnalysis res)
    {
        int per = Math.Max(1, (int)Math.Round(OutroBlockSec * fps));
        int nb = frames.Count / per;
        if (nb < 4) return;
        double[] blocks = new double[nb];
        double avg = 0;
        for (int b = 0; b < nb; b++)
        {
            double s = 0;
            for (int i = 0; i < per; i++) { double f = frames[b * per + i]; s += f * f; }
            blocks[b] = Math.Sqrt(s / per); avg += blocks[b];
        }
        avg /= nb;
        int limit = (int)(nb * 0.6);            // solo en la última parte de la canción
        int start = nb;
        while (start > limit && blocks[start - 1] < avg * 0.4) start--;
        double quietSec = (nb - start) * OutroBlockSec;
        if (quietSec >= 2.0)
        {
            res.HasOutro = true;
            res.OutroStart = start * per / fps;
        }
    }
}
