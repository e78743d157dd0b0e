using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using SherpaOnnx;

namespace Gnosis.Desktop.Voice;

/// <summary>Which words a voice is chosen for</summary>
internal enum VoiceRole
{
    /// <summary>The natural voice — sentences, where the prosody wants context</summary>
    Running,

    /// <summary>The alert voice — a single word, where pitch contours and connected speech have nothing to work on</summary>
    Fragment
}

/// <summary>Reads text aloud in a language's own voice, a word at a time</summary>
/// <remarks>
/// Speech is cached by wav so each word synthesises once, and the result is a file the WebView
/// plays directly
/// </remarks>
[SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable", Justification = "Disposed")]
internal sealed class VoiceService : IDisposable
{
    /// <summary>The point in the voice space a take is spoken from</summary>
    /// <remarks>
    /// A voice is one point on three axes — more or less certain pronunciation, more or less
    /// variation between repetitions, and a faster or slower pace. Inflection is a walk along an
    /// axis; a take is a point
    /// </remarks>
    private readonly record struct Take(float NoiseScale, float NoiseScaleW, float Speed);

    /// <summary>Each take of a word, one shy of its neighbour in every way a voice can be</summary>
    private static readonly Take[] Takes =
    [
        new(0.667f, 0.80f, 1.00f),
        new(0.667f, 1.00f, 0.94f),
        new(0.800f, 0.60f, 1.06f)
    ];

    /// <summary>How many takes there are of each phrase</summary>
    internal const int TakeCount = 3;

    /// <summary>The silence between the pieces of a phrase</summary>
    private const int SwitchPauseMs = 90;

    /// <summary>The longest word that is spoken a beat slower than the sentence around it</summary>
    private const int SpellingChars = 4;

    /// <summary>How much slower</summary>
    private const float SpellingSpeed = 0.5f;

    private readonly string voicesRoot;

    private readonly ConcurrentDictionary<string, OfflineTts> engines = new();
    private readonly string cacheRoot;
    private bool disposed;

    /// <summary>The pieces this voice cuts words and phrases from, best first</summary>
    private readonly Recordings recordings = new([Recordings.UserRoot, Recordings.InstalledRoot]);
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>Creates the service for the given root directories</summary>
    /// <param name="voicesRoot">Where the Piper voices are installed, one folder each</param>
    /// <param name="cacheRoot">Where synthesised words are kept</param>
    internal VoiceService(string voicesRoot, string cacheRoot)
    {
        this.voicesRoot = voicesRoot;
        this.cacheRoot = cacheRoot;
        _ = Directory.CreateDirectory(cacheRoot);
    }

    /// <summary>Where synthesised words are kept, so the server can hand out their URLs</summary>
    internal string CacheRoot => cacheRoot;

    /// <summary>The languages an installed pack covers</summary>
    internal IReadOnlyList<string> InstalledLanguages =>
        [.. VoiceCatalogue.All.Where(voice => voice.IsInstalledIn(voicesRoot)).Select(voice => voice.Language).Distinct()];

    /// <summary>Speaks a phrase from its own pieces and returns the file they were spoken into</summary>
    /// <param name="segments">
    /// The phrase as its runs of one language. A native packaging is one run; an approximation may
    /// interleave the language that has it with the one around it
    /// </param>
    /// <param name="take">Which of the takes to speak</param>
    /// <remarks>
    /// Every piece speaks from the same point in its own voice space, rebuilt from the take as the
    /// language changes
    /// </remarks>
    internal async Task<string> ClipAsync(IReadOnlyList<VoiceSegment> segments, int take,
                                          CancellationToken token)
    {
        List<(VoiceModel Voice, string Text, Recording? Recording)> spoken = Resolve(segments);
        if (spoken.Count == 0)
        {
            throw new ArgumentException("There is no text to read.", nameof(segments));
        }

        // Folds any int onto 0..Takes.Length-1, negatives included: with three takes, -1 gives ((-1 %
        // 3) + 3) % 3 = 2 and 4 gives 1, so callers can step a take counter either way without going
        // out of range.
        int wrapped = ((take % Takes.Length) + Takes.Length) % Takes.Length;
        string fileName = CacheKey(spoken, wrapped);
        string path = Path.Combine(cacheRoot, fileName);
        if (File.Exists(path))
        {
            return fileName;
        }
        // One synthesis at a time across all phrases, so the shared engines are never driven by two
        // calls at once.
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Checked again under the gate, because another call for the same phrase may have written
            // the file while this one waited, and synthesising twice would only redo that work.
            if (File.Exists(path))
            {
                return fileName;
            }
            token.ThrowIfCancellationRequested();
            await Task.Run(() => Synthesise(spoken, wrapped, path), token).ConfigureAwait(false);
            return fileName;
        }
        finally
        {
            _ = gate.Release();
        }
    }

    /// <summary>Works out which voice speaks each run, and keeps the recordings that cover it</summary>
    /// <param name="segments">The phrase</param>
    private List<(VoiceModel Voice, string Text, Recording? Recording)> Resolve(IReadOnlyList<VoiceSegment> segments)
    {
        List<(VoiceModel Voice, string Text, Recording? Recording)> spoken = [];
        foreach (VoiceSegment segment in segments)
        {
            string text = (segment.Text ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                continue;
            }
            // A run with no space is a single word and goes to the fragment voice; anything with a
            // space counts as running speech.
            VoiceRole role = text.Contains(' ')
                ? VoiceRole.Running
                : VoiceRole.Fragment;
            VoiceModel? model = VoiceCatalogue.For(segment.Lang, role);
            if (model is null || !model.IsInstalledIn(voicesRoot))
            {
                // Asked for the alert voice and haven't got it — the running one is used instead
                model = VoiceCatalogue.For(segment.Lang, VoiceRole.Running);
            }
            // After the language's running voice, English is tried as the last voice; a run none of
            // these covers is dropped, and a phrase left empty is refused by ClipAsync.
            if (model is null || !model.IsInstalledIn(voicesRoot))
            {
                model = VoiceCatalogue.For(VoiceCatalogue.FallbackLanguage, VoiceRole.Running);
            }
            if (model is null || !model.IsInstalledIn(voicesRoot))
            {
                // Nothing for this word at all — not even the fall-back
                continue;
            }
            Recording? recorded = recordings.For(text, VoiceCatalogue.Normalise(segment.Lang));
            // Only a synthesised run joins a synthesised run in the same model directory; a recorded
            // piece on either side keeps the runs apart so the recording can be played as it is.
            if (recorded is null && spoken.Count > 0 && spoken[^1].Recording is null && spoken[^1].Voice.Directory == model.Directory)
            {
                // A run that is to be spoken rather than played reads through the same engine as
                // its neighbour, so it runs straight into it. The ones that are played keep their
                // own piece, and take the pause that the stitching puts between pieces with it
                spoken[^1] = (model, spoken[^1].Text + " " + text, null);
            }
            else
            {
                spoken.Add((model, text, recorded));
            }
        }
        return spoken;
    }

    /// <summary>Generates the phrase, one piece followed by its recording or the next, and writes it out</summary>
    /// <param name="segments">The phrase, its voice and its recording per run</param>
    /// <param name="take">Which take, 0..2</param>
    /// <param name="path">Where the wav goes</param>
    /// <remarks>
    /// Runs through every language's own engine in order, but the words that have recordings are
    /// played from their wavs
    /// </remarks>
    private void Synthesise(List<(VoiceModel Voice, string Text, Recording? Recording)> segments, int take, string path)
    {
        Take point = Takes[take];
        List<float[]> pieces = new(segments.Count * 2);
        int rate = 0;
        foreach ((VoiceModel voice, string text, Recording? recording) in segments)
        {
            if (recording is not null)
            {
                // The first piece, played or spoken, fixes the rate of the whole file, and every later
                // piece is resampled to it.
                if (rate == 0)
                {
                    rate = recording.SampleRate;
                }
                float[] clip = recording.SampleRate == rate
                    ? recording.Samples
                    : Resample(recording.Samples, recording.SampleRate, rate);
                if (pieces.Count > 0)
                {
                    // Silence goes between pieces, never before the first; at 22050 Hz it is 22050 *
                    // 90 / 1000 = 1984 samples.
                    pieces.Add(new float[rate * SwitchPauseMs / 1000]);
                }
                pieces.Add(clip);
                continue;
            }
            OfflineTts engine = EngineFor(voice, take);
            // Runs of four characters or fewer are spoken at half the take's pace, so take 1 reads
            // them at 0.94 * 0.5 = 0.47.
            float speed = text.Length <= SpellingChars
                ? point.Speed * SpellingSpeed
                : point.Speed;
            using OfflineTtsGeneratedAudio audio = engine.Generate(text, speed, 0);
            if (rate == 0)
            {
                rate = audio.SampleRate;
            }
            float[] samples = audio.SampleRate == rate
                ? audio.Samples
                : Resample(audio.Samples, audio.SampleRate, rate);
            if (pieces.Count > 0)
            {
                pieces.Add(new float[rate * SwitchPauseMs / 1000]);
            }
            pieces.Add(samples);
        }
        if (rate == 0 || pieces.Count == 0)
        {
            throw new InvalidOperationException("The voice engine produced no audio.");
        }
        string temp = path + ".partial";
        WriteWave(temp, pieces, rate);
        // The wav is written beside its final name and then moved over it, so the early check outside
        // the gate only ever sees a missing file or a whole one, never one still being written.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Changes a clip's rate, for the handful of voices that do not all speak at the same rate</summary>
    /// <param name="samples">The clip</param>
    /// <param name="from">Its rate</param>
    /// <param name="to">The rate it is wanted at</param>
    private static float[] Resample(float[] samples, int from, int to)
    {
        if (from == to || samples.Length == 0)
        {
            return samples;
        }
        // Computed in long so a long clip times a high rate cannot overflow, and kept at least one
        // sample; 16000 samples from 16000 to 22050 Hz give 22050.
        int length = Math.Max((int)((long)samples.Length * to / from), 1);
        float[] result = new float[length];
        // Maps the first and last output samples onto the first and last input ones, so the ends are
        // kept exactly and every sample in between is a straight-line blend of two neighbours.
        double ratio = (double)(samples.Length - 1) / Math.Max(length - 1, 1);
        for (int index = 0; index < length; index++)
        {
            double position = index * ratio;
            int lower = (int)position;
            // Kept inside the clip where the position lands on the final sample.
            int upper = Math.Min(lower + 1, samples.Length - 1);
            float blend = (float)(position - lower);
            result[index] = (samples[lower] * (1 - blend)) + (samples[upper] * blend);
        }
        return result;
    }

    /// <summary>Writes mono 16-bit PCM out at a rate</summary>
    /// <param name="path">Where it goes</param>
    /// <param name="parts">The samples, -1..1</param>
    /// <param name="sampleRate">The rate</param>
    private static void WriteWave(string path, List<float[]> parts, int sampleRate)
    {
        int samples = parts.Sum(part => part.Length);
        using FileStream stream = new(path, FileMode.Create, FileAccess.Write);
        using BinaryWriter writer = new(stream, Encoding.ASCII);
        int data = samples * 2;
        writer.Write("RIFF"u8);
        // The RIFF size is the file length less its first 8 bytes: the 36 bytes of header that follow
        // plus the data.
        writer.Write(36 + data);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        writer.Write((short)1); // PCM
        writer.Write((short)1); // mono
        writer.Write(sampleRate);
        // Byte rate and block align for mono 16-bit: two bytes per sample, one channel.
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(data);
        foreach (float[] part in parts)
        {
            foreach (float value in part)
            {
                // Clamped before scaling so a sample that overshoots saturates rather than wrapping
                // round when cast to short.
                float clamped = Math.Clamp(value, -1, 1);
                writer.Write((short)(clamped * short.MaxValue));
            }
        }
    }

    /// <summary>The engine for a model, built once and shared</summary>
    /// <param name="voice">The model, whose directory is the key</param>
    /// <param name="take">Which take</param>
    private OfflineTts EngineFor(VoiceModel voice, int take) =>
        engines.GetOrAdd($"{voice.Directory}:{take}", _ =>
        {
            Take point = Takes[take];
            OfflineTtsConfig config = new();
            config.Model.Vits.Model = voice.ModelPathIn(voicesRoot);
            config.Model.Vits.Tokens = voice.TokensPathIn(voicesRoot);
            config.Model.Vits.DataDir = VoiceModel.DataDirIn(voicesRoot);
            config.Model.Vits.NoiseScale = point.NoiseScale;
            config.Model.Vits.NoiseScaleW = point.NoiseScaleW;
            // Kept at 1 here because pace is given per call to Generate, where short words are slowed.
            config.Model.Vits.LengthScale = 1f;
            // Half the cores, at least one and at most four; a 16-core machine gets 4 threads.
            config.Model.NumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
            config.Model.Provider = "cpu";
            config.Model.Debug = 0;
            return new OfflineTts(config);
        });

    /// <summary>Which cached file a take of a set of pieces is stored as</summary>
    /// <param name="segments">The pieces, their voices and their recordings</param>
    /// <param name="take">Which take</param>
    private static string CacheKey(List<(VoiceModel Voice, string Text, Recording? Recording)> segments, int take)
    {
        StringBuilder material = new StringBuilder().Append(take);
        foreach ((VoiceModel voice, string text, Recording? recording) in segments)
        {
            // The recording's own stamp rather than the voice, so that a recorded piece and a
            // synthesised one of the same text do not share a file
            _ = material.Append('\u001F').Append(recording?.Stamp ?? voice.Directory).Append('\u001F').Append(text);
        }
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString()));
        // Keeps 32 hex characters, 128 bits of the SHA-256, as the file name; the take is part of the
        // hashed text, so each take of a phrase has its own file.
        return Convert.ToHexString(hash)[..32].ToLowerInvariant() + ".wav";
    }

    /// <summary>Releases the engines</summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        foreach (OfflineTts engine in engines.Values)
        {
            // Clips already written stay in the cache folder; only the engines and the gate are
            // released.
            engine.Dispose();
        }
        engines.Clear();
        gate.Dispose();
    }
}
