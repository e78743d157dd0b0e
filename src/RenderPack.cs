/*
 * Renders a JSON manifest of phrases to WAV files from the command line. Each item has a key and
 * segments of text with an optional language. Each item is voiced by VoiceService into a clip
 * cache inside the output folder, and the clip is then copied to "<key>.wav". Progress, skips and
 * errors collect in a log written to render-log.txt in the output folder. The exit code is 1 for
 * usage or setup errors, or when nothing rendered.
 */
using System.Text.Json;
using Gnosis.Desktop.Voice;

namespace Gnosis.Desktop;

/// <summary>Voices a list of phrases with the shipping voice and writes them out,
/// one WAV per item, using the same voice service the application uses.
/// </summary>
internal static class RenderPack
{
    /// <summary>
    /// Property names match case-insensitively, so a manifest looks like
    /// [{"key":"intro","segments":[{"text":"Hello","lang":"en"}]}].
    /// </summary>
    private sealed record Item(string Key, Segment[] Segments);

    private sealed record Segment(string Text, string? Lang);

    internal static int Run(string[] args)
    {
        // args[0] is the mode flag, so the manifest and output folder make three arguments. The
        // output folder is unknown here, so no log is written.
        if (args.Length < 3)
        {
            return Fail(null, "usage: Gnosis.exe --render-pack <items.json> <outDir> [--voices <dir>]");
        }

        string manifestPath = args[1];
        string outDir = args[2];
        string voicesRoot = Path.Combine(AppContext.BaseDirectory, "voices");
        // The loop stops one short of the end, so a trailing "--voices" with no value is ignored.
        // If the flag repeats, the last one wins.
        for (int i = 3; i < args.Length - 1; i++)
        {
            if (args[i] == "--voices")
            {
                voicesRoot = args[i + 1];
            }
        }

        var log = new System.Text.StringBuilder();
        try
        {
            if (!File.Exists(manifestPath))
            {
                return Fail(outDir, "no manifest at " + manifestPath);
            }
            if (!Directory.Exists(voicesRoot))
            {
                return Fail(outDir, "no voices at " + voicesRoot);
            }

            string json = File.ReadAllText(manifestPath);
            // A manifest holding JSON null deserialises to null and becomes an empty list, which
            // is rejected below.
            Item[] items = JsonSerializer.Deserialize<Item[]>(
                json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? Array.Empty<Item>();
            if (items.Length == 0)
            {
                return Fail(outDir, "the manifest lists nothing to render");
            }

            Directory.CreateDirectory(outDir);
            string cacheDir = Path.Combine(outDir, ".clip-cache");
            using var service = new VoiceService(voicesRoot, cacheDir);

            var languages = service.InstalledLanguages;
            log.AppendLine($"voices: {voicesRoot}");
            log.AppendLine($"languages: {string.Join(", ", languages)}");
            if (languages.Count == 0)
            {
                return Fail(outDir, "no usable voice model under " + voicesRoot, log);
            }

            int done = 0;
            int failed = 0;
            foreach (Item item in items)
            {
                // Invalid items count as failures, and a null key logs as an empty name.
                if (string.IsNullOrWhiteSpace(item.Key) || item.Segments == null || item.Segments.Length == 0)
                {
                    failed++;
                    log.AppendLine($"SKIP  {item.Key}: nothing to say");
                    continue;
                }

                string output = Path.Combine(outDir, item.Key + ".wav");
                try
                {
                    var segments = item.Segments.Select(segment => new VoiceSegment(segment.Text, segment.Lang)).ToArray();
                    // The clip is awaited synchronously, because this mode has no UI thread to
                    // keep free. The result is a file name relative to the cache folder.
                    string rendered = service.ClipAsync(segments, 0, CancellationToken.None)
                                             .GetAwaiter().GetResult();
                    File.Copy(Path.Combine(cacheDir, rendered), output, overwrite: true);
                    done++;
                }
                catch (Exception exception)
                {
                    failed++;
                    log.AppendLine($"FAIL  {item.Key}: {exception.Message}");
                }
            }
            log.AppendLine($"rendered {done} of {items.Length}, {failed} failed");
            Write(outDir, log);
            // Partial success still returns 0; for example, 3 rendered and 2 failed gives 0, but 0
            // rendered and 2 failed gives 1.
            return failed > 0 && done == 0 ? 1 : 0;
        }
        catch (Exception exception)
        {
            return Fail(outDir, exception.ToString(), log);
        }
    }

    /// <summary>
    /// Appends the error to any log collected so far, writes it, and always returns exit code 1.
    /// </summary>
    private static int Fail(string? outDir, string message, System.Text.StringBuilder? log = null)
    {
        log ??= new System.Text.StringBuilder();
        log.AppendLine("ERROR " + message);
        Write(outDir, log);
        return 1;
    }

    private static void Write(string? outDir, System.Text.StringBuilder log)
    {
        // With no output folder there is nowhere to log. Write errors are swallowed, so logging
        // never changes the exit code.
        if (string.IsNullOrWhiteSpace(outDir))
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(outDir);
            File.WriteAllText(Path.Combine(outDir, "render-log.txt"), log.ToString());
        }
        catch
        {
        }
    }
}
