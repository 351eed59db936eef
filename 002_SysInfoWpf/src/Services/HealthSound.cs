using System.Collections.Concurrent;
using System.IO;

namespace SysInfoWpf.Services;

/// <summary>
/// Sounds of the reminder cards. A sound id is a built-in tone's name ("Bell"), an uploaded
/// sound's name in SoundLibrary, "none" (silent), or null/empty for the caller's default tone.
/// Built-in tones are synthesized as short PCM WAVs; playback uses System.Media.SoundPlayer.
/// </summary>
public static class HealthSound
{
    public enum Tone { Bell, Chime, Water, Soft, Alert }

    /// <summary>The built-in tones with their Vietnamese and English names.</summary>
    public static readonly IReadOnlyList<(Tone Id, string Label, string En)> Builtins =
    [
        (Tone.Bell, "Chuông", "Bell"),
        (Tone.Chime, "Chuông gió", "Chime"),
        (Tone.Water, "Tiếng rót nước", "Pouring water"),
        (Tone.Soft, "Nhẹ nhàng", "Soft"),
        (Tone.Alert, "Báo gấp", "Alert"),
    ];

    public static string ToneId(Tone t) => t.ToString();
    /// <summary>Uploaded sounds are kept by name, so the name is the id.</summary>
    public static string FileId(string name) => name;

    /// <summary>The uploaded sounds, newest first.</summary>
    public static IReadOnlyList<SoundLibrary.Entry> CustomSounds => SoundLibrary.Sorted();

    public static Tone ToneFor(HealthKind k) => k switch
    {
        HealthKind.Water => Tone.Water,
        HealthKind.Eyes or HealthKind.Breathe or HealthKind.Bedtime => Tone.Soft,
        HealthKind.Stretch or HealthKind.Posture => Tone.Chime,
        _ => Tone.Bell,
    };

    /// <summary>Date reminders: the tone follows the card's icon (anniversary candle, birthday cake...).</summary>
    public static Tone ToneForIcon(string? icon) => icon switch
    {
        "🕯" or "🕯️" => Tone.Soft,
        "🎂" or "💞" => Tone.Chime,
        _ => Tone.Bell,
    };

    /// <summary>The sound id chosen for a built-in kind; null (the kind's tone) for Custom or when unset.</summary>
    public static string? IdFor(HealthKind k, HealthSettings? s) =>
        k == HealthKind.Custom ? null : s?.Items?.FirstOrDefault(i => i.Kind == k)?.Sound;

    static readonly ConcurrentDictionary<Tone, byte[]> _tones = new();
    static readonly ConcurrentDictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);
    static System.Media.SoundPlayer? _player;

    /// <summary>Builds the tones in the background so the first card plays without delay.</summary>
    public static void Warm() => Task.Run(() =>
    {
        try { foreach (var b in Builtins) ToneWav(b.Id); }
        catch (Exception ex) { Diag.Silent("HealthSound.Warm", ex); }
    });

    /// <summary>Drops a deleted upload from the cache.</summary>
    public static void Forget(string name) => _files.TryRemove(name, out _);

    public static void Play(Tone t) => PlayBytes(ToneWav(t));

    public static void Preview(string? id, Tone def) => PlayId(id, def);

    /// <summary>Plays a sound id; a missing upload falls back to def, "none" plays nothing.</summary>
    public static void PlayId(string? id, Tone def)
    {
        try
        {
            if (id == "none") return;
            if (string.IsNullOrEmpty(id)) { Play(def); return; }
            if (Enum.TryParse(id, out Tone t) && Enum.IsDefined(t)) { Play(t); return; }
            var data = _files.TryGetValue(id, out var c) ? c : SoundLibrary.Load(id);
            if (data == null || ReadWav(data) == null) { Play(def); return; }
            _files[id] = data;
            PlayBytes(data);
        }
        catch (Exception ex) { Diag.Silent("HealthSound.PlayId", ex); }
    }

    internal static void PlayBytes(byte[] wav)
    {
        try
        {
            // One player: a new sound stops the one still playing.
            _player?.Stop();
            _player = new System.Media.SoundPlayer(new MemoryStream(wav));
            _player.Play();
        }
        catch (Exception ex) { Diag.Silent("HealthSound.Play", ex); }
    }

    /// <summary>Format of a PCM WAV.</summary>
    public sealed record WavInfo(int SampleRate, int Channels, int Bits, int DataOffset, int DataLength)
    {
        public double Seconds => SampleRate <= 0 || Channels <= 0 || Bits <= 0 ? 0
            : DataLength / (double)(SampleRate * Channels * (Bits / 8));
    }

    /// <summary>Reads a RIFF/WAVE PCM header; null when the bytes are not a PCM WAV.</summary>
    public static WavInfo? ReadWav(byte[] data)
    {
        if (data == null || data.Length < 12) return null;
        if (System.Text.Encoding.ASCII.GetString(data, 0, 4) != "RIFF" ||
            System.Text.Encoding.ASCII.GetString(data, 8, 4) != "WAVE") return null;
        int rate = 0, ch = 0, bits = 0; bool fmt = false;
        int p = 12;
        while (p + 8 <= data.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(data, p, 4);
            int len = BitConverter.ToInt32(data, p + 4);
            if (len < 0) return null;
            int body = p + 8;
            if (id == "fmt " && len >= 16 && body + 16 <= data.Length)
            {
                if (BitConverter.ToInt16(data, body) != 1) return null; // PCM only
                ch = BitConverter.ToInt16(data, body + 2);
                rate = BitConverter.ToInt32(data, body + 4);
                bits = BitConverter.ToInt16(data, body + 14);
                fmt = true;
            }
            else if (id == "data")
            {
                if (!fmt || ch <= 0 || rate <= 0 || bits <= 0) return null;
                return new WavInfo(rate, ch, bits, body, Math.Min(len, data.Length - body));
            }
            p = body + len + (len & 1);
        }
        return null;
    }

    /// <summary>Longest part of an uploaded sound that is kept (SoundTrimWindow), in seconds.</summary>
    public const double MaxTrimSeconds = 30;

    /// <summary>
    /// The part of a PCM WAV from start for length seconds (length capped at MaxTrimSeconds, the part
    /// cut at the end of the sound, both on whole sample frames), as a new PCM WAV; null when the
    /// bytes are not a PCM WAV or the part is empty.
    /// </summary>
    public static byte[]? CutWav(byte[] wav, double start, double length)
    {
        var info = HealthSound.ReadWav(wav);
        if (info == null) return null;
        int frame = info.Channels * (info.Bits / 8);
        if (frame <= 0) return null;
        long frames = info.DataLength / frame;
        long from = Math.Clamp((long)(Math.Max(0, start) * info.SampleRate), 0, frames);
        long count = Math.Clamp((long)(Math.Min(MaxTrimSeconds, Math.Max(0, length)) * info.SampleRate), 0, frames - from);
        if (count <= 0) return null;
        int bytes = (int)(count * frame);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + bytes); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)info.Channels); w.Write(info.SampleRate);
        w.Write(info.SampleRate * frame); w.Write((short)frame); w.Write((short)info.Bits);
        w.Write("data"u8); w.Write(bytes);
        w.Write(wav, info.DataOffset + (int)(from * frame), bytes);
        w.Flush();
        return ms.ToArray();
    }

    static byte[] ToneWav(Tone t) => _tones.GetOrAdd(t, Synth);

    // Notes (Hz, start s, length s) of each tone, as decaying sines.
    static byte[] Synth(Tone t)
    {
        (double f, double at, double len)[] notes = t switch
        {
            Tone.Chime => [(1318.5, 0, 0.9), (1046.5, 0.18, 0.9), (784, 0.36, 1.1)],
            Tone.Water => [(600, 0, 0.12), (700, 0.1, 0.12), (820, 0.2, 0.12), (950, 0.3, 0.14), (1100, 0.42, 0.2)],
            Tone.Soft => [(523.3, 0, 1.2), (659.3, 0.25, 1.2)],
            Tone.Alert => [(988, 0, 0.15), (988, 0.22, 0.15), (988, 0.44, 0.15)],
            _ => [(880, 0, 1.4), (1760, 0, 0.8)],
        };
        const int rate = 22050;
        double total = notes.Max(n => n.at + n.len);
        int count = (int)(total * rate);
        var pcm = new double[count];
        foreach (var (f, at, len) in notes)
        {
            int s0 = (int)(at * rate), n = (int)(len * rate);
            for (int i = 0; i < n && s0 + i < count; i++)
            {
                double x = i / (double)rate;
                double env = Math.Min(1, i / 200.0) * Math.Exp(-4.0 * x / len);
                pcm[s0 + i] += 0.3 * env * Math.Sin(2 * Math.PI * f * x);
            }
        }
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + count * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(count * 2);
        foreach (var v in pcm) w.Write((short)(Math.Clamp(v, -1, 1) * short.MaxValue));
        w.Flush();
        return ms.ToArray();
    }
}
