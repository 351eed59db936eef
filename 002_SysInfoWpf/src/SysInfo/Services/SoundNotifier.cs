/*
 * Synthesises a short rising four-note chime into an in-memory 16-bit mono WAV and plays it on a
 * thread-pool thread. BuildChimeWav mixes decaying sine notes, tapers the tail, peak-normalises
 * the mix, and writes the samples after WriteWavHeader. The Lazy field runs it once and shares the
 * bytes across calls. PlayCompletionChimeAsync holds a one-slot semaphore for the whole playback,
 * so concurrent calls play one after another, and falls back to the system asterisk sound if WAV
 * playback throws.
 */
using System;
using System.IO;
using System.Media;
using System.Threading;
using System.Threading.Tasks;

namespace SysInfo.Services;

public static class SoundNotifier
{
    private const int SampleRate = 44100;
    private const short BitsPerSample = 16;
    private const short Channels = 1;

    /// <summary>
    /// The fourth note starts at round(3 × 0.18 × 44100) = 23814 samples.
    /// </summary>
    private const double NoteSpacingSec = 0.18;

    /// <summary>
    /// Fixed buffer of round(2.7 × 44100) = 119070 samples; every note rings until this end.
    /// </summary>
    private const double TotalDurationSec = 2.7;

    private static readonly double[] NoteFrequencies =
    {
        523.25,
        659.25,
        783.99,
        1046.50,
    };

    private const double AttackSec = 0.03;       // 30 ms — fast enough to register as a chime
    private const double DecayTauSec = 0.6;      // each note rings to ~5% by ~1.8 s
    private const double FinalFadeOutSec = 0.08; // 80 ms taper so the last note doesn't hard-stop

    private const double NoteGain = 1.0;         // raw additive sines, peak-normalised after mixing
    private const double PeakLevel = 0.55;

    /// <summary>
    /// ExecutionAndPublication lets one thread build the array while other threads wait for that
    /// same array.
    /// </summary>
    private static readonly Lazy<byte[]> WavBytes =
        new(BuildChimeWav, LazyThreadSafetyMode.ExecutionAndPublication);

    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static Task PlayCompletionChimeAsync()
        => Task.Run(async () =>
        {
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var bytes = WavBytes.Value;
                using var stream = new MemoryStream(bytes, writable: false);
                using var player = new SoundPlayer(stream);
                // Both calls block this pool thread, so the gate stays held until the sound ends.
                player.Load();
                player.PlaySync();
            }
            catch (Exception)
            {
                try
                {
                    SystemSounds.Asterisk.Play();
                }
                catch (Exception ex0) { SysInfoWpf.Services.Diag.Silent("SoundNotifier.Catch", ex0); }
            }
            finally
            {
                // Released in finally so a failed playback cannot leave later callers waiting.
                Gate.Release();
            }
        });

    private static byte[] BuildChimeWav()
    {
        int totalSamples = (int)Math.Round(TotalDurationSec * SampleRate);
        var mix = new double[totalSamples];

        for (int n = 0; n < NoteFrequencies.Length; n++)
        {
            double f = NoteFrequencies[n];
            int noteStart = (int)Math.Round(n * NoteSpacingSec * SampleRate);
            double omega = 2 * Math.PI * f / SampleRate;

            for (int i = noteStart; i < totalSamples; i++)
            {
                double localT = (i - noteStart) / (double)SampleRate;
                // Linear attack ramp keeps the on-set click below the audible threshold
                double k = localT < AttackSec ? localT / AttackSec : 1.0;
                // At localT = 0.015 s, k = 0.5 and env = 0.5 × e^(-0.025) ≈ 0.49.
                double env = k * Math.Exp(-localT / DecayTauSec);
                double s = NoteGain * env * Math.Sin(omega * (i - noteStart));
                // Overlapping notes add, so the sum can exceed 1 before normalisation.
                mix[i] += s;
            }
        }

        // Final 80 ms taper so the chimes don't end on a hard sample-return-to-zero
        {
            int fadeOutSamples = (int)Math.Round(FinalFadeOutSec * SampleRate);
            for (int i = 0; i < fadeOutSamples && i < totalSamples; i++)
            {
                int idx = totalSamples - 1 - i;
                // k is 0 at the very last sample and rises over 3528 samples; at i = 1764 that
                // sample is halved.
                double k = i / (double)fadeOutSamples;
                mix[idx] *= k;
            }
        }

        double peak = 0;
        for (int i = 0; i < totalSamples; i++)
        {
            double a = Math.Abs(mix[i]);
            if (a > peak) peak = a;
        }
        // Scales the loudest sample to 0.55; a near-silent mix gets scale 0 instead of a huge
        // gain.
        double scale = peak > 1e-9 ? PeakLevel / peak : 0.0;

        // 119070 × 2 = 238140 bytes, plus the 44-byte header.
        int dataBytes = totalSamples * 2; // 16-bit PCM, 1 channel
        using var ms = new MemoryStream(capacity: 44 + dataBytes);
        using var bw = new BinaryWriter(ms);

        WriteWavHeader(bw, dataBytes);
        for (int i = 0; i < totalSamples; i++)
        {
            double v = mix[i] * scale;
            if (v > 1.0) v = 1.0; else if (v < -1.0) v = -1.0;
            // A sample at 0.55 becomes round(0.55 × 32767) = 18022.
            short sample = (short)Math.Round(v * short.MaxValue);
            bw.Write(sample);
        }
        bw.Flush();
        return ms.ToArray();
    }

    private static void WriteWavHeader(BinaryWriter bw, int dataBytes)
    {
        // 44100 × 1 × 2 = 88200 bytes per second; each frame is 2 bytes.
        const int byteRate = SampleRate * Channels * (BitsPerSample / 8);
        const short blockAlign = Channels * (BitsPerSample / 8);

        bw.Write(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
        // Counts everything after this field: the remaining 36 header bytes plus the sample data.
        bw.Write(36 + dataBytes);
        bw.Write(new byte[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E' });
        bw.Write(new byte[] { (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
        bw.Write(16);
        bw.Write((short)1);
        bw.Write(Channels);
        bw.Write(SampleRate);
        bw.Write(byteRate);
        bw.Write(blockAlign);
        bw.Write(BitsPerSample);
        bw.Write(new byte[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
        bw.Write(dataBytes);
    }
}
