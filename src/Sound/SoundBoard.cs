/*
 * Maps each order state change to a sound choice string ("builtin:name", "file:name", or anything
 * else meaning none), resolves that choice to a file in the sounds folder, and plays it. Built-in
 * tones are generated as wav files by Synth the first time PathOf resolves them, and imported wav
 * and mp3 files are copied into the same folder. On Windows, mp3 plays through MCI aliases and wav
 * plays through PlaySound from a pinned in-memory copy whose samples are scaled for volume. On
 * macOS an afplay process plays the file with its own volume flag, and any exception during
 * playback is logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using CyraVan.App.Infrastructure;
using CyraVan.BetFair.Api;

namespace CyraVan.App.Sound;

/// <summary>
/// What to play when an order changes state. Six short tones are
/// synthesised on first preview and saved next to your own files, so there
/// is nothing to ship. Importing just copies a file into the data folder and
/// keeps its own name.
/// </summary>
public static class SoundBoard
{
    public static readonly OrderNews[] Events =
        { OrderNews.Placed, OrderNews.PartlyMatched, OrderNews.FullyMatched, OrderNews.Cancelled, OrderNews.Rejected };

    /// <summary>
    /// These are the only names accepted after "builtin:", and PathOf returns null for any other
    /// name; "chime" is not the default for any event, so it only plays when chosen.
    /// </summary>
    public static readonly string[] Builtins = { "click", "tick", "rise", "chime", "low", "buzz" };

    public static string DefaultFor(OrderNews e) => e switch
    {
        OrderNews.Placed => "builtin:click",
        OrderNews.PartlyMatched => "builtin:tick",
        OrderNews.FullyMatched => "builtin:rise",
        OrderNews.Cancelled => "builtin:low",
        _ => "builtin:buzz"
    };

    /// <summary>
    /// The key is the enum name, such as "FullyMatched"; a missing key gives the default, but a
    /// stored value with neither prefix is kept and then plays nothing.
    /// </summary>
    public static string ChoiceFor(AppSettings s, OrderNews e) =>
        s.Sounds.TryGetValue(e.ToString(), out var stored) ? stored : DefaultFor(e);

    public static string EventLabel(OrderNews e) => e switch
    {
        OrderNews.Placed => Text.Loc.I.Pick("Ordem colocada", "Orden colocada", "Order placed", "Nalog postavljen"),
        OrderNews.PartlyMatched => Text.Loc.I.Pick("Casada em parte", "Casada en parte", "Partly matched", "Delimično upareno"),
        OrderNews.FullyMatched => Text.Loc.I.Pick("Casada toda", "Casada entera", "Fully matched", "Potpuno upareno"),
        OrderNews.Cancelled => Text.Loc.I.Pick("Cancelada", "Cancelada", "Cancelled", "Otkazano"),
        _ => Text.Loc.I.Pick("Recusada", "Rechazada", "Rejected", "Odbijeno")
    };

    public static string BuiltinLabel(string name) => name switch
    {
        "click" => Text.Loc.I.Pick("Clique", "Clic", "Click", "Klik"),
        "tick" => Text.Loc.I.Pick("Tique", "Tic", "Tick", "Tik"),
        "rise" => Text.Loc.I.Pick("Subida", "Subida", "Rise", "Uspon"),
        "chime" => Text.Loc.I.Pick("Sino", "Campana", "Chime", "Zvono"),
        "low" => Text.Loc.I.Pick("Grave", "Grave", "Low", "Dubok"),
        _ => Text.Loc.I.Pick("Zumbido", "Zumbido", "Buzz", "Zujanje")
    };

    /// <summary>
    /// The slices drop the 8-character "builtin:" and 5-character "file:" prefixes; an unknown
    /// built-in name such as "builtin:xyz" shows as Buzz through BuiltinLabel's fallback.
    /// </summary>
    public static string NameOf(string choice) => choice switch
    {
        var c when c.StartsWith("builtin:", StringComparison.Ordinal) => BuiltinLabel(c[8..]),
        var c when c.StartsWith("file:", StringComparison.Ordinal) => Path.GetFileNameWithoutExtension(c[5..]),
        _ => Text.Loc.I.Pick("Nenhum", "Ninguno", "None", "Nijedan")
    };

    /// <summary>
    /// Only file names are returned, sorted case-insensitively; generated "builtin-" wavs are
    /// hidden, and ToList runs inside the try so an IOException during enumeration also yields an
    /// empty list.
    /// </summary>
    public static IEnumerable<string> Imported()
    {
        try
        {
            return Directory.EnumerateFiles(AppPaths.Sounds)
                .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)
                    || (f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
                        && !Path.GetFileName(f).StartsWith("builtin-", StringComparison.Ordinal)))
                .Select(Path.GetFileName).OfType<string>()
                .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Copies the file in. Only wav and mp3 — Windows itself cannot play
    /// anything else through this API — and always under its own name.
    /// </summary>
    public static string Import(string path)
    {
        // Lowercasing lets ".WAV" or ".Mp3" through the check.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is not (".wav" or ".mp3")) throw new InvalidOperationException(Text.Loc.I.Pick("Só .wav ou .mp3.", "Solo .wav o .mp3.", "Only .wav or .mp3.", "Samo .wav ili .mp3."));
        var name = Path.GetFileName(path);
        // For example, "builtin-rise.wav" becomes "xbuiltin-rise.wav", so it can neither overwrite
        // a generated tone nor be hidden by Imported's filter.
        if (name.StartsWith("builtin-", StringComparison.Ordinal)) name = "x" + name;
        // Importing a second file with the same name replaces the first.
        File.Copy(path, Path.Combine(AppPaths.Sounds, name), overwrite: true);
        return "file:" + name;
    }

    public static void Play(AppSettings s, OrderNews e)
    {
        // SoundsOn is checked only here, so Preview plays even when sounds are switched off.
        if (s.SoundsOn) Preview(ChoiceFor(s, e), s.SoundVolume);
    }

    public static void Preview(string choice, int volume)
    {
        try
        {
            var path = PathOf(choice);
            // PathOf has already run, so a built-in tone is synthesised to disk even when the
            // volume is zero; on platforms other than Windows and macOS nothing plays.
            if (path == null || volume <= 0) return;
            if (OperatingSystem.IsWindows()) PlayWindows(path, Math.Clamp(volume, 0, 100));
            else if (OperatingSystem.IsMacOS())
            {
                var start = new System.Diagnostics.ProcessStartInfo("afplay")
                { UseShellExecute = false, CreateNoWindow = true };
                start.ArgumentList.Add("-v");
                // The percentage becomes afplay's 0–1 gain with a dot separator, for example 75
                // gives "0.75"; the value is not clamped on this path.
                start.ArgumentList.Add(FormattableString.Invariant($"{volume / 100.0:0.00}"));
                start.ArgumentList.Add(path);
                System.Diagnostics.Process.Start(start);
            }
        }
        catch (Exception e)
        {
            // A sound that won't play is a curiosity, not an error worth a dialog.
            Log.Info("SOUND", choice + ": " + e.GetType().Name);
        }
    }

    static string? PathOf(string choice)
    {
        if (choice.StartsWith("builtin:", StringComparison.Ordinal))
        {
            var name = choice[8..];
            if (!Builtins.Contains(name)) return null;
            var path = Path.Combine(AppPaths.Sounds, "builtin-" + name + ".wav");
            if (!File.Exists(path)) File.WriteAllBytes(path, Synth(name));
            return path;
        }

        if (choice.StartsWith("file:", StringComparison.Ordinal))
        {
            // GetFileName keeps only the last path segment of the stored name, so the lookup is
            // always directly inside the sounds folder.
            var path = Path.Combine(AppPaths.Sounds, Path.GetFileName(choice[5..]));
            return File.Exists(path) ? path : null;
        }

        return null;
    }

    // Keep the mixer buffer alive for the duration of an async play.
    static readonly Queue<GCHandle> LiveBuffers = new();
    static int _mciCount;

    static void PlayWindows(string path, int volume)
    {
        if (path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            // The aliases cycle bp1..bp7 and bp0; closing an alias first lets its slot be reused,
            // which stops the earlier sound if it is still playing.
            var alias = "bp" + (Interlocked.Increment(ref _mciCount) % 8);
            mciSendString("close " + alias, null, 0, IntPtr.Zero);
            mciSendString($"open \"{path}\" type mpegvideo alias {alias}", null, 0, IntPtr.Zero);
            // MCI volume runs 0–1000, so 50% becomes 500.
            mciSendString($"setaudio {alias} volume to {volume * 10}", null, 0, IntPtr.Zero);
            mciSendString("play " + alias + " from 0", null, 0, IntPtr.Zero);
            return;
        }

        // The scaled copy is pinned because PlaySound with SND_ASYNC reads it after this method
        // returns; only the six newest handles are kept, so a seventh play frees the oldest
        // buffer.
        var wav = ScaleWav(File.ReadAllBytes(path), volume / 100.0);
        var handle = GCHandle.Alloc(wav, GCHandleType.Pinned);
        lock (LiveBuffers) { LiveBuffers.Enqueue(handle); while (LiveBuffers.Count > 6) LiveBuffers.Dequeue().Free(); }
        PlaySound(handle.AddrOfPinnedObject(), IntPtr.Zero, SND_ASYNC | SND_NODEFAULT | SND_MEMORY);
    }

    // PlaySound has no per-play volume, and SetWaveOutVolume is system-wide —
    // so the level has to live in the samples themselves.
    static byte[] ScaleWav(byte[] wav, double gain)
    {
        // A gain of at least 0.999 returns the original array unchanged; anything under 44 bytes
        // is too short to hold a wav header.
        if (gain >= 0.999 || wav.Length < 44) return wav;
        var s = (byte[])wav.Clone();
        int bits = 0, data = -1, n = 0;
        // The loop walks RIFF chunks from byte 12, past "RIFF", the size and "WAVE"; each chunk
        // has a 4-byte tag and a 4-byte length, and odd lengths are padded by one byte.
        for (var i = 12; i + 8 <= s.Length;)
        {
            var tag = Encoding.ASCII.GetString(s, i, 4);
            var len = BitConverter.ToInt32(s, i + 4);
            // Bits per sample is at offset 22, which is the chunk's 8-byte header plus 14.
            if (tag == "fmt " && i + 24 <= s.Length) bits = BitConverter.ToInt16(s, i + 22);
            // The data length is capped at the bytes actually present, so a truncated file is
            // scaled only as far as it goes.
            if (tag == "data") { data = i + 8; n = Math.Min(len, s.Length - data); break; }
            i += 8 + len + (len & 1);
        }
        // The canned synths are 16-bit mono, but imported files are whatever
        // they are — scaling 4-bit ADPCM as though it were PCM only makes a loud noise.
        if (bits != 16 || data < 0) return wav;
        for (int i = data; i + 1 < data + n; i += 2)
        {
            // Each little-endian sample is rebuilt, scaled and clamped, for example 20000 at gain
            // 0.5 becomes 10000.
            var v = (short)Math.Clamp((short)(s[i] | s[i + 1] << 8) * gain, -32768, 32767);
            s[i] = (byte)(v & 0xFF); s[i + 1] = (byte)(v >> 8 & 0xFF);
        }
        return s;
    }

    // A mono 16-bit wav, synthesised rather than shipped.
    static byte[] Synth(string name)
    {
        // The tuple holds the start frequency, end frequency, length in ms, decay rate, and
        // whether to use a square wave.
        var (f0, f1, ms, decay, square) = name switch
        {
            "click" => (1800.0, 1800.0, 35.0, 60.0, false),
            "tick" => (2600.0, 2600.0, 22.0, 90.0, false),
            "rise" => (660.0, 1320.0, 180.0, 10.0, false),
            "chime" => (1046.0, 1568.0, 420.0, 6.0, false),
            "low" => (330.0, 220.0, 160.0, 14.0, false),
            _ => (180.0, 180.0, 220.0, 8.0, true)
        };
        // At 44100 Hz, for example, "click" at 35 ms gives 1543 samples.
        var n = (int)(44100 * ms / 1000.0);
        var pcm = new short[n];
        double phase = 0, phase2 = 0;
        for (var i = 0; i < n; i++)
        {
            var t = (double)i / n; // 0..1 through the note
            var freq = f0 + (f1 - f0) * t;
            // The phase is accumulated rather than computed from t, so the pitch glide stays
            // continuous with no clicks.
            phase += 2 * Math.PI * freq / 44100;
            // The second phase runs an octave higher and is heard only in "chime".
            phase2 += 2 * Math.PI * freq * 2 / 44100;
            double v = square ? Math.Sign(Math.Sin(phase)) * 0.5 : Math.Sin(phase) + (name == "chime" ? 0.35 * Math.Sin(phase2) : 0);
            // The attack ramps up over 132.3 samples, about 3 ms; the decay exponent reduces to
            // decay·t·ms/100, so "click" ends at e^-21, which is silent.
            var env = Math.Min(1, i / 132.3) * Math.Exp(-decay * t * ms / 1000 * 10);
            // The 0.6 factor leaves headroom; chime's added octave peaks near 1.35 × 0.6 = 0.81.
            pcm[i] = (short)Math.Clamp(v * env * 0.6 * 32767, -32768, 32767);
        }

        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // This is the 44-byte PCM header: format 1, one channel, 44100 Hz, 88200 bytes per second
        // (44100 × 2), 2-byte blocks and 16 bits, written little-endian by BinaryWriter.
        w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(44100); w.Write(88200); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(n * 2);
        foreach (var x in pcm) w.Write(x);
        return stream.ToArray();
    }

    [SupportedOSPlatform("windows")] [DllImport("winmm.dll", SetLastError = true)]
    static extern bool PlaySound(IntPtr sound, IntPtr module, uint flags);
    [SupportedOSPlatform("windows")] [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    static extern int mciSendString(string command, System.Text.StringBuilder? returnValue, int returnLength, IntPtr callback);

    /// <summary>
    /// SND_ASYNC returns at once, SND_NODEFAULT suppresses the system fallback sound, and
    /// SND_MEMORY makes the first argument point at a wav image in memory.
    /// </summary>
    const uint SND_ASYNC = 1, SND_NODEFAULT = 2, SND_MEMORY = 4;
}
