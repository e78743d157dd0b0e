using System.Diagnostics;
using System.Text.RegularExpressions;
using Gnosis.Desktop.Voice;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Gnosis.Tests;

/// <summary>The window runs under the display that xvfb-run gives the tests; the page's side of the
/// stand-in WebView2 is standard input and output.</summary>
public class DesktopTests
{
    /// <summary>
    /// Each wait for a line from the child and each Until poll is bounded by this, so a hung app
    /// fails the test after 60 seconds instead of blocking the run.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

    private sealed class App : IDisposable
    {
        private readonly Process process;

        internal App(string? openerFolder = null)
        {
            // Redirecting both streams lets the test act as the page: what it writes is what the
            // page does, and what it reads is what Gnosis posts to the page.
            var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "Gnosis.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Putting the folder first on PATH means a program named there, such as the test's
            // xdg-open script, is found before any other program with that name.
            if (openerFolder != null) start.EnvironmentVariables["PATH"] = openerFolder + ":" + Environment.GetEnvironmentVariable("PATH");
            process = Process.Start(start)!;
        }

        internal void Send(string line) => process.StandardInput.WriteLine(line);

        /// <summary>
        /// ReadLine runs on a task so that the wait can time out; a null line at the end of the
        /// stream comes back as an empty string, which then fails the caller's comparison.
        /// </summary>
        internal string Next()
        {
            var line = Task.Run(() => process.StandardOutput.ReadLine());
            Assert.True(line.Wait(Patience), "Gnosis said nothing");
            return line.Result ?? "";
        }

        /// <summary>
        /// Kill ends the child even while it is still waiting on standard input, which it does not
        /// leave on its own.
        /// </summary>
        public void Dispose() => process.Kill();
    }

    /// <summary>
    /// Returns quietly when time runs out, so the caller's assertions report the failure.
    /// </summary>
    private static void Until(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed < Patience) Thread.Sleep(50);
    }

    [Fact]
    public void StartsAndAnswersThePagesVoiceRequests()
    {
        using var app = new App();
        // The comparison is exact, so the field order and the language list must match as well as
        // the content.
        Assert.Equal("""{"kind":"voice.ready","languages":["en","nl"],"origin":"gnosis-voice.local"}""", app.Next());

        app.Send("""{"kind":"voice.speak","id":"a1","text":"Hello there","lang":"en"}""");
        // The pattern requires the request's id to be echoed and the URL to point at the voice
        // host, and it captures the file name so the file can be found in the cache folder.
        var clip = Regex.Match(app.Next(), """^{"kind":"voice.clip","id":"a1","url":"https://gnosis-voice.local/(\w+\.wav)"}$""");
        Assert.True(clip.Success);
        string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gnosis", "VoiceClips");
        Assert.True(File.Exists(Path.Combine(cache, clip.Groups[1].Value)));
    }

    [Fact]
    public void OnlyOutsideWebAddressesLeaveTheApp()
    {
        string bin = RenderPackTests.TempDir(), opened = Path.Combine(bin, "opened.txt");
        // The fake opener appends its first argument to opened.txt, so every address that Gnosis
        // hands to xdg-open becomes one line there.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open"))!.WaitForExit();
        using var app = new App(bin);
        Assert.Contains("voice.ready", app.Next());

        // Two outside web addresses, one followed as a link and one opened as a pop-up, must reach
        // the opener; the ftp pop-up and the academy page must not.
        app.Send("https://example.org/outside");
        app.Send("open https://example.org/pop-up");
        app.Send("open ftp://example.org/file");
        app.Send("https://gnosis.local/index.html");

        // Navigating the academy again in the view announces the voice again.
        Assert.Contains("voice.ready", app.Next());
        // The test waits for at least two lines; a third line, written before the read, would make
        // the comparison below fail.
        Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length >= 2);
        // The openers run side by side, so they may write in either order.
        Assert.Equal(new[] { "https://example.org/outside", "https://example.org/pop-up" }, File.ReadAllLines(opened).OrderBy(line => line));
    }

    [Fact]
    public async Task BridgeAnswersOnlyTheAcademysRequestsThatCarryAnId()
    {
        TextReader input = Console.In;
        TextWriter output = Console.Out;
        SynchronizationContext? context = SynchronizationContext.Current;
        var page = new StringWriter();
        try
        {
            // Five page actions in order: a request while the page is on another host, a move to
            // the academy, a request without an id, a request with blank text, and a valid
            // request.
            Console.SetIn(new StringReader(string.Join("\n",
                """{"kind":"voice.speak","id":"x1","text":"Hello","lang":"en"}""",
                "https://gnosis.local/index.html",
                """{"kind":"voice.speak","text":"Hello","lang":"en"}""",
                """{"kind":"voice.speak","id":"x2","text":"  ","lang":"en"}""",
                """{"kind":"voice.speak","id":"x3","text":"Hello","lang":"en"}""")));
            // Synchronized so that writes to the shared StringWriter are serialised while the test
            // reads its text from the polling loop.
            Console.SetOut(TextWriter.Synchronized(page));
            var view = new WebView2();
            await view.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, RenderPackTests.TempDir()));
            using var voice = new VoiceService(RenderPackTests.Voices, RenderPackTests.TempDir());
            using var bridge = new VoiceBridge(view.CoreWebView2, voice);
            // The first message comes from a page on another host.
            view.Source = new Uri("https://elsewhere.example/index.html");

            // The control made this the UI thread: its messages are pumped here.
            Until(() =>
            {
                System.Windows.Forms.Application.DoEvents();
                return page.ToString().Contains("\"x3\"");
            });
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(context);
            Console.SetIn(input);
            Console.SetOut(output);
        }
        // Exactly two answers are expected, in this order: x1 gets none because it came from
        // another host, and the request without an id gets none either.
        string[] answers = page.ToString().Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, answers.Length);
        Assert.StartsWith("""{"kind":"voice.error","id":"x2","message":"There is no text to read.""", answers[0]);
        Assert.StartsWith("""{"kind":"voice.clip","id":"x3",""", answers[1]);
    }
}
