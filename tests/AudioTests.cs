using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// La cadena de audio de MixEngine (sobre el stand-in de winmm) y el análisis del modo mezcla
public class AudioTests
{
    static float Peak(MixEngine e, int waitMs = 700)
    {
        Thread.Sleep(waitMs);
        var buf = new float[1024];
        e.GetAudioForViz(buf, buf.Length);
        return buf.Max(v => Math.Abs(v));
    }

    [Fact]
    public void PlaysPausesAndSeeks()
    {
        string song = H.Wav("engine/tone3.wav", 3, H.Tone(440));
        using (var e = new MixEngine())
        {
            e.PlayMain(song);
            Thread.Sleep(800);
            Assert.True(e.Playing);
            Assert.InRange(e.DurationSec, 2.95, 3.05);
            Assert.InRange(e.PositionSec, 0.2, 1.5);
            Assert.True(Peak(e, 0) > 0.1);
            e.Pause();
            Thread.Sleep(200);
            double p = e.PositionSec;
            Thread.Sleep(600);
            Assert.Equal(p, e.PositionSec, 3);
            e.Seek(2);
            Assert.InRange(e.PositionSec, 1.95, 2.05);
            e.Seek(10);
            Assert.InRange(e.PositionSec, 2.9, 3.05);
        }
    }

    [Fact]
    public void VolumeScalesAndEqShapesTheOutput()
    {
        string song = H.Wav("engine/tone1k.wav", 20, H.Tone(1000, 0.25));
        using (var e = new MixEngine())
        {
            e.PlayMain(song);
            e.SetVolume(1f);
            float full = Peak(e);
            Assert.InRange(full, 0.2f, 0.3f);
            e.SetVolume(0.5f);
            Assert.InRange(Peak(e) / full, 0.45f, 0.55f);
            e.SetVolume(0f);
            Assert.Equal(0f, Peak(e));
            e.SetVolume(1f);
            e.SetEQBand(5, -12);
            Assert.True(Peak(e) < full * 0.4f);
            e.SetEQBand(5, 12);
            Assert.True(Peak(e) > full * 2.5f);
            e.SetEQBand(5, 0);
            e.SetBalance(1f);
            Assert.InRange(Peak(e) / full, 0.45f, 0.55f);   // izquierda apagada: la mezcla mono queda a la mitad
        }
    }

    [Fact]
    public void CrossfadeHandsOverToTheNextSong()
    {
        string a = H.Wav("engine/a.wav", 10, H.Tone(440));
        string b = H.Wav("engine/b-mono22k.wav", 10, H.Tone(660), 22050, 1);
        using (var e = new MixEngine())
        {
            e.PlayMain(a);
            e.StartCrossfade(b, 0);
            Assert.True(e.Crossfading);
            Assert.Equal(b, e.CrossPath);
            e.UpdateCrossGains(1);
            e.FinishCrossfade();
            Assert.False(e.Crossfading);
            Assert.Equal(b, e.MainPath);
            Assert.InRange(e.DurationSec, 9.9, 10.1);
            double p = e.PositionSec;
            Thread.Sleep(1000);
            Assert.InRange(e.PositionSec - p, 0.6, 1.4);   // mono a 22 kHz llega a tiempo real
            Assert.True(Peak(e, 0) > 0.1);

            e.StartCrossfade(a, 0);
            e.UpdateCrossGains(0.5);
            e.CancelCrossfade();
            Assert.False(e.Crossfading);
            Assert.Null(e.CrossPath);
            Assert.Equal(b, e.MainPath);
            p = e.PositionSec;
            Thread.Sleep(700);
            Assert.True(e.Playing && e.PositionSec > p);
        }
    }

    [Fact]
    public void AnalyzerFindsTheTempo()
    {
        Assert.InRange(Analyzer.Analyze(H.Wav("an/120.wav", 12, H.Clicks(120))).Bpm, 118, 122);
        Assert.InRange(Analyzer.Analyze(H.Wav("an/90.wav", 12, H.Clicks(90))).Bpm, 88, 92);
        Assert.Equal(0, Analyzer.Analyze(H.Wav("an/flat.wav", 6, H.Tone(300))).Bpm);
    }

    [Fact]
    public void AnalyzerRatesEnergyAndOutro()
    {
        var loud = Analyzer.Analyze(H.Wav("an/loud.wav", 16, H.Tone(220, 0.7)));
        var soft = Analyzer.Analyze(H.Wav("an/soft.wav", 16, H.Tone(220, 0.1)));
        Assert.True(loud.Energy > soft.Energy && loud.Energy <= 1 && soft.Energy > 0);
        Assert.False(loud.HasOutro);

        var outro = Analyzer.Analyze(H.Wav("an/outro.wav", 16, t => t < 10 ? 0.6 * Math.Sin(2 * Math.PI * 220 * t) : 0.05 * Math.Sin(2 * Math.PI * 220 * t)));
        Assert.True(outro.HasOutro);
        Assert.InRange(outro.OutroStart, 9.5, 10.6);

        string junk = Path.Combine(H.Dir, "an/junk.wav");
        File.WriteAllText(junk, "esto no es audio");
        Assert.Equal(0, Analyzer.Analyze(junk).Bpm);
    }
}
