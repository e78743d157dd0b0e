// Stand-in for the members of SherpaOnnx's .NET API that Gnosis calls. Its NuGet package is not
// served here; this drives the same engine through its native C API, libsherpa-onnx-c-api.so.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SherpaOnnx;

public sealed class OfflineTtsVitsModelConfig
{
    public string Model { get; set; } = "";
    public string Tokens { get; set; } = "";
    public string DataDir { get; set; } = "";
    public float NoiseScale { get; set; }
    public float NoiseScaleW { get; set; }
    public float LengthScale { get; set; }
}

public sealed class OfflineTtsModelConfig
{
    public OfflineTtsVitsModelConfig Vits { get; } = new();
    public int NumThreads { get; set; }
    public string Provider { get; set; } = "";
    public int Debug { get; set; }
}

public sealed class OfflineTtsConfig
{
    public OfflineTtsModelConfig Model { get; } = new();
}

/// <summary>The engine: one model, loaded once, that turns text into samples.</summary>
public sealed class OfflineTts : IDisposable
{
    private IntPtr handle;

    public OfflineTts(OfflineTtsConfig config)
    {
        var vits = config.Model.Vits;
        string[] texts = [vits.Model, vits.Tokens, vits.DataDir, config.Model.Provider];
        var strings = Array.ConvertAll(texts, Utf8);
        try
        {
            var native = new NativeConfig
            {
                Model = strings[0], Tokens = strings[1], DataDir = strings[2], Provider = strings[3],
                NoiseScale = vits.NoiseScale, NoiseScaleW = vits.NoiseScaleW, LengthScale = vits.LengthScale,
                NumThreads = config.Model.NumThreads, Debug = config.Model.Debug,
            };
            handle = SherpaOnnxCreateOfflineTts(ref native);
        }
        finally
        {
            Array.ForEach(strings, Marshal.FreeHGlobal);
        }
        if (handle == IntPtr.Zero)
        {
            throw new InvalidOperationException($"The voice model {vits.Model} could not be loaded.");
        }
    }

    public OfflineTtsGeneratedAudio Generate(string text, float speed, int speakerId)
    {
        IntPtr audio = SherpaOnnxOfflineTtsGenerate(handle, Encoding.UTF8.GetBytes(text + "\0"), speakerId, speed);
        if (audio == IntPtr.Zero)
        {
            throw new InvalidOperationException("The voice engine could not speak: " + text);
        }
        return new OfflineTtsGeneratedAudio(audio);
    }

    public void Dispose()
    {
        if (handle == IntPtr.Zero) return;
        SherpaOnnxDestroyOfflineTts(handle);
        handle = IntPtr.Zero;
    }

    private static IntPtr Utf8(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
        IntPtr pointer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        return pointer;
    }

    /// <summary>SherpaOnnxOfflineTtsConfig as the C API lays it out; every field left zero takes
    /// the engine's default.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 448)]
    private struct NativeConfig
    {
        [FieldOffset(0)] public IntPtr Model;
        [FieldOffset(16)] public IntPtr Tokens;
        [FieldOffset(24)] public IntPtr DataDir;
        [FieldOffset(32)] public float NoiseScale;
        [FieldOffset(36)] public float NoiseScaleW;
        [FieldOffset(40)] public float LengthScale;
        [FieldOffset(56)] public int NumThreads;
        [FieldOffset(60)] public int Debug;
        [FieldOffset(64)] public IntPtr Provider;
    }

    internal const string Library = "sherpa-onnx-c-api";

    [DllImport(Library)]
    private static extern IntPtr SherpaOnnxCreateOfflineTts(ref NativeConfig config);

    [DllImport(Library)]
    private static extern void SherpaOnnxDestroyOfflineTts(IntPtr tts);

    [DllImport(Library)]
    private static extern IntPtr SherpaOnnxOfflineTtsGenerate(IntPtr tts, byte[] text, int speakerId, float speed);
}

/// <summary>One generated clip: mono float samples at the model's rate.</summary>
public sealed class OfflineTtsGeneratedAudio : IDisposable
{
    private IntPtr audio;

    internal OfflineTtsGeneratedAudio(IntPtr audio)
    {
        this.audio = audio;
        // SherpaOnnxGeneratedAudio: { const float* samples; int32 n; int32 sample_rate }
        int count = Marshal.ReadInt32(audio, IntPtr.Size);
        SampleRate = Marshal.ReadInt32(audio, IntPtr.Size + 4);
        Samples = new float[count];
        if (count > 0) Marshal.Copy(Marshal.ReadIntPtr(audio), Samples, 0, count);
    }

    public float[] Samples { get; }

    public int SampleRate { get; }

    public void Dispose()
    {
        if (audio == IntPtr.Zero) return;
        SherpaOnnxDestroyOfflineTtsGeneratedAudio(audio);
        audio = IntPtr.Zero;
    }

    [DllImport(OfflineTts.Library)]
    private static extern void SherpaOnnxDestroyOfflineTtsGeneratedAudio(IntPtr audio);
}
