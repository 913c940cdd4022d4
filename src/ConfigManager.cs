using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;

public class Playlist { public string Name { get; set; } public List<string> Songs { get; set; } public Playlist() { Songs = new List<string>(); } }

public class Config
{
    public List<string> Library { get; set; }
    public List<Playlist> Playlists { get; set; }
    public string CurrentPlaylist { get; set; }  // "ALL" o nombre de playlist
    public string LastPath { get; set; }
    public double LastPos { get; set; }          // segundos
    public int Volume { get; set; }
    public int Balance { get; set; }
    public List<double> Eq { get; set; }
    public bool EqEnabled { get; set; }
    public bool Shuffle { get; set; }
    public string Loop { get; set; }             // "off" | "all" | "one"
    public bool Mix { get; set; }                // crossfade automático
    public string SpId { get; set; }             // Spotify client id
    public string SpSecret { get; set; }         // Spotify client secret
    public string SpAuthUrl { get; set; }        // endpoint del token de Spotify
    public string SpApiUrl { get; set; }         // raíz de la Web API de Spotify
    public int WindowW { get; set; }
    public int WindowH { get; set; }
    public int DeviceIdx { get; set; }           // indice del dispositivo de salida (-1 = por defecto sistema)

    public Config() {
        Library = new List<string>();
        Playlists = new List<Playlist>();
        CurrentPlaylist = "ALL";
        LastPath = null; LastPos = 0;
        Volume = 90; Balance = 0;
        Loop = "off";
        Shuffle = false;
        EqEnabled = true;
        Mix = false;
        // 10 bandas (ecualizador grafico 10-bandas)
        Eq = new List<double>();
        for (int i = 0; i < 10; i++) Eq.Add(0);
        WindowW = 1180; WindowH = 780;
        DeviceIdx = -1;
        SpAuthUrl = "https://accounts.spotify.com/api/token";
        SpApiUrl = "https://api.spotify.com/v1";
    }
}

public class ConfigManager
{
    static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MiMusica");
    static readonly string FilePath = Path.Combine(Dir, "config.json");

    public static Config Load()
    {
        try {
            if (File.Exists(FilePath)) {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                string json = File.ReadAllText(FilePath);
                Config c = ser.Deserialize<Config>(json);
                if (c != null) {
                    if (c.Library == null) c.Library = new List<string>();
                    if (c.Playlists == null) c.Playlists = new List<Playlist>();
                    // Any saved band list that is not exactly ten long (for example nine values)
                    // is replaced by ten flat 0 values, so the band count always matches the
                    // constructor default.
                    if (c.Eq == null || c.Eq.Count != 10) { c.Eq = new List<double>(); for (int i = 0; i < 10; i++) c.Eq.Add(0); }
                    if (string.IsNullOrEmpty(c.Loop)) c.Loop = "off";
                    // Entries whose files no longer exist on disk are dropped at load. Playlists
                    // get the same filter below, but a playlist with a null Songs list is left as
                    // it is.
                    c.Library = c.Library.Where(p => !string.IsNullOrEmpty(p) && File.Exists(p)).ToList();
                    foreach (Playlist pl in c.Playlists) {
                        if (pl.Songs != null) pl.Songs = pl.Songs.Where(p => !string.IsNullOrEmpty(p) && File.Exists(p)).ToList();
                    }
                    return c;
                }
            }
        } catch { }
        // A missing file, a file that deserializes to null, or any read or parse exception all
        // give a fresh default Config.
        return new Config();
    }

    public static void Save(Config cfg)
    {
        try {
            // The folder under roaming application data is created on the first save. Any I/O or
            // serialization error is discarded, so the caller gets no signal that nothing was
            // written.
            if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
            JavaScriptSerializer ser = new JavaScriptSerializer();
            File.WriteAllText(FilePath, ser.Serialize(cfg));
        } catch { }
    }
}
