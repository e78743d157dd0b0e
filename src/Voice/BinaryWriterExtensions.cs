namespace Gnosis.Desktop.Voice;

/// <summary>The span overload of <see cref="BinaryWriter.Write(byte[])"/>, which .NET Framework lacks.</summary>
internal static class BinaryWriterExtensions
{
    internal static void Write(this BinaryWriter writer, ReadOnlySpan<byte> bytes) => writer.Write(bytes.ToArray());
}
