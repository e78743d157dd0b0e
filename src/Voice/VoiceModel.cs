namespace Gnosis.Desktop.Voice;

/// <summary>A Piper voice the app can render speech with.</summary>
/// <param name="Language">BCP-47 primary tag, e.g. <c>en</c>, <c>nl</c>.</param>
/// <param name="Directory">Folder under the models root holding the voice + its tokens.</param>
/// <param name="ModelFile">The model file inside <paramref name="Directory"/>.</param>
/// <param name="Role">The role the voice serves (<see cref="VoiceRole.Running"/>
/// or <see cref="VoiceRole.Fragment"/>).</param>
internal sealed record VoiceModel(string Language, string Directory, string ModelFile,
    VoiceRole Role = VoiceRole.Running)
{
    /// <summary>The voice's folder under a root directory of voices.</summary>
    internal string RootedIn(string voicesRoot) => Path.Combine(voicesRoot, Directory);

    internal string ModelPathIn(string voicesRoot) => Path.Combine(RootedIn(voicesRoot), ModelFile);
    internal string TokensPathIn(string voicesRoot) => Path.Combine(RootedIn(voicesRoot), "tokens.txt");

    /// <summary>Every voice shares one <c>espeak-ng-data</c> at the models root.</summary>
    internal static string DataDirIn(string voicesRoot) => Path.Combine(voicesRoot, "espeak-ng-data");

    /// <summary>
    /// A voice counts as installed only with its model, its tokens and the shared espeak-ng-data
    /// all present.
    /// </summary>
    internal bool IsInstalledIn(string voicesRoot) =>
        File.Exists(ModelPathIn(voicesRoot)) &&
        File.Exists(TokensPathIn(voicesRoot)) &&
        System.IO.Directory.Exists(DataDirIn(voicesRoot));
}

/// <summary>
/// The voices that ship with the app, and the pick of one for a language tag
/// and role.
/// </summary>
internal static class VoiceCatalogue
{
    internal const string FallbackLanguage = "en";

    internal static VoiceModel? For(string? languageTag, VoiceRole role = VoiceRole.Running)
    {
        var wanted = Normalise(languageTag);
        // Exact language and role; else the same language at its running voice;
        // else the fallback language's running voice.
        return All.FirstOrDefault(voice => voice.Language == wanted && voice.Role == role)
            ?? All.FirstOrDefault(voice => voice.Language == wanted && voice.Role == VoiceRole.Running)
            ?? All.FirstOrDefault(voice => voice.Language == FallbackLanguage && voice.Role == VoiceRole.Running);
    }

    /// <summary>Lower-cased primary subtag: "nl-NL" → "nl".</summary>
    internal static string Normalise(string? languageTag)
    {
        // Blank or null tags map to English.
        if (string.IsNullOrWhiteSpace(languageTag)) return FallbackLanguage;
        // Both "nl-NL" and "nl_NL" cut at the first separator.
        var dash = languageTag.IndexOfAny(['-', '_']);
        var primary = dash < 0 ? languageTag : languageTag[..dash];
        return primary.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Order in this list decides the pick when two voices share a language and role.
    /// </summary>
    internal static IReadOnlyList<VoiceModel> All { get; } =
    [
        new("en", "en_GB-alba-medium", "en_GB-alba-medium.onnx", VoiceRole.Running),
        new("nl", "nl_NL-ronnie-medium", "nl_NL-ronnie-medium.onnx", VoiceRole.Running),
        // A second Dutch voice serves the fragment role.
        new("nl", "nl_NL-pim-medium", "nl_NL-pim-medium.onnx", VoiceRole.Fragment),
    ];
}
