namespace Gnosis.Desktop.Voice;

/// <summary>One stretch of text in a single language — the unit a clip folds
/// together (<see cref="VoiceService"/>): <c>Lang</c> is a language tag such as
/// "nl-NL" or "en-GB".</summary>
internal sealed record VoiceSegment(string Text, string? Lang);
