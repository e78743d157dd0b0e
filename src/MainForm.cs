/*
 * Hosts the local web academy in an embedded WebView2 browser, behind a loading screen that stays
 * up until a navigation succeeds. The constructor builds the window and the loading panel. Once
 * the form is shown, InitialiseAcademyAsync creates the browser with a per-user data folder, wires
 * the navigation handlers, serves the bundled "web" folder under a virtual host, starts the
 * optional voice and navigates to it. Any http or https address outside the two local hosts is
 * cancelled and handed to the system opener. The voice service and its bridge stay null if they
 * can't be built, and both are disposed when the form closes.
 */
using System.Diagnostics;
using Gnosis.Desktop.Voice;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Gnosis.Desktop;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Null until StartVoice succeeds, and null again if it fails, so every use goes through a
    /// null-conditional call.
    /// </summary>
    VoiceService? voice;
    VoiceBridge? voiceBridge;
    /// <summary>
    /// The background matches the form and the loading panel, so the view shows the same dark
    /// colour before the page paints.
    /// </summary>
    private readonly WebView2 webView = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Color.FromArgb(8, 10, 17)
    };

    private readonly Panel loadingPanel = new()
    {
        Dock = DockStyle.Fill,
        BackColor = Color.FromArgb(8, 10, 17)
    };

    /// <summary>
    /// Kept as a field because InitialiseAcademyAsync and NavigationCompleted replace its text and
    /// colour to report failures.
    /// </summary>
    private readonly Label statusLabel = new()
    {
        AutoSize = true,
        ForeColor = Color.FromArgb(197, 187, 255),
        Font = new Font("Segoe UI", 12F, FontStyle.Regular),
        Text = "Opening your local academy…"
    };

    internal MainForm()
    {
        Text = "Gnosis — Science Academy";
        BackColor = Color.FromArgb(8, 10, 17);
        MinimumSize = new Size(960, 640);
        Size = new Size(1440, 900);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        // Must be set before BuildLoadingScreen, which turns this icon into the loading screen's
        // picture.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        BuildLoadingScreen();
        // Added before the web view so the loading panel sits on top of it in z-order (the first
        // control is the topmost); hiding the panel later reveals the page.
        Controls.Add(loadingPanel);
        Controls.Add(webView);
        // Waiting for Shown lets the loading screen paint before the slow browser setup.
        // InitialiseAcademyAsync catches its own exceptions, so none escape this lambda.
        Shown += async (_, _) => await InitialiseAcademyAsync();
    }

    private void BuildLoadingScreen()
    {
        // A single cell at 100% in both directions, with content anchored to none, centres the
        // logo and text in the panel.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = loadingPanel.BackColor,
            ColumnCount = 1,
            RowCount = 1
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var content = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Anchor = AnchorStyles.None,
            BackColor = Color.Transparent,
            Padding = new Padding(32)
        };

        var mark = new PictureBox
        {
            Image = Icon?.ToBitmap(),
            Size = new Size(96, 96),
            SizeMode = PictureBoxSizeMode.Zoom,
            Margin = new Padding(42, 0, 42, 16)
        };

        var title = new Label
        {
            AutoSize = true,
            ForeColor = Color.FromArgb(238, 235, 255),
            Font = new Font("Segoe UI Semibold", 28F, FontStyle.Bold),
            Text = "Gnosis",
            Margin = new Padding(30, 0, 30, 4)
        };

        statusLabel.Margin = new Padding(22, 0, 22, 0);
        content.Controls.Add(mark);
        content.Controls.Add(title);
        content.Controls.Add(statusLabel);
        layout.Controls.Add(content, 0, 0);
        loadingPanel.Controls.Add(layout);
    }

    private async Task InitialiseAcademyAsync()
    {
        try
        {
            string userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Gnosis", "UserData");
            Directory.CreateDirectory(userData);

            string localAcademy = Path.Combine(AppContext.BaseDirectory, "web");
            string entryPoint = Path.Combine(localAcademy, "index.html");
            // Checked before the browser is created, so a missing bundle becomes a readable
            // message on the loading screen rather than a failed navigation.
            if (!File.Exists(entryPoint))
            {
                throw new FileNotFoundException("The local academy bundle is missing. Reinstall Gnosis.", entryPoint);
            }

            // A null browser folder selects the installed WebView2 runtime. The profile lives in
            // userData, which is created above because it must exist first.
            var environment = await CoreWebView2Environment.CreateAsync(null, userData);
            await webView.EnsureCoreWebView2Async(environment);

            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
            // The window title follows the page title and falls back to the app name when the page
            // has no title.
            webView.CoreWebView2.DocumentTitleChanged += (_, _) =>
                Text = string.IsNullOrWhiteSpace(webView.CoreWebView2.DocumentTitle)
                    ? "Gnosis — Science Academy"
                    : webView.CoreWebView2.DocumentTitle;
            // Pages never open a second window inside the app. The request is marked handled and
            // the address goes to OpenExternally, which drops anything that isn't http or https.
            webView.CoreWebView2.NewWindowRequested += (_, eventArgs) =>
            {
                eventArgs.Handled = true;
                OpenExternally(eventArgs.Uri);
            };
            webView.CoreWebView2.NavigationStarting += (_, eventArgs) =>
            {
                if (!IsWebAddress(eventArgs.Uri) || IsLocalAcademy(eventArgs.Uri))
                {
                    return;
                }

                eventArgs.Cancel = true;
                OpenExternally(eventArgs.Uri);
            };
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "gnosis.local", localAcademy, CoreWebView2HostResourceAccessKind.Allow);

            // This must run after EnsureCoreWebView2Async, because the bridge needs CoreWebView2.
            // It must also run before navigating, so the bridge exists when NavigationCompleted
            // announces readiness.
            StartVoice();
            webView.NavigationCompleted += NavigationCompleted;
            webView.Source = new Uri("https://gnosis.local/index.html");
        }
        catch (Exception exception)
        {
            // Any setup failure, including the missing bundle, leaves the loading panel up with
            // the message in red.
            statusLabel.Text = $"Gnosis could not open.\n\n{exception.Message}\n\nClose the app and try again.";
            statusLabel.ForeColor = Color.FromArgb(255, 151, 167);
        }
    }

    private void NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs eventArgs)
    {
        // This handler runs after each completed navigation, so readiness is announced again
        // whenever a page loads successfully.
        if (eventArgs.IsSuccess)
        {
            loadingPanel.Visible = false;
            webView.Focus();
            // The page's bridge listens once it has loaded; announce the
            // voice's readiness now that it has.
            voiceBridge?.AnnounceReadiness();
            return;
        }

        statusLabel.Text = "The local academy could not open. Close Gnosis and reinstall the latest local build.";
        statusLabel.ForeColor = Color.FromArgb(255, 151, 167);
    }

    /// <summary>
    /// Relative or unparsable strings are not web addresses, so NavigationStarting lets them
    /// through.
    /// </summary>
    private static bool IsWebAddress(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out Uri? candidate)
        && (candidate.Scheme == Uri.UriSchemeHttp || candidate.Scheme == Uri.UriSchemeHttps);

    private static bool IsLocalAcademy(string uri) =>
        uri.StartsWith("https://gnosis.local/", StringComparison.OrdinalIgnoreCase)
        || uri.StartsWith("https://gnosis-voice.local/", StringComparison.OrdinalIgnoreCase);

    private static void OpenExternally(string uri)
    {
        // NewWindowRequested calls this without IsWebAddress, so the scheme is checked here too.
        // Only the normalised AbsoluteUri is passed on.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed)
            || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }

        try
        {
            // Mono's shell execute never reaches an opener for an address, so off Windows the
            // system's opener is started by name.
            ProcessStartInfo startInfo = Environment.OSVersion.Platform == PlatformID.Unix
                ? new("xdg-open", parsed.AbsoluteUri)
                : new()
                {
                    FileName = parsed.AbsoluteUri,
                    UseShellExecute = true
                };
            using Process? process = Process.Start(startInfo);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Stand the voice up before the page is shown. The app must
    /// still start if no voice is usable.
    /// </summary>
    private void StartVoice()
    {
        // If VoiceService is built but the bridge throws, the service is disposed and both fields
        // return to null.
        try
        {
            string voicesRoot = Path.Combine(AppContext.BaseDirectory, "voices");
            string clipsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Gnosis", "VoiceClips");
            voice = new VoiceService(voicesRoot, clipsDir);
            voiceBridge = new VoiceBridge(webView.CoreWebView2, voice);
        }
        catch (Exception)
        {
            voiceBridge?.Dispose();
            voice?.Dispose();
            voiceBridge = null;
            voice = null;
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The bridge is built on the service, so it is disposed first.
        voiceBridge?.Dispose();
        voice?.Dispose();
        base.OnFormClosed(e);
    }
}
