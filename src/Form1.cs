/*
 * Builds the launcher window: a right-docked menu drawn over cave artwork, which is scaled to
 * cover the client area and darkened with two gradient fades. Sign-in and game availability come
 * only from whether certain files exist, and the local RefreshButtons reads them to set the Play
 * caption, the visible buttons and the status text. Play acts on the same files. Without a session
 * file it opens a WebView2 login dialog, which writes that file once navigation reaches a
 * non-login path. Otherwise it starts the game executable or opens the download page. Local
 * artwork is loaded during Load and later replaced by a downloaded image converted through
 * SkiaSharp.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace CavemanMagicLauncher
{
    public partial class Form1 : Form
    {
        private IContainer? components;
        /// <summary>
        /// Window background, the Play button's text colour, and the colour both painted fades
        /// blend toward.
        /// </summary>
        private readonly Color ink = Color.FromArgb(19, 23, 26);
        private readonly Color cream = Color.FromArgb(248, 242, 222);
        private readonly Color ember = Color.FromArgb(255, 169, 86);
        private readonly Color muted = Color.FromArgb(219, 216, 205);
        private readonly Color stone = Color.FromArgb(39, 45, 49);
        /// <summary>
        /// One status label shared by RefreshButtons and every action, so whichever writes last
        /// decides the message shown.
        /// </summary>
        private readonly Label launcherStatus = new() { AutoSize = true };
        /// <summary>
        /// Bitmap owned by the form and painted in OnPaintBackground; null leaves only the plain
        /// ink background.
        /// </summary>
        private Image? caveArtwork;
        private const string LoginUrl = "https://caveman-magic.example/login";
        private const string DownloadPageUrl = "https://caveman-magic.example/launcher#downloads";

        public Form1()
        {
            InitializeComponent();
            // The download starts only once the window is visible, so the local artwork is already
            // painted while the network request runs.
            Shown += async (_, _) => await LoadWebsiteArtworkAsync();
        }

        private async Task LoadWebsiteArtworkAsync()
        {
            try
            {
                using HttpClient client = new() { Timeout = TimeSpan.FromSeconds(10) };

                // A request that exceeds the 10 second timeout surfaces as an
                // OperationCanceledException, which the filter below catches.
                byte[] imageBytes = await client.GetByteArrayAsync(
                    "https://caveman-magic.example/cave.webp");

                // The window may have closed during the await, and the steps below would then work
                // on a disposed form.
                if (IsDisposed || Disposing)
                    return;

                using SKBitmap bitmap = SKBitmap.Decode(imageBytes);

                // Decode returns null for data it cannot recognise as an image.
                if (bitmap == null)
                    return;

                using SKImage image = SKImage.FromBitmap(bitmap);
                using SKData png = image.Encode(SKEncodedImageFormat.Png, 100);

                if (png == null)
                    return;

                using Stream stream = png.AsStream();

                using Bitmap pngBitmap = new(stream);
                // A GDI+ bitmap built from a stream depends on that stream for its whole life, so
                // this copy detaches the image before the stream and pngBitmap are disposed at the
                // end of the block.
                Bitmap convertedBitmap = new(pngBitmap);

                // The previous image, local or downloaded, is disposed before being replaced.
                caveArtwork?.Dispose();
                caveArtwork = convertedBitmap;

                // Passing true also repaints child controls, so the transparent menu redraws over
                // the new background.
                Invalidate(true);
            }
            catch (Exception ex) when
            (
                ex is HttpRequestException
                || ex is OperationCanceledException
                || ex is ExternalException
                || ex is ArgumentException
            )
            {
                // Use the fallback image.
            }
        }



        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "Form1";
        }
        /// <summary>
        /// Per-user folder holding the launcher's state files.
        /// </summary>
        private static readonly string PreviewFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CavemanMagicLauncher", "Preview");
        /// <summary>
        /// Only the file's existence is checked; its contents are never read here.
        /// </summary>
        private static string Session => Path.Combine(PreviewFolder, "session");
        /// <summary>
        /// Counts as an installed game for captions and status, and is the file the remove button
        /// deletes.
        /// </summary>
        private static string DemoGame => Path.Combine(PreviewFolder, "game");
        /// <summary>
        /// The only program LaunchGame can start.
        /// </summary>
        private static string GameExecutable => Path.Combine(AppContext.BaseDirectory, "Game", "CavemanMagic.exe");
        /// <summary>
        /// Adds an extended style bit to the parameters used when the window handle is created.
        /// </summary>
        protected override CreateParams CreateParams { get { CreateParams parameters = base.CreateParams; parameters.ExStyle |= 0x02000000; return parameters; } }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Text = "Caveman Magic";
            // Replaces the 800×450 size set in InitializeComponent.
            ClientSize = new Size(960, 560);
            MinimumSize = new Size(550, 450);
            StartPosition = FormStartPosition.CenterScreen;
            // The window already has its handle and position when Load runs, so the start
            // position has to be applied here.
            CenterToScreen();
            BackColor = ink;

            // With ResizeRedraw the whole background repaints on every resize, which the
            // cover-scaled artwork needs because its placement depends on the full client size.
            DoubleBuffered = true;
            ResizeRedraw = true;

            // Runs before the first paint, so local artwork shows immediately if present.
            LoadArtwork();
            // A transparent BackColor makes the panel draw the form's painted background behind
            // its items.
            FlowLayoutPanel menu = new()
            {
                Dock = DockStyle.Right,
                Width = 500,
                AutoScroll = true,
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(50, 65, 20, 20)
            };

            Label label = new() { Text = "✹ GAME LAUNCHER PREVIEW", AutoSize = true, ForeColor = ember, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            Label title = new()
            {
                Text = "Caveman\nMagic",
                AutoSize = true,
                Font = new Font("Georgia", 38, FontStyle.Bold),
                ForeColor = cream,
                Margin = new Padding(0, 10, 3, 24)
            };
            launcherStatus.ForeColor = muted;
            launcherStatus.Font = new Font("Segoe UI", 10);
            // A height of 0 leaves the height unlimited, so text wraps at 360 pixels and grows
            // downward.
            launcherStatus.MaximumSize = new Size(360, 0);
            launcherStatus.Margin = new Padding(3, 10, 3, 16);

            Button play = MakeButton("Play", ember, ink);
            Button signOut = MakeButton("Sign out", stone, cream);
            Button remove = MakeButton("Remove demo game", stone, cream);
            Button quit = MakeButton("Quit", stone, cream);
            play.Click += async (_, _) =>
            {
                // Blocks a second click while this one runs; the Activated handler also reads this
                // flag.
                play.Enabled = false;

                try
                {
                    // Ensures the folder exists, so writing the session file after login cannot
                    // fail on a missing directory.
                    Directory.CreateDirectory(PreviewFolder);

                    // These branches must stay in step with the button captions set in
                    // RefreshButtons.
                    // Only signing in changes what the buttons show, and refreshing them after the
                    // other branches would replace the status they report.
                    if (!File.Exists(Session))
                    {
                        // Modal: returns only after the dialog closes, whether or not sign-in
                        // succeeded.
                        ShowLoginWindow();
                        RefreshButtons();
                    }
                    else if (File.Exists(DemoGame) || File.Exists(GameExecutable))
                        LaunchGame();
                    else
                        OpenDownloadPage();
                }
                catch (Exception)
                {
                    launcherStatus.Text = "Something went wrong. Please try again.";
                }
                finally
                {
                    play.Enabled = true;
                }
            };
            // RefreshButtons runs first because it also sets the status text, which "Signed out."
            // then overwrites.
            signOut.Click += (_, _) =>
            {
                try
                {
                    if (File.Exists(Session))
                        File.Delete(Session);

                    RefreshButtons();
                    launcherStatus.Text = "Signed out.";
                }
                catch (Exception ex)
                {
                    launcherStatus.Text = "Sign out failed: " + ex.Message;
                }
            };
            // After the delete, RefreshButtons hides this button, since its visibility requires
            // the demo file to exist.
            remove.Click += (_, _) =>
            {
                if (File.Exists(DemoGame))
                    File.Delete(DemoGame);

                RefreshButtons();
            };
            quit.Click += (_, _) => Close();

            menu.Controls.Add(label);
            menu.Controls.Add(title);
            menu.Controls.Add(play);
            menu.Controls.Add(launcherStatus);
            menu.Controls.Add(remove);
            menu.Controls.Add(signOut);
            menu.Controls.Add(quit);
            Controls.Add(menu);

            // The original padding and margins are captured once, so each centring pass starts
            // from them instead of building on earlier adjustments.
            Padding normalPadding = menu.Padding; Control[] menuItems = menu.Controls.Cast<Control>().ToArray();
            Padding[] normalMargins = menuItems.Select(item => item.Margin).ToArray();
            // Guards against re-entry, because changing padding or margins raises the menu's
            // Layout event, which calls CenterMenu again.
            bool positioningMenu = false;
            void CenterMenu()
            {
                // Skipped while minimised, when the client area has no usable size.
                if (positioningMenu || WindowState == FormWindowState.Minimized) return;
                positioningMenu = true;
                menu.SuspendLayout();
                try
                {
                    bool maximised = WindowState == FormWindowState.Maximized; int width = 0, height = 0;
                    for (int i = 0; i < menuItems.Length; i++)
                    {
                        Control item = menuItems[i]; if (!item.Visible) continue;
                        // Width becomes the widest visible item including its margins; height is
                        // the sum of the visible items plus their margins.
                        Size size = item.AutoSize ? item.GetPreferredSize(Size.Empty) : item.Size;
                        width = Math.Max(width, size.Width + normalMargins[i].Horizontal); height += size.Height + normalMargins[i].Vertical;
                    }
                    // Example: menu client width 500 and content width 226 give a left padding of
                    // (500 − 226) / 2 = 137; Math.Max clamps to 0 when the content is larger than
                    // the panel.
                    menu.Padding = maximised ? new Padding(Math.Max(0, (menu.ClientSize.Width - width) / 2), Math.Max(0, (menu.ClientSize.Height - height) / 2), 0, 0) : normalPadding;
                    for (int i = 0; i < menuItems.Length; i++)
                    {
                        Control item = menuItems[i]; Padding margin = normalMargins[i];
                        if (maximised && item.Visible)
                        {
                            int itemWidth = item.AutoSize ? item.GetPreferredSize(Size.Empty).Width : item.Width;
                            // Example: width 226, an item 150 wide with margins 6 gives extra 70,
                            // split 35 and 35; an odd extra gives the spare pixel to the right
                            // margin.
                            int extra = Math.Max(0, width - itemWidth - margin.Horizontal);
                            margin.Left += extra / 2; margin.Right += extra - extra / 2;
                        }
                        // Assigning only on change avoids raising more layout passes.
                        if (item.Margin != margin) item.Margin = margin;
                    }
                }
                finally { menu.ResumeLayout(); positioningMenu = false; }
            }
            // Resize, Shown and menu Layout all re-centre, so the menu follows window-state
            // changes as well as item size and visibility changes.
            Resize += (_, _) => CenterMenu(); Shown += (_, _) => CenterMenu(); menu.Layout += (_, _) => CenterMenu();

            // Enter presses Play. Refreshing on every activation picks up files created or deleted
            // outside the launcher.
            AcceptButton = play; Activated += (_, _) =>
                                                  {
                                                      // Skipped while a Play click is still running, for
                                                      // example when focus returns from the login dialog;
                                                      // that handler refreshes the buttons itself once the
                                                      // dialog closes.
                                                      if (play.Enabled) RefreshButtons();
                                                  }; RefreshButtons();
            // Declared after its first uses, which C# allows for local functions. Caption: not
            // signed in gives "Log in", otherwise "Play" if the demo file or the executable
            // exists, else "Download".
            void RefreshButtons() { bool signedIn = File.Exists(Session); bool demoExists = File.Exists(DemoGame); bool gameExists = demoExists || File.Exists(GameExecutable); play.Text = !signedIn ? "Log in" : gameExists ? "Play" : "Download"; remove.Visible = signedIn && demoExists; signOut.Visible = signedIn; launcherStatus.Text = !signedIn ? "Log in with your Caveman Magic account." : gameExists ? "Ready to play." : "Download the game from the website."; }
        }

        /// <summary>
        /// Example: a path of /Login gives false and /account gives true; only the path is tested,
        /// not the host or query.
        /// </summary>
        private static bool IsSignedInAddress(Uri? address) => address is not null && !address.AbsolutePath.Contains("login", StringComparison.OrdinalIgnoreCase);

        private void ShowLoginWindow()
        {
            using Form loginWindow = new()
            {
                Text = "Log in to Caveman Magic",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(860, 680),
                MinimumSize = new Size(420, 460)
            };

            // Browser profile data, such as the site's cookies, persists in this folder between
            // launches.
            WebView2 view = new()
            {
                Dock = DockStyle.Fill,
                CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CavemanMagicLauncher", "WebsiteLogin")
                }
            };

            loginWindow.Controls.Add(view);

            view.NavigationCompleted += (_, args) =>
            {
                // Any successful navigation to a non-login path counts as signed in, including an
                // immediate redirect when the site already has a session.
                if (args.IsSuccess && IsSignedInAddress(view.Source))
                {
                    File.WriteAllText(Session, "signed-in");
                    loginWindow.Close();
                }
            };
            // WebView2 setup is asynchronous, so the page is requested only after initialisation
            // finishes.
            loginWindow.Shown += async (_, _) =>
            {
                try
                {
                    await view.EnsureCoreWebView2Async();

                    // The dialog may have been closed while initialisation was running.
                    if (!loginWindow.IsDisposed)
                        view.Source = new Uri(LoginUrl);
                }
                catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or InvalidOperationException)
                {
                    if (!loginWindow.IsDisposed)
                    {
                        MessageBox.Show(loginWindow, "The sign-in page could not open. Check that the Microsoft Edge WebView2 Runtime is installed.", "Caveman Magic", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        loginWindow.Close();
                    }
                }
            };

            // Blocks until the dialog closes; the using declaration then disposes the form along
            // with its WebView2 child.
            loginWindow.ShowDialog(this);
        }
        private void OpenDownloadPage()
        {
            try
            {
                // On .NET, UseShellExecute defaults to false, and it must be true for a URL to
                // open in the default browser.
                Process.Start(new ProcessStartInfo(DownloadPageUrl) { UseShellExecute = true });
                launcherStatus.Text = "Opening the download page...";
            }
            catch (Win32Exception)
            {
                launcherStatus.Text = "Could not open the browser.";
            }
        }

        private void LaunchGame()
        {
            string gameFolder = Path.Combine(AppContext.BaseDirectory, "Game");

            // Only the real executable is checked here, so a demo file alone does not let the game
            // launch.
            if (!File.Exists(GameExecutable))
            {
                launcherStatus.Text = "The game build is missing from the Game folder.";
                return;
            }

            try
            {
                // The Game folder is the working directory, so files the game opens by relative
                // path are found there.
                Process.Start(new ProcessStartInfo(GameExecutable)
                {
                    WorkingDirectory = gameFolder,
                    UseShellExecute = true
                });

                launcherStatus.Text = "Game launched.";
            }
            catch (Win32Exception)
            {
                launcherStatus.Text = "Windows could not open the game.";
            }
        }

        private void LoadArtwork()
        {
            string source = Path.Combine(AppContext.BaseDirectory, "cave.png");

            // Falls back to the current directory when the file is not next to the executable.
            if (!File.Exists(source))
                source = Path.Combine(Directory.GetCurrentDirectory(), "cave.png");

            if (!File.Exists(source))
                return;

            try
            {
                using Image image = Image.FromFile(source);
                // Image.FromFile keeps the file locked until disposal, so a copy is kept and the
                // original disposed.
                caveArtwork = new Bitmap(image);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or ExternalException)
            {
                // Keep the launcher usable even if the source artwork is missing or unavailable.
            }
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);

            Rectangle bounds = ClientRectangle;

            // Nothing is drawn without artwork or with an empty client area, such as when
            // minimised.
            if (caveArtwork == null || bounds.Width == 0 || bounds.Height == 0)
                return;

            // Cover scaling: the larger ratio fills both dimensions and crops the overflow evenly.
            // Example: client 960×560 and image 1920×1080 give ratios 0.5 and 0.519, so the image
            // is drawn about 996×560 at x ≈ −18.
            float scale = Math.Max(
                (float)bounds.Width / caveArtwork.Width,
                (float)bounds.Height / caveArtwork.Height);

            float artworkWidth = caveArtwork.Width * scale;
            float artworkHeight = caveArtwork.Height * scale;

            RectangleF destination = new(
                (bounds.Width - artworkWidth) / 2f,
                (bounds.Height - artworkHeight) / 2f,
                artworkWidth,
                artworkHeight);

            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(caveArtwork, destination);

            using LinearGradientBrush fade = new(
                bounds,
                ink,
                ink,
                0f)
            {
                InterpolationColors = new ColorBlend
                {
                    Positions = new[] { 0f, 0.30f, 0.62f, 1f },
                    Colors = new[]
                    {
                Color.FromArgb(216, ink),
                Color.FromArgb(175, ink),
                Color.FromArgb(28, ink),
                Color.FromArgb(0, ink)
                    }
                }
            };
            // At 0° the gradient runs left to right, from alpha 216 at the left edge to fully
            // clear at the right.
            e.Graphics.FillRectangle(fade, bounds);

            using LinearGradientBrush bottomFade = new(
                bounds,
                Color.Transparent,
                Color.FromArgb(130, ink),
                90f)
            {
                Blend = new Blend
                {
                    Positions = new[] { 0f, 0.68f, 1f },
                    Factors = new[] { 0f, 0f, 1f }
                }
            };
            e.Graphics.FillRectangle(bottomFade, bounds);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Releases the artwork, whether local or downloaded, when the window closes.
            caveArtwork?.Dispose();
            caveArtwork = null;
            base.OnFormClosed(e);
        }

        private Button MakeButton(string caption, Color background, Color foreground)
        {
            // A background equal to ember marks the primary style: 54 pixels high, 13 pt text and
            // no border; every other button is 38 high with 10 pt text.
            Button button = new() { Text = caption, Width = 220, Height = background == ember ? 54 : 38, Cursor = Cursors.Hand, Font = new Font("Segoe UI", background == ember ? 13 : 10, FontStyle.Bold), BackColor = background, ForeColor = foreground, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false };
            button.FlatAppearance.BorderColor = Color.FromArgb(99, 109, 112);
            button.FlatAppearance.BorderSize = background == ember ? 0 : 1;
            button.FlatAppearance.MouseOverBackColor = background == ember ? Color.FromArgb(255, 193, 125) : Color.FromArgb(55, 64, 68);
            // Pressing a button keeps its normal background, so only hovering changes its colour.
            button.FlatAppearance.MouseDownBackColor = background;
            return button;
        }
    }
}
