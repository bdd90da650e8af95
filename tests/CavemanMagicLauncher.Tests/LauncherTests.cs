/*
 * Tests the launcher's window the way a player would, against marker files in a per-run temporary
 * data folder and a Game folder beside the test binaries. Each test writes its markers, opens a
 * Form1, clicks buttons found by their text and reads the visible menu texts. Between steps, Pump
 * runs the message loop so that event handlers and awaited work on the form can finish. The
 * constructor resets the folders before every test, and Dispose closes every form a test opened.
 */
using System.Diagnostics;
using System.Reflection;

namespace CavemanMagicLauncher.Tests
{
    /// <summary>
    /// Drives the launcher's window as a player does: finds the controls by their text, clicks them and
    /// reads the menu. The markers live in a fresh temporary folder, set before Form1 is first touched.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Assigned in the static constructor only after XDG_DATA_HOME is set. Where
        /// LocalApplicationData follows that variable, the markers therefore land in the temporary
        /// folder.
        /// </summary>
        private static readonly string Preview;
        private static readonly string Game = Path.Combine(AppContext.BaseDirectory, "Game");
        private static readonly string Launched = Path.Combine(Game, "launched");
        private readonly List<Form> forms = new();

        static LauncherTests()
        {
            // A random folder name gives each run empty marker state.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            Preview = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CavemanMagicLauncher", "Preview");
        }

        public LauncherTests()
        {
            // Lets awaited work started by the form resume on this thread, where Pump's DoEvents
            // runs it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // A test can leave Preview as a file rather than a folder, so the file is removed
            // before the folder is recreated.
            if (File.Exists(Preview))
                File.Delete(Preview);
            if (Directory.Exists(Game))
                Directory.Delete(Game, true);
            Directory.CreateDirectory(Preview);
            // File.Delete does not throw when the file is absent, so these lines only clear
            // markers from an earlier test.
            File.Delete(Session);
            File.Delete(DemoGame);
        }

        public void Dispose() => forms.ForEach(form => form.Dispose());

        private static string Session => Path.Combine(Preview, "session");
        private static string DemoGame => Path.Combine(Preview, "game");

        [Fact]
        public void StartOpensTheSignedOutMenuOverTheLocalArt()
        {
            Form1 form = new();
            forms.Add(form);
            form.Show();

            // Read before any pumping, so this checks the local art that is present before website
            // artwork can arrive.
            Assert.Equal(Color.FromArgb(92, 78, 64).ToArgb(), Art(form).GetPixel(0, 0).ToArgb());
            Pump();
            Assert.Equal("Caveman Magic", form.Text);
            Assert.Equal(new Size(960, 560), form.ClientSize);
            Assert.Equal(new Size(550, 450), form.MinimumSize);
            Assert.Equal(new[] { "✹ GAME LAUNCHER PREVIEW", "Caveman\nMagic", "Log in", "Log in with your Caveman Magic account.", "Quit" }, Menu(form));
            Control menu = Find(form, "Quit").Parent;
            // Fails with the item's text when an item extends past the menu panel at the starting
            // size.
            Assert.All(menu.Controls.Cast<Control>(), item => Assert.True(menu.ClientRectangle.Contains(item.Bounds), item.Text));
        }

        [Fact]
        public void ButtonsFollowTheMarkers()
        {
            // Skip(2) drops the badge and the title, leaving only the buttons and the status line.
            Assert.Equal(new[] { "Download", "Download the game from the website.", "Sign out", "Quit" }, Menu(Open(Session)).Skip(2));
            Assert.Equal(new[] { "Play", "Ready to play.", "Remove demo game", "Sign out", "Quit" }, Menu(Open(Session, DemoGame)).Skip(2));
        }

        [Fact]
        public void SignOutDeletesTheSession()
        {
            Form1 form = Open(Session);
            Click(form, "Sign out");

            Assert.False(File.Exists(Session));
            Assert.Equal(new[] { "Log in", "Signed out.", "Quit" }, Menu(form).Skip(2));
        }

        [Fact]
        public void RemoveDemoGameKeepsAnInstalledBuild()
        {
            // With a build installed, Play is still expected after the demo marker is removed.
            InstallGame();
            Form1 form = Open(Session, DemoGame);
            Click(form, "Remove demo game");

            Assert.False(File.Exists(DemoGame));
            Assert.Equal(new[] { "Play", "Ready to play.", "Sign out", "Quit" }, Menu(form).Skip(2));
        }

        [Fact]
        public void QuitClosesTheWindow()
        {
            Form1 form = Open();
            Click(form, "Quit");

            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void LogInSignsInOnlyAtAnAddressAwayFromTheLoginPage()
        {
            Form1 form = Open();
            string? loginPage = null, afterFailure = null;
            // markerBeforeSignIn starts true, so asserting false also proves that the tick ran.
            bool openAfterFailure = false, markerBeforeSignIn = true;
            using System.Windows.Forms.Timer timer = new() { Interval = 100 };
            // A timer tick still fires while the login window runs its own message loop, so the
            // test can act inside that window before Click returns.
            timer.Tick += (_, _) =>
            {
                Form? login = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == "Log in to Caveman Magic");
                // The first TextBox is the WebView2 address box.
                TextBox? address = login == null ? null : All(login).OfType<TextBox>().FirstOrDefault();
                if (address == null)
                    return;

                timer.Stop();
                loginPage = address.Text;
                markerBeforeSignIn = File.Exists(Session);
                // An address that is not absolute completes navigation with IsSuccess false. The
                // window must stay open with no session, and the text must stay unchanged.
                Enter(address, "not an address");
                (openAfterFailure, afterFailure) = (login!.Visible && !File.Exists(Session), address.Text);
                // A successful navigation away from the login page should sign in. If the window
                // is still open, it is closed so the test does not hang.
                Enter(address, "https://caveman-magic.example/account");
                if (login.Visible)
                    login.Close();
            };
            timer.Start();
            Click(form, "Log in");

            Assert.Equal("https://caveman-magic.example/login", loginPage);
            Assert.False(markerBeforeSignIn);
            Assert.True(openAfterFailure);
            Assert.Equal("not an address", afterFailure);
            Assert.True(File.Exists(Session));
            Assert.Equal("Download", Menu(form)[2]);
        }

        [Fact]
        public void PlayStartsTheInstalledBuildInItsFolder()
        {
            InstallGame();
            Form1 form = Open(Session);
            Click(form, "Play");
            // Waits until the started build has written a non-empty file. Its content is expected
            // to be its working folder, Game.
            Pump(() => File.Exists(Launched) && File.ReadAllText(Launched).Length > 0);

            Assert.Equal("Game launched.", Menu(form)[3]);
            Assert.Equal(Game, File.ReadAllText(Launched).Trim());
        }

        [Fact]
        public void PlayWithOnlyTheDemoMarkerReportsTheMissingBuild()
        {
            Form1 form = Open(Session, DemoGame);
            Click(form, "Play");

            Assert.Equal("The game build is missing from the Game folder.", Menu(form)[3]);
            // Play must not create the Game folder when it reports the build missing.
            Assert.False(Directory.Exists(Game));
        }

        [Fact]
        public void DownloadOpensTheDownloadPageAndStartsNoGame()
        {
            Form1 form = Open(Session);
            Click(form, "Download");

            // Either message passes, because a browser may not open on the test machine.
            Assert.Contains(Menu(form)[3], new[] { "Opening the download page...", "Could not open the browser." });
            Assert.False(Directory.Exists(Game));
        }

        [Fact]
        public void PlayClickFailureIsReportedAndTheButtonWorksAgain()
        {
            // A file at the Preview path makes marker writes under it fail. The test expects the
            // error message and an enabled Log in button afterwards.
            Directory.Delete(Preview, true);
            File.WriteAllText(Preview, "");
            Form1 form = Open();
            Click(form, "Log in");

            Assert.Equal("Something went wrong. Please try again.", Menu(form)[3]);
            Assert.True(Find(form, "Log in").Enabled);
        }

        [Fact]
        public void WebsiteArtworkReplacesTheLocalArt()
        {
            Form1 form = Open();
            int websiteColor = Color.FromArgb(64, 96, 120).ToArgb();
            // Polls for up to 20 seconds until the website artwork has replaced the local art.
            Pump(() => Art(form).GetPixel(0, 0).ToArgb() == websiteColor);

            Assert.Equal(websiteColor, Art(form).GetPixel(0, 0).ToArgb());
        }

        private Form1 Open(params string[] markers)
        {
            // Markers are written before the form exists, so they are present when it starts up.
            foreach (string marker in markers)
                File.WriteAllText(marker, "");

            Form1 form = new();
            forms.Add(form);
            form.Show();
            Pump();
            return form;
        }

        private static void InstallGame()
        {
            Directory.CreateDirectory(Game);
            // Five ".." steps lead from bin/Debug/<framework> of the test project to the
            // repository root, for example: framework folder, Debug, bin, project, tests.
            string stub = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "Game", "CavemanMagic.exe");
            File.Copy(stub, Path.Combine(Game, "CavemanMagic.exe"));
        }

        /// <summary>
        /// Runs the window's messages for a moment, or until the condition holds, at most 20 seconds.
        /// </summary>
        private static void Pump(Func<bool>? until = null)
        {
            // The do-while pumps at least once, even if the condition already holds.
            Stopwatch watch = Stopwatch.StartNew();
            do
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            while (until == null ? watch.ElapsedMilliseconds < 300 : !until() && watch.ElapsedMilliseconds < 20000);
        }

        /// <summary>
        /// Depth first: each child comes before its own descendants.
        /// </summary>
        private static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

        /// <summary>
        /// Single throws unless exactly one control has this text.
        /// </summary>
        private static Control Find(Form form, string text) => All(form).Single(control => control.Text == text);

        private static void Click(Form form, string text)
        {
            ((Button)Find(form, text)).PerformClick();
            // Lets the click's handlers and any awaited continuations run before the test asserts.
            Pump();
        }

        /// <summary>
        /// The texts of the menu's visible items, from the top.
        /// </summary>
        private static string[] Menu(Form form) =>
            Find(form, "Quit").Parent.Controls.Cast<Control>().Where(item => item.Visible).Select(item => item.Text).ToArray();

        /// <summary>
        /// Reads the private caveArtwork field by reflection, so renaming that field breaks these
        /// tests.
        /// </summary>
        private static Bitmap Art(Form1 form) =>
            (Bitmap)typeof(Form1).GetField("caveArtwork", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

        private static void Enter(TextBox address, string text)
        {
            address.Text = text;
            // Invoking the protected OnKeyDown raises KeyDown, so WebView2's Enter handler
            // navigates as if Enter had been pressed.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(address, new object[] { new KeyEventArgs(Keys.Enter) });
        }
    }
}
