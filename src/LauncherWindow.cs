/*
 * Runs the launcher's window: it paints the backdrop, crest and weather on each 40 ms timer tick,
 * using the time from one shared stopwatch, and sends each button to an install, play, locate,
 * move or uninstall flow. Long flows go through Run, which shows a busy state, does the work on a
 * thread-pool thread and posts the resulting LauncherState back to the UI thread, where ShowState
 * sets the status text, the button labels and which buttons are enabled. Check runs once the
 * window is shown and again on Retry. It may hand off to a newer launcher, loads the install root,
 * reads the signed manifest and picks NotInstalled, Ready or Updating; Updating leads straight
 * into UpdateGame. The fields state, root and offline are shared by all these flows.
 * VerifyBackground renders one frame off-screen for the tests.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

// The launcher's window: the backdrop with the LauncherAtmosphere weather, the install's LauncherState and a button for each action.
internal sealed class LauncherWindow : Form
{
    /// <summary>
    /// The crest is drawn this many pixels wide and centred, with its height scaled to keep the
    /// image's aspect ratio (see CrestBounds). The same width goes to LauncherAtmosphere so that
    /// its reflection lines up with the drawn crest.
    /// </summary>
    private const int CrestWidth = 300;
    private readonly Image backdrop = Art("Backdrop.png"), crest = Art("Crest.png");
    private readonly LauncherAtmosphere atmosphere;
    /// <summary>
    /// Animation time is taken from this stopwatch rather than from a tick count, so the weather
    /// keeps its speed even when timer ticks are late or dropped.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// A WinForms timer ticks on the UI thread, and each tick only invalidates the window; 1000 /
    /// 40 gives about 25 repaints a second.
    /// </summary>
    private readonly System.Windows.Forms.Timer frames = new System.Windows.Forms.Timer { Interval = 40 };
    /// <summary>
    /// Cancelled when the form closes. Its token reaches the launcher update and the download, and
    /// Run checks it to drop errors that come in after closing.
    /// </summary>
    private readonly CancellationTokenSource closing = new CancellationTokenSource();
    private readonly Button action = new Button(), locate = new Button { Text = "Locate existing game" }, move = new Button { Text = "Move" }, uninstall = new Button { Text = "Uninstall" };
    private readonly Font titleFont = new Font(FontFamily.GenericSansSerif, 30, FontStyle.Bold), textFont = new Font(FontFamily.GenericSansSerif, 11);
    /// <summary>
    /// checkLauncher is true only until the first Check gets past the launcher update, so a Retry
    /// does not check it again. offline is set when the manifest could not be fetched but an
    /// installed version exists.
    /// </summary>
    private bool checkLauncher, offline;
    private LauncherState state;
    private string root, status = "", notes = "";
    /// <summary>
    /// Progress value from 0 to 100. It is drawn only in the Updating and Moving states, and
    /// OnPaint clamps it.
    /// </summary>
    private int percent;

    public LauncherWindow(bool checkLauncher)
    {
        this.checkLauncher = checkLauncher; atmosphere = new LauncherAtmosphere(crest, CrestWidth);
        // The client area is exactly one atmosphere frame, and the fixed border and disabled
        // maximize keep it that size, because every position below is in fixed pixels.
        Text = "Godtier Playtest"; ClientSize = new Size(LauncherAtmosphere.Width, LauncherAtmosphere.Height); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; DoubleBuffered = true;
        action.Bounds = new Rectangle(1060, 540, 180, 56); locate.Bounds = new Rectangle(860, 540, 190, 26); move.Bounds = new Rectangle(860, 570, 93, 26); uninstall.Bounds = new Rectangle(957, 570, 93, 26);
        Controls.AddRange(new Control[] { action, locate, move, uninstall });
        // One button has three meanings, chosen by state: Install, Play, or Retry (which runs
        // Check again). In the busy states ShowState disables it, so no branch is needed for them.
        action.Click += delegate { if (state == LauncherState.NotInstalled) InstallGame(); else if (state == LauncherState.Ready) PlayGame(); else if (state == LauncherState.Failed) Check(); };
        locate.Click += delegate { LocateGame(); }; move.Click += delegate { MoveGame(); }; uninstall.Click += delegate { UninstallGame(); };
        frames.Tick += delegate { Invalidate(); };
        // Check starts only once the window is shown, because Run posts its result with
        // BeginInvoke, which needs the window handle to exist.
        Shown += delegate { frames.Start(); Check(); };
        // Cancelling first lets running work stop, and lets Run's error path return quietly
        // instead of posting to a window that is going away.
        FormClosing += delegate { closing.Cancel(); frames.Stop(); };
    }

    private static Image Art(string name) { return Image.FromStream(typeof(LauncherWindow).Assembly.GetManifestResourceStream("Launcher." + name)); }
    /// <summary>
    /// Example: in the 1280-pixel-wide frame the tests expect, x = (1280 - 300) / 2 = 490 (integer
    /// division); a 600×400 crest gets height round(300 × 400 / 600) = 200.
    /// </summary>
    private static RectangleF CrestBounds(Image crest) { return new RectangleF((LauncherAtmosphere.Width - CrestWidth) / 2, 60, CrestWidth, (float)Math.Round(CrestWidth * (double)crest.Height / crest.Width)); }

    /// <summary>
    /// Order matters: backdrop, then crest, then its reflection, then lightning and rain last, so
    /// the weather is drawn over the crest.
    /// </summary>
    private static void PaintBackdrop(Graphics g, Image backdrop, Image crest, LauncherAtmosphere atmosphere, double elapsed)
    {
        g.DrawImage(backdrop, 0, 0, LauncherAtmosphere.Width, LauncherAtmosphere.Height);
        RectangleF bounds = CrestBounds(crest);
        g.DrawImage(crest, bounds); atmosphere.PaintReflection(g, bounds, elapsed);
        atmosphere.PaintLightning(g, elapsed); atmosphere.PaintRain(g, elapsed);
    }

    /// <summary>
    /// Renders one frame at the fixed time 1.2 s instead of a stopwatch, using the embedded crest
    /// when crestFile is null or the given image file otherwise, and saves it as a PNG.
    /// atmosphere.Verify runs before painting; the tests expect a fully transparent crest to fail
    /// with a missing-reflection message.
    /// </summary>
    public static void VerifyBackground(string output, string crestFile)
    {
        using (Image backdrop = Art("Backdrop.png")) using (Image crest = crestFile == null ? Art("Crest.png") : Image.FromFile(crestFile)) using (LauncherAtmosphere atmosphere = new LauncherAtmosphere(crest, CrestWidth)) {
            atmosphere.Verify();
            using (Bitmap frame = new Bitmap(LauncherAtmosphere.Width, LauncherAtmosphere.Height)) {
                using (Graphics g = Graphics.FromImage(frame)) PaintBackdrop(g, backdrop, crest, atmosphere, 1.2);
                frame.Save(output, ImageFormat.Png);
            }
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics; PaintBackdrop(g, backdrop, crest, atmosphere, clock.Elapsed.TotalSeconds);
        g.DrawString("OBTENIX", titleFont, Brushes.White, 40, 40);
        g.DrawString(notes, textFont, Brushes.Gainsboro, new RectangleF(860, 60, 380, 440));
        g.DrawString(status, textFont, Brushes.White, new RectangleF(40, 540, 800, 24));
        // Example: percent 45 gives a bar 780 × 45 / 100 = 351 pixels wide (integer arithmetic);
        // the clamp keeps the bar between 0 and 780 pixels.
        if (state == LauncherState.Updating || state == LauncherState.Moving) { g.FillRectangle(Brushes.DimGray, 40, 572, 780, 8); g.FillRectangle(Brushes.Plum, 40, 572, 780 * Math.Max(0, Math.Min(100, percent)) / 100, 8); }
    }

    /// <summary>
    /// Also resets percent to 0 and reloads the patch notes from CurrentRelease; the notes are
    /// empty while no manifest has been read.
    /// </summary>
    private void ShowState(LauncherState next, string text)
    {
        state = next; status = text; percent = 0;
        // The busy states (Checking, Updating, Moving, Uninstalling) all show the same waiting
        // label.
        action.Text = next == LauncherState.NotInstalled ? "Install" : next == LauncherState.Ready ? "Play" : next == LauncherState.Failed ? "Retry" : "Please wait…";
        action.Enabled = next == LauncherState.NotInstalled || next == LauncherState.Ready || next == LauncherState.Failed;
        // Locate is enabled only when the action button is; Move and Uninstall need a ready
        // install.
        locate.Enabled = action.Enabled; move.Enabled = uninstall.Enabled = next == LauncherState.Ready;
        PatchNotes patch = Playtest.CurrentRelease == null ? null : Playtest.CurrentRelease.notes; notes = patch == null ? "" : patch.title + "\n\n" + patch.body;
        Invalidate();
    }

    /// <summary>
    /// Used only for the states Run's done delegates return, NotInstalled or Ready. Failures reach
    /// ShowState with the exception's message instead.
    /// </summary>
    private string Describe(LauncherState next)
    {
        if (next == LauncherState.NotInstalled) return "Obtenix is not installed. Install it, or locate an existing game.";
        return offline ? "Offline: the newest installed version is ready to play." : "Obtenix " + Build.Version + " is ready to play.";
    }

    /// <summary>
    /// Called from worker threads, so the update is marshalled onto the UI thread. It does not
    /// invalidate, because the frame timer repaints anyway. Once the handle is gone, BeginInvoke
    /// throws InvalidOperationException, which is ignored.
    /// </summary>
    private void Progress(string text, int value) { try { BeginInvoke((Action)delegate { status = text; percent = value; }); } catch (InvalidOperationException) { } }

    // Long work runs off the UI thread; closing the window cancels it.
    private void Run(LauncherState busy, string text, Action work, Func<LauncherState> done)
    {
        // Runs on the UI thread before the work is queued, so the buttons are disabled before any
        // click could start a second flow.
        ShowState(busy, text);
        ThreadPool.QueueUserWorkItem(delegate {
            Action finish;
            // done() also runs on the worker thread, so it may do file I/O such as Verify. An
            // Updating result leads into UpdateGame instead of showing a state.
            try { work(); LauncherState next = done(); finish = delegate { if (next == LauncherState.Updating) UpdateGame(); else ShowState(next, Describe(next)); }; }
            catch (LauncherHandoff) { finish = Close; }
            catch (Exception ex) { if (closing.IsCancellationRequested) return; finish = delegate { ShowState(LauncherState.Failed, ex.Message); }; }
            // Once the window's handle is gone, BeginInvoke throws InvalidOperationException, and
            // the result is dropped.
            try { BeginInvoke(finish); } catch (InvalidOperationException) { }
        });
    }

    private void Check()
    {
        Run(LauncherState.Checking, "Checking for updates…", delegate {
            // A launcher that was started by a handoff does not check for a launcher update itself
            // (the !handoff test on the next line).
            bool handoff = LauncherUpdate.IsHandoff; LauncherUpdate.SignalReady(); Playtest.DetectNetwork();
            // When TryUpdate returns true, throwing LauncherHandoff makes Run close this window
            // instead of showing a state.
            if (checkLauncher && !handoff && LauncherUpdate.TryUpdate(Progress, closing.Token)) throw new LauncherHandoff();
            checkLauncher = false; root = Installation.Load(); offline = false;
            // If the manifest fetch fails with a WebException but an installed version exists, the
            // launcher goes offline and skips the sequence check. With no installed version, the
            // exception propagates and the state becomes Failed.
            try { Playtest.Latest(); } catch (WebException) when (Playtest.Newest(root) != null) { offline = true; return; }
            // Throws if the server offers an older sequence than the one recorded in the root, so
            // a rollback ends in Failed.
            Playtest.CheckSequence(root);
        }, delegate {
            // No installed versions means NotInstalled, even when a manifest was read.
            if (Installation.Versions(root).Count == 0) return LauncherState.NotInstalled;
            if (offline) return LauncherState.Ready;
            // Verify throws IOException when the current release's folder lacks a listed file or a
            // file's hash differs; that result starts an update.
            try { Playtest.Verify(root); return LauncherState.Ready; } catch (IOException) { return LauncherState.Updating; }
        });
    }

    /// <summary>
    /// root is copied into a local on the UI thread, so the work uses the folder that was current
    /// when the update began.
    /// </summary>
    private void UpdateGame() { string target = root; Run(LauncherState.Updating, "Updating…", delegate { Playtest.Prepare(Progress, target, closing.Token); }, delegate { return LauncherState.Ready; }); }

    /// <summary>
    /// Returns null when the dialog is cancelled; every caller then returns without changing
    /// anything.
    /// </summary>
    private string Choose(string description, string selected)
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = description, SelectedPath = selected, ShowNewFolderButton = true })
            return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
    }

    private void InstallGame()
    {
        string folder = Choose("Choose an empty folder for Obtenix.", Installation.Load()); if (folder == null) return;
        // These steps run on the UI thread before any download: the folder is checked, marked and
        // saved as the root. An IO or access error shows Failed; otherwise UpdateGame downloads
        // into it.
        try { Installation.RequireInstallDestination(folder); Installation.Mark(folder); Installation.Save(folder); root = Installation.ValidateRoot(folder); UpdateGame(); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { ShowState(LauncherState.Failed, ex.Message); }
    }

    private void PlayGame()
    {
        // When offline or when no manifest was read, the newest installed version by sequence is
        // used; otherwise the folder named by the current release's hash. The game runs from that
        // version's Obtenix folder.
        string version = offline || Playtest.CurrentRelease == null ? Playtest.Newest(root) : Path.Combine(root, Playtest.CurrentRelease.sha256), game = Path.Combine(version, "Obtenix");
        // The process handle is disposed at once, so the launcher does not wait for the game. Only
        // a start failure (Win32Exception) changes the state.
        try { Process.Start(new ProcessStartInfo(Path.Combine(game, "Obtenix.exe")) { WorkingDirectory = game, UseShellExecute = false }).Dispose(); status = "Obtenix is running."; }
        catch (System.ComponentModel.Win32Exception ex) { ShowState(LauncherState.Failed, ex.Message); }
    }

    private void LocateGame()
    {
        string folder = Choose("Choose the folder that holds Obtenix.", root); if (folder == null) return;
        // Locate maps the chosen folder to the install root (the tests pass a version's game
        // folder). The root is saved and Check runs again; an IOException is only reported in a
        // message box.
        try { root = Installation.Locate(folder); Installation.Save(root); Check(); }
        catch (IOException ex) { MessageBox.Show(this, ex.Message, Text); }
    }

    private void MoveGame()
    {
        // source is captured before the work starts, because the worker later changes root.
        string folder = Choose("Choose an empty folder to move Obtenix to.", null), source = root; if (folder == null) return;
        // root is replaced from the worker thread after the move, by validating the destination
        // folder.
        Run(LauncherState.Moving, "Moving…", delegate { Installation.Move(source, folder, Progress); root = Installation.ValidateRoot(folder); }, delegate { return LauncherState.Ready; });
    }

    private void UninstallGame()
    {
        // The prompt states that the user's own files are kept; the tests show that only the
        // release files and the sequence record are removed.
        if (MessageBox.Show(this, "Uninstall Obtenix from " + root + "? Your own files in that folder are kept.", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        string target = root; Run(LauncherState.Uninstalling, "Uninstalling…", delegate { Installation.Uninstall(target); }, delegate { return LauncherState.NotInstalled; });
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the timer, atmosphere, images and fonts that this window created.
        if (disposing) { frames.Dispose(); atmosphere.Dispose(); backdrop.Dispose(); crest.Dispose(); titleFont.Dispose(); textFont.Dispose(); }
        base.Dispose(disposing);
    }
}
