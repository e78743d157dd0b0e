using System.Text;

namespace Gnosis.Desktop.Voice;

/// <summary>
/// A pre-recorded phrase as mono float samples, plus a stamp of the file's size
/// and last write time.
/// </summary>
internal sealed record Recording(float[] Samples, int SampleRate, string Stamp);

/// <summary>
/// Recorded clips of phrases the voice speaks. They live in the folders handed
/// to the constructor, searched in the order given (typically the user's own
/// recordings first, then whatever ships with the app), under
/// <c>{language}/{key}.wav</c>.
///
/// <b>Optional by construction:</b> with no recording for a phrase the voice
/// synthesises it as before, so everything here is plain enrichment. <b>Adding
/// one needs no rebuild:</b> drop the file in
/// <c>%LOCALAPPDATA%\Gnosis\Recordings\{language}\{key}.wav</c>.
/// </summary>
internal sealed class Recordings
{
    private readonly string[] roots;
    private readonly Dictionary<string, Recording?> cache = new(StringComparer.Ordinal);

    internal Recordings(params string[] roots) => this.roots = roots;

    /// <summary>Recordings the user has added (or replaced).</summary>
    internal static string UserRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gnosis", "Recordings");

    /// <summary>Recordings that shipped with this build of the app.</summary>
    internal static string InstalledRoot => Path.Combine(AppContext.BaseDirectory, "recordings");

    /// <summary>The recording for a phrase in a language from the first root that holds a
    /// readable, non-empty one; null when there is none and the voice must synthesise.
    /// The result is cached per language and phrase.</summary>
    internal Recording? For(string text, string language)
    {
        var key = Key(text);
        // Text made only of punctuation or spaces has no file name, so it always synthesises.
        if (key.Length == 0) return null;
        var slot = $"{language}/{key}";
        // Same phrase text in two languages gets two slots, since the language leads the key.
        if (cache.TryGetValue(slot, out var hit)) return hit;
        Recording? found = null;
        foreach (var root in roots)
        {
            var path = Path.Combine(root, language, $"{key}.wav");
            if (!File.Exists(path)) continue;
            try
            {
                var info = new FileInfo(path);
                var (samples, sampleRate) = WaveFile.ReadMono(path);
                // An empty clip is no recording; try the next root.
                if (samples.Length == 0) continue;
                // The stamp changes whenever the file is rewritten, so anything keyed on it sees a
                // replaced recording as new.
                found = new Recording(samples, sampleRate, $"{info.Length}:{info.LastWriteTimeUtc.Ticks}");
                break;
            }
            catch (Exception) { /* unreadable this time; try the next root */ }
        }
        // A miss is cached as null too, so a recording added after the first lookup of a phrase is
        // not picked up until a new Recordings is built.
        return cache[slot] = found;
    }

    /// <summary>The file a phrase is saved as: punctuation away, words joined by
    /// hyphens, letters lower-cased ("Hyphens join words." → "hyphens-join-words").</summary>
    internal static string Key(string text)
    {
        // Only leading and trailing punctuation goes here; inner punctuation is dropped below, so
        // "Don't go!" becomes "dont-go".
        var trimmed = (text ?? string.Empty)
            .Trim()
            .Trim('.', ',', ';', ':', '!', '?', '"', '\'', '(', ')')
            .Trim();
        var sb = new StringBuilder(trimmed.Length);
        var lower = trimmed.ToLowerInvariant();
        foreach (var c in lower)
        {
            // Every space or hyphen becomes its own hyphen, so "a  b" gives "a--b"; runs are not
            // collapsed.
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (c == ' ' || c == '-') sb.Append('-');
        }
        // Trimming hyphens here also covers spaces that sat inside the outer quotes or brackets.
        return sb.ToString().Trim('-');
    }
}

/// <summary>The small slice of WAVE reading the voice needs: walk the RIFF chunks,
/// take the <c>fmt</c> and <c>data</c> chunks, return mono float samples.
/// 16-bit PCM in practice; the other common layouts work too.</summary>
internal static class WaveFile
{
    internal static (float[] Samples, int SampleRate) ReadMono(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
        using var reader = new BinaryReader(stream);
        if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a RIFF file.");
        reader.ReadInt32(); // overall size — lies for files written while streaming
        if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file.");

        short format = 1, bits = 16, channels = 1;
        int sampleRate = 44100;
        var data = Array.Empty<float>();
        // Stops once fewer than the 8 bytes of a chunk header remain; a trailing fragment is
        // ignored.
        while (stream.Position + 8 <= stream.Length)
        {
            var kind = new string(reader.ReadChars(4));
            var size = reader.ReadInt32();
            // A negative or overlong size, as streaming writers leave it, is clamped to the rest
            // of the file.
            if (size < 0 || stream.Position + size > stream.Length) size = (int)(stream.Length - stream.Position);
            if (kind == "fmt ")
            {
                format = reader.ReadInt16();
                channels = reader.ReadInt16();
                sampleRate = reader.ReadInt32();
                reader.ReadInt32(); // byte rate
                reader.ReadInt16(); // block align
                bits = reader.ReadInt16();
                // Extended fmt chunks carry extra bytes after the first 16; skip them to reach the
                // next chunk.
                if (size > 16) stream.Position += size - 16;
            }
            else if (kind == "data")
            {
                data = Decode(reader.ReadBytes(size), format, bits, channels);
            }
            else
            {
                stream.Position += size;
            }
            // A chunk of odd size is followed by one pad byte before the next header.
            if (size % 2 == 1 && stream.Position < stream.Length) stream.Position += 1; // chunks are word-aligned
        }
        // With no data chunk the samples stay empty, which the caller reads as no recording.
        return (data, sampleRate);
    }

    /// <summary>Any integer depth, or IEEE float, into frames of mono float samples.</summary>
    private static float[] Decode(byte[] bytes, short format, short bits, short channels)
    {
        // A bit depth below 8 still steps at least one byte; a zero channel count would give zero
        // frames.
        var bytesPerSample = Math.Max(bits / 8, 1);
        var frames = bytes.Length / Math.Max(bytesPerSample * channels, 1);
        var output = new float[frames];
        for (var frame = 0; frame < frames; frame++)
        {
            double sum = 0;
            for (var ch = 0; ch < channels; ch++)
            {
                var at = (frame * channels + ch) * bytesPerSample;
                sum += (format, bits) switch
                {
                    (3, 32) => BitConverter.ToSingle(bytes, at),
                    (_, 16) => BitConverter.ToInt16(bytes, at) / 32768.0,
                    (_, 24) => ((bytes[at + 2] << 24 | bytes[at + 1] << 16 | bytes[at] << 8) >> 8) / 8388608.0,
                    (_, 32) => BitConverter.ToInt32(bytes, at) / 2147483648.0,
                    (_, 8) => (bytes[at] - 128) / 128.0,
                    _ => 0.0,
                };
            }
            // Channels are averaged, so a stereo pair of 0.5 and -0.5 gives 0.
            output[frame] = (float)(sum / channels);
        }
        return output;
    }
}
