using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gnosis.Desktop.Voice;

/// <summary>
/// Talks to the courseware in the embedded WebView2 over the web message
/// channel: the page posts <c>{kind:"voice.speak", id, text, lang}</c>
/// and this answers with <c>{kind:"voice.clip", id, url}</c> for the rendered
/// audio, or <c>{kind:"voice.error", id, message}</c>. Audio is written under
/// <see cref="VoiceService.CacheRoot"/> and served from the virtual host
/// <see cref="ClipHost"/>, where the page's audio element plays it.
/// </summary>
internal sealed class VoiceBridge : IDisposable
{
    /// <summary>The host the WebView2 maps the voice clip cache onto.</summary>
    internal const string ClipHost = "gnosis-voice.local";

    private readonly Microsoft.Web.WebView2.Core.CoreWebView2 webView;
    private readonly VoiceService voice;
    private readonly CancellationTokenSource lifetime = new();
    private bool disposed;

    internal VoiceBridge(Microsoft.Web.WebView2.Core.CoreWebView2 webView, VoiceService voice)
    {
        this.webView = webView;
        this.voice = voice;
        webView.SetVirtualHostNameToFolderMapping(ClipHost, voice.CacheRoot,
            Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
        webView.WebMessageReceived += OnWebMessageReceived;
    }

    /// <summary>Announce that narrated speech is available, which languages are
    /// installed, and the host clips are served from.</summary>
    internal void AnnounceReadiness()
    {
        Post(new
        {
            kind = "voice.ready",
            languages = voice.InstalledLanguages,
            origin = ClipHost,
        });
    }

    /// <summary>
    /// async void because it is an event handler; every failure is caught inside so none escapes to
    /// the UI thread.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Only messages from pages on the app's own host are answered; anything else is dropped
        // silently.
        if (!args.Source.StartsWith("https://gnosis.local/", StringComparison.OrdinalIgnoreCase)) return;

        VoiceRequest? request;
        try { request = JsonSerializer.Deserialize<VoiceRequest>(args.WebMessageAsJson, Json); }
        catch (JsonException) { return; }
        if (request is null || request.Kind != "voice.speak") return;
        // Without an id the answer could not be matched to its request, so it is not rendered at
        // all.
        if (string.IsNullOrWhiteSpace(request.Id)) return;

        // A speak carries either one phrase and language or a run of segments
        // folded into one clip. A wire without "segments" is one piece.
        List<VoiceSegment> segments = request.Segments is { Count: > 0 } wanted
            ? wanted.Select(segment => new VoiceSegment(segment.Text ?? string.Empty, segment.Lang)).ToList()
            : [new VoiceSegment(request.Text ?? string.Empty, request.Lang)];
        try
        {
            // ConfigureAwait(true) returns to the UI thread, where the WebView2 must be called.
            var fileName = await voice.ClipAsync(segments, request.Take, lifetime.Token).ConfigureAwait(true);
            // The service returns a path relative to the clip cache; the virtual host turns it
            // into a URL the page can load.
            Post(new { kind = "voice.clip", id = request.Id, url = $"https://{ClipHost}/{fileName}" });
        }
        catch (OperationCanceledException) { /* bridge closing */ }
        catch (Exception ex)
        {
            Post(new { kind = "voice.error", id = request.Id, message = ex.Message });
        }
    }

    private void Post(object payload)
    {
        // Renders finishing after Dispose have nowhere to post.
        if (disposed) return;
        try { webView.PostWebMessageAsJson(JsonSerializer.Serialize(payload, Json)); }
        catch (ObjectDisposedException) { /* window closed mid-render */ }
        catch (InvalidOperationException) { /* WebView2 not ready / torn down */ }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        webView.WebMessageReceived -= OnWebMessageReceived;
        // Cancelling stops renders still in flight, which then end in the
        // OperationCanceledException branch.
        lifetime.Cancel();
        lifetime.Dispose();
    }

    /// <summary>
    /// Web defaults match property names case-insensitively, so "Kind" and "kind" both bind.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The page's speak request: one phrase in one <c>lang</c>, or, with
    /// <c>segments</c>, several languages folded into one clip (<c>text</c>/<c>lang</c>
    /// are then not used).</summary>
    private sealed record VoiceRequest
    {
        [JsonPropertyName("kind")] public string? Kind { get; init; }
        [JsonPropertyName("id")] public string? Id { get; init; }
        [JsonPropertyName("text")] public string? Text { get; init; }
        [JsonPropertyName("lang")] public string? Lang { get; init; }
        /// <summary>
        /// Absent from the message, this is 0.
        /// </summary>
        [JsonPropertyName("take")] public int Take { get; init; }
        [JsonPropertyName("segments")] public List<VoiceRequestSegment>? Segments { get; init; }
    }

    /// <summary>One written span of a folded clip: a language and its words.</summary>
    private sealed record VoiceRequestSegment
    {
        [JsonPropertyName("text")] public string? Text { get; init; }
        [JsonPropertyName("lang")] public string? Lang { get; init; }
    }
}
