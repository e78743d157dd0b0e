/*
 * These tests check voice selection, tag normalisation, the clip cache, recordings and wave
 * decoding. VoicesWith builds a reduced voices root so that a test controls which models exist.
 * Clip makes a new VoiceService for each call, so only the cache folder carries state from one
 * call to the next. WriteWave produces 16-bit mono PCM files that the Recordings and ReadMono
 * tests read back.
 */
using Gnosis.Desktop.Voice;

namespace Gnosis.Tests;

public class VoiceTests
{
    private static readonly string Voices = RenderPackTests.Voices;

    /// <summary>A voices root holding only the named voices, beside the shared espeak-ng-data.</summary>
    private static string VoicesWith(params string[] directories)
    {
        string root = RenderPackTests.TempDir();
        foreach (string source in Directory.GetFiles(Voices, "*", SearchOption.AllDirectories))
        {
            // The added one skips the path separator after the root.
            string relative = source.Substring(Voices.Length + 1);
            if (!relative.StartsWith("espeak-ng-data") && !directories.Any(relative.StartsWith)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, relative))!);
            File.Copy(source, Path.Combine(root, relative));
        }
        return root;
    }

    /// <summary>
    /// The service is disposed after each clip, so repeated calls test the files on disk and not
    /// anything held in memory.
    /// </summary>
    private static string Clip(string voicesRoot, string cacheRoot, int take, params VoiceSegment[] segments)
    {
        using var service = new VoiceService(voicesRoot, cacheRoot);
        return service.ClipAsync(segments, take, CancellationToken.None).GetAwaiter().GetResult();
    }

    [Theory]
    [InlineData("nl", true, "nl_NL-pim-medium")]
    [InlineData("nl_NL", false, "nl_NL-ronnie-medium")]
    [InlineData("fr-FR", true, "en_GB-alba-medium")]
    [InlineData(null, false, "en_GB-alba-medium")]
    public void CataloguePicksTheLanguageAndRoleThenFallsBack(string? tag, bool fragment, string directory)
    {
        Assert.Equal(directory, VoiceCatalogue.For(tag!, fragment ? VoiceRole.Fragment : VoiceRole.Running)?.Directory);
    }

    [Fact]
    public void NormaliseKeepsTheLowerCasedPrimarySubtag()
    {
        // The input is trimmed, cut at the first hyphen and lower-cased; blank input gives "en".
        Assert.Equal("nl", VoiceCatalogue.Normalise(" NL-nl"));
        Assert.Equal("en", VoiceCatalogue.Normalise("en_GB"));
        Assert.Equal("en", VoiceCatalogue.Normalise("  "));
    }

    [Fact]
    public void ServiceFallsBackToTheRunningVoiceThenToEnglish()
    {
        // The clip's name hashes the voice that spoke, so each fall-back names another file.
        string cache = RenderPackTests.TempDir();
        var word = new VoiceSegment("water", "nl");
        // The three voice sets give, in turn, the Dutch fragment voice, only the Dutch running
        // voice, and only English.
        string fragment = Clip(VoicesWith("nl_NL-pim-medium", "en_GB-alba-medium"), cache, 0, word);
        string running = Clip(VoicesWith("nl_NL-ronnie-medium", "en_GB-alba-medium"), cache, 0, word);
        string english = Clip(VoicesWith("en_GB-alba-medium"), cache, 0, word);

        // With every voice present, the Dutch fragment voice must be the one chosen.
        Assert.Equal(fragment, Clip(Voices, cache, 0, word));
        Assert.Equal(3, new[] { fragment, running, english }.Distinct().Count());
        // With no English voice to fall back to, French text gives the same ArgumentException as
        // blank text.
        var refused = Assert.Throws<ArgumentException>(() => Clip(VoicesWith("nl_NL-ronnie-medium"), cache, 0, new VoiceSegment("hello", "fr")));
        Assert.StartsWith("There is no text to read.", refused.Message);
    }

    [Fact]
    public void RefusesAPhraseWithNoText()
    {
        // Every segment is blank or empty, so nothing is left to speak.
        var refused = Assert.Throws<ArgumentException>(() => Clip(Voices, RenderPackTests.TempDir(), 0, new VoiceSegment("  ", "en"), new VoiceSegment("", "nl")));
        Assert.StartsWith("There is no text to read.", refused.Message);
    }

    [Fact]
    public void CacheKeepsOneFilePerPhraseAndTake()
    {
        string cache = RenderPackTests.TempDir();
        var phrase = new VoiceSegment("Mixing colours of light", "en");
        string first = Clip(Voices, cache, 0, phrase);
        // An unchanged write time shows that the second call reused the cached file without
        // writing it again.
        DateTime written = File.GetLastWriteTimeUtc(Path.Combine(cache, first));

        Assert.Equal(first, Clip(Voices, cache, 0, phrase));
        Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(cache, first)));
        // The assertions require take 3 to name the same file as take 0, and take -1 the same as
        // take 2, so takes wrap around a cycle of three.
        Assert.Equal(first, Clip(Voices, cache, 3, phrase));
        Assert.NotEqual(first, Clip(Voices, cache, 1, phrase));
        Assert.Equal(Clip(Voices, cache, 2, phrase), Clip(Voices, cache, -1, phrase));
    }

    [Theory]
    [InlineData("Hyphens join words.", "hyphens-join-words")]
    [InlineData("Don't go!", "dont-go")]
    [InlineData("(\"a  b\")", "a--b")]
    [InlineData("?!", "")]
    public void KeyNamesThePhraseFile(string text, string key) => Assert.Equal(key, Recordings.Key(text));

    [Fact]
    public void RecordingComesFromTheFirstRootThatHoldsOne()
    {
        string user = RenderPackTests.TempDir(), installed = RenderPackTests.TempDir();
        // The user's "rood" recording has no samples, and the assertion below requires the
        // installed two-sample file to be used instead.
        WriteWave(Path.Combine(user, "nl", "rood.wav"), 16000, []);
        WriteWave(Path.Combine(installed, "nl", "rood.wav"), 16000, [1000, -1000]);
        WriteWave(Path.Combine(user, "nl", "blauw.wav"), 8000, [2000]);
        WriteWave(Path.Combine(installed, "nl", "blauw.wav"), 16000, [1000, -1000]);
        var recordings = new Recordings(user, installed);

        // "Rood!" must give the same key as "rood", and the user's 8000 Hz "blauw" must win over
        // the installed one.
        Assert.Equal(2, recordings.For("Rood!", "nl")?.Samples.Length);
        Assert.Equal(8000, recordings.For("blauw", "nl")?.SampleRate);
        Assert.Null(recordings.For("blauw", "en"));
    }

    [Fact]
    public void InstalledRecordingIsPlayedInPlaceOfSynthesis()
    {
        // The file is written into the real installed root, so the finally block deletes it to
        // keep other tests unaffected.
        string recording = Path.Combine(Recordings.InstalledRoot, "nl", "fotosynthese.wav");
        // Divided by 32768, these samples give 0.5, -0.5 and 0.25, which the assertion checks
        // after rounding to three decimals.
        WriteWave(recording, 16000, [16384, -16384, 8192]);
        try
        {
            string cache = RenderPackTests.TempDir();
            string clip = Clip(Voices, cache, 0, new VoiceSegment("Fotosynthese.", "nl-NL"));
            var (samples, rate) = WaveFile.ReadMono(Path.Combine(cache, clip));
            Assert.Equal(16000, rate);
            Assert.Equal(new[] { 0.5f, -0.5f, 0.25f }, samples.Select(sample => (float)Math.Round(sample, 3)));
        }
        finally
        {
            File.Delete(recording);
        }
    }

    [Theory]
    // 8-bit unsigned, after an odd-sized chunk and its pad byte
    [InlineData(1, 8, 1, "4c495354 03000000 616263 00 64617461 02000000 c040", new[] { 0.5f, -0.5f })]
    // 24-bit stereo, averaged
    [InlineData(1, 24, 2, "64617461 06000000 000040 0000c0", new[] { 0f })]
    // 32-bit float
    [InlineData(3, 32, 1, "64617461 04000000 0000c03e", new[] { 0.375f })]
    // 32-bit integer
    [InlineData(1, 32, 1, "64617461 04000000 00000040", new[] { 0.5f })]
    public void ReadMonoDecodesTheCommonLayouts(short format, short bits, short channels, string chunks, float[] expected)
    {
        string path = Path.Combine(RenderPackTests.TempDir(), "layout.wav");
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write("RIFF"u8);
            // A RIFF size of -1 means the reader must not rely on that field.
            writer.Write(-1);
            writer.Write("WAVEfmt "u8);
            // An extended fmt chunk: two extra bytes to skip.
            writer.Write(18);
            writer.Write(format);
            writer.Write(channels);
            writer.Write(44100);
            // A byte rate and block align of zero mean the reader must take the layout from the
            // format, channels and bits fields.
            writer.Write(0);
            writer.Write((short)0);
            writer.Write(bits);
            writer.Write((short)0);
            string hex = chunks.Replace(" ", "");
            for (int i = 0; i < hex.Length; i += 2) writer.Write(Convert.ToByte(hex.Substring(i, 2), 16));
        }

        var (samples, rate) = WaveFile.ReadMono(path);
        Assert.Equal(44100, rate);
        Assert.Equal(expected, samples);
    }

    internal static void WriteWave(string path, int rate, short[] samples)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        // For this 44-byte header, the RIFF size is 36 plus the data bytes, at two bytes per
        // 16-bit sample.
        writer.Write(36 + samples.Length * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        // For 16-bit mono, the byte rate is the rate times 2 and the block align is 2.
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples.Length * 2);
        foreach (short sample in samples) writer.Write(sample);
    }
}
