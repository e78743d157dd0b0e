/*
 * These tests run the batch renderer through RenderPack.Run with command-line arguments. Success
 * must give exit code 0, one wave file per usable item and a render log. Each unusable set of
 * arguments must give exit code 1 and an ERROR line in the log. The class also holds the voices
 * path and the temporary-folder helper that the other test classes use.
 */
using Gnosis.Desktop;
using Gnosis.Desktop.Voice;

namespace Gnosis.Tests;

public class RenderPackTests
{
    internal static readonly string Voices = Path.Combine(AppContext.BaseDirectory, "voices");

    /// <summary>
    /// Each call creates a new folder named with a fresh GUID under the system temp path, so tests
    /// never share output; the folders are not deleted.
    /// </summary>
    internal static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gnosis-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void RendersEveryItemToAWaveAndLogsTheRun()
    {
        string dir = TempDir();
        string manifest = Path.Combine(dir, "items.json");
        // The five items cover a plain English line, a regional Dutch tag, two languages in one
        // item, French, which has no voice of its own, and an empty key.
        File.WriteAllText(manifest, """
            [{"key": "greeting", "segments": [{"text": "Hello there, young scientist.", "lang": "en"}]},
             {"key": "water", "segments": [{"text": "water", "lang": "nl-NL"}]},
             {"key": "mixed", "segments": [{"text": "The Dutch word", "lang": "en"}, {"text": "appel", "lang": "nl"}]},
             {"key": "french", "segments": [{"text": "Bonjour tout le monde", "lang": "fr"}]},
             {"key": "", "segments": [{"text": "nothing", "lang": "en"}]}]
            """);
        string outDir = Path.Combine(dir, "out");

        // The arguments are the flag, the manifest, the output folder and a voices folder given
        // with --voices.
        Assert.Equal(0, RenderPack.Run(["--render-pack", manifest, outDir, "--voices", Voices]));

        foreach (string key in new[] { "greeting", "water", "mixed", "french" })
        {
            var (samples, rate) = WaveFile.ReadMono(Path.Combine(outDir, key + ".wav"));
            // All four files, including the mixed item, must come out at 22050 Hz, and at least
            // one sample above 0.1 shows that the file is not silent.
            Assert.Equal(22050, rate);
            Assert.Contains(samples, sample => Math.Abs(sample) > 0.1f);
        }
        string log = File.ReadAllText(Path.Combine(outDir, "render-log.txt"));
        Assert.Contains("languages: en, nl", log);
        Assert.Contains("SKIP  : nothing to say", log);
        // The empty-key item is logged as SKIP and also counted as the one failure.
        Assert.Contains("rendered 4 of 5, 1 failed", log);
    }

    [Fact]
    public void RefusesWhatCannotBeRenderedWithExitOneAndAnErrorLine()
    {
        string dir = TempDir();
        string manifest = Path.Combine(dir, "items.json");
        File.WriteAllText(manifest, """[{"key": "a", "segments": [{"text": "Hi", "lang": "en"}]}]""");
        File.WriteAllText(Path.Combine(dir, "empty.json"), "[]");
        string noModels = Directory.CreateDirectory(Path.Combine(dir, "no-models")).FullName;

        // No output folder is given here, so only the exit code is checked; the later cases each
        // get their own folder for a log.
        Assert.Equal(1, RenderPack.Run(["--render-pack", manifest]));
        Assert.Equal(1, RenderPack.Run(["--render-pack", Path.Combine(dir, "missing.json"), Path.Combine(dir, "a"), "--voices", Voices]));
        Assert.Equal(1, RenderPack.Run(["--render-pack", manifest, Path.Combine(dir, "b"), "--voices", Path.Combine(dir, "missing")]));
        Assert.Equal(1, RenderPack.Run(["--render-pack", Path.Combine(dir, "empty.json"), Path.Combine(dir, "c"), "--voices", Voices]));
        // An existing voices folder with no models fails later than a missing folder, so this log
        // is checked with Contains instead of StartsWith.
        Assert.Equal(1, RenderPack.Run(["--render-pack", manifest, Path.Combine(dir, "d"), "--voices", noModels]));

        Assert.StartsWith("ERROR no manifest at", File.ReadAllText(Path.Combine(dir, "a", "render-log.txt")));
        Assert.StartsWith("ERROR no voices at", File.ReadAllText(Path.Combine(dir, "b", "render-log.txt")));
        Assert.StartsWith("ERROR the manifest lists nothing", File.ReadAllText(Path.Combine(dir, "c", "render-log.txt")));
        Assert.Contains("ERROR no usable voice model", File.ReadAllText(Path.Combine(dir, "d", "render-log.txt")));
    }
}
