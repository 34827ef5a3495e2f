/*
 * Runs a setup wizard that downloads the latest installer named in a release manifest, checks it
 * against the manifest's size and SHA-512 hash, and runs it silently into a folder the user can
 * pick. The constructor loads the layout from an embedded XAML resource, binds the named controls,
 * reads any existing install from the per-user registry and wires the buttons; the manifest is
 * then fetched in the background once the window has loaded. Install drives the flow: it probes
 * the folder, downloads on a worker task while reporting to the bar, runs the installer, and
 * switches between the welcome, progress, done and error panels. The cts field is the cancellation
 * handle shared with the cancel button and the Closing handler, and installerRunning makes Closing
 * refuse while the installer process runs.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;

namespace CyraTia
{
    // Wizard window: welcome → download → install → done/error. All network IO and the silent
    // installer run on a worker thread; every UI mutation goes through the dispatcher.
    internal sealed class SetupWindow : Window
    {
        /// <summary>
        /// Both the manifest and the installer file are requested by appending to this value, so it
        /// has to end with a slash.
        /// </summary>
        const string BaseUrl = "https://downloads.example/desktop/";
        /// <summary>
        /// Names the subkey read both under Software and under the Uninstall key of the current
        /// user.
        /// </summary>
        const string AppGuid = "973fc3bb-d266-5b74-9199-956f522ccc13";
        /// <summary>
        /// An install counts as present only if this file exists in the registered folder, and as
        /// successful only if it exists in the target folder after the installer exits.
        /// </summary>
        const string ExeName = "TelvaTor.exe";
        /// <summary>
        /// Used as the last folder name of install paths and as the name of the desktop shortcut
        /// checked on upgrades.
        /// </summary>
        const string AppDirName = "TelvaTor";
        const string UserAgent = "CyraTia/1.0";

        /// <summary>
        /// Called once the native window handle exists, to request rounded corners; its return
        /// value is ignored.
        /// </summary>
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// The four wizard panels; ShowPanel collapses all but the one it is given.
        /// </summary>
        readonly FrameworkElement welcome, progress, done, error;
        readonly Button installButton, changeFolder, launchButton, retryButton, offlineLink;
        readonly Button minButton, closeButton, cancelButton;
        readonly CheckBox desktopCheck, startMenuCheck;
        readonly TextBlock folderText, folderError, versionText;
        readonly TextBlock progressTitle, progressStatus, progressPercent, errorText, doneText;
        readonly ProgressBar bar;

        readonly string installedDir;      // install found in the registry, or null
        readonly string installedVersion;  // DisplayVersion of that install, null when it can't be read
        /// <summary>
        /// The folder the next install targets; PickFolder changes it, and Install copies it into a
        /// local at the start so the rest of the run uses that copy.
        /// </summary>
        string installDir;
        /// <summary>
        /// Null until the manifest has been fetched; set by the background fetch or by Install, and
        /// read by the labels and the offline link.
        /// </summary>
        Release release;
        CancellationTokenSource cts;       // non-null while a download is in flight
        /// <summary>
        /// True from the end of the download until the installer has finished; while set, the
        /// Closing handler cancels the close.
        /// </summary>
        bool installerRunning;
        DispatcherTimer creep;             // advances the bar while the silent installer unpacks

        /// <summary>
        /// Any named element missing from the XAML makes Find throw here, so the window is never
        /// shown with an unbound control.
        /// </summary>
        public SetupWindow()
        {
            Title = "Установка TelvaTor";
            Width = 460;
            Height = 520;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI");
            Background = new SolidColorBrush(Color.FromRgb(20, 13, 46));

            // Custom title bar: the caption area can be dragged, the caption buttons are drawn by hand.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 40,
                ResizeBorderThickness = new Thickness(0),
                GlassFrameThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });
            // Created up front because Install, ShowError and SetProgress write to it without a
            // null check.
            TaskbarItemInfo = new TaskbarItemInfo();

            FrameworkElement root;
            // The layout is read from the assembly's embedded resources rather than compiled XAML,
            // so every control is reached by name below.
            using (Stream s = Resource("Window.xaml"))
                root = (FrameworkElement)XamlReader.Load(s);
            Content = root;

            welcome = Find<FrameworkElement>(root, "Welcome");
            progress = Find<FrameworkElement>(root, "Progress");
            done = Find<FrameworkElement>(root, "Done");
            error = Find<FrameworkElement>(root, "Error");
            installButton = Find<Button>(root, "InstallButton");
            changeFolder = Find<Button>(root, "ChangeFolder");
            launchButton = Find<Button>(root, "LaunchButton");
            retryButton = Find<Button>(root, "RetryButton");
            offlineLink = Find<Button>(root, "OfflineLink");
            minButton = Find<Button>(root, "MinButton");
            closeButton = Find<Button>(root, "CloseButton");
            cancelButton = Find<Button>(root, "CancelButton");
            desktopCheck = Find<CheckBox>(root, "DesktopCheck");
            startMenuCheck = Find<CheckBox>(root, "StartMenuCheck");
            folderText = Find<TextBlock>(root, "FolderText");
            folderError = Find<TextBlock>(root, "FolderError");
            versionText = Find<TextBlock>(root, "VersionText");
            progressTitle = Find<TextBlock>(root, "ProgressTitle");
            progressStatus = Find<TextBlock>(root, "ProgressStatus");
            progressPercent = Find<TextBlock>(root, "ProgressPercent");
            errorText = Find<TextBlock>(root, "ErrorText");
            doneText = Find<TextBlock>(root, "DoneText");
            bar = Find<ProgressBar>(root, "Bar");
            // One frozen bitmap is shared by both image controls.
            ImageSource logo = LoadLogo();
            Find<Image>(root, "Logo").Source = logo;
            Find<Image>(root, "ProgressLogo").Source = logo;

            // The caption buttons sit inside the drag area, so they have to opt back into the
            // client area — otherwise a click on them is swallowed as a window move.
            WindowChrome.SetIsHitTestVisibleInChrome(minButton, true);
            WindowChrome.SetIsHitTestVisibleInChrome(closeButton, true);

            // Both registry reads swallow errors and return null, so an absent or unreadable entry
            // is treated as a fresh install.
            installedDir = ReadInstalledDir();
            installedVersion = ReadInstalledVersion();
            // Upgrade → the existing folder. Otherwise → the default.
            installDir = installedDir ?? DefaultInstallDir();
            folderText.Text = installDir;
            folderText.ToolTip = installDir;
            // On an upgrade the folder cannot be changed, and the checkboxes start from the
            // existing install: ticked for a desktop link that exists, and for the start menu
            // unless the opt-out marker file exists.
            if (installedDir != null)
            {
                changeFolder.Visibility = Visibility.Collapsed;
                desktopCheck.IsChecked = File.Exists(DesktopLink());
                startMenuCheck.IsChecked = !File.Exists(NoStartMenuMarker());
            }
            // Runs before the manifest is known, so at first the labels show only what the
            // registry gave; FetchReleaseInBackground calls it again on success.
            UpdateLabels();

            minButton.Click += delegate { WindowState = WindowState.Minimized; };
            closeButton.Click += delegate { Close(); };
            // Retry runs the same Install from the start, probing the folder and downloading
            // again.
            installButton.Click += delegate { Install(); };
            retryButton.Click += delegate { Install(); };
            changeFolder.Click += delegate { PickFolder(); };
            // Only signals the token; Install sees the cancellation and returns to the welcome
            // panel.
            cancelButton.Click += delegate { if (cts != null) cts.Cancel(); };
            launchButton.Click += delegate { Launch(); };
            offlineLink.Click += delegate { OpenOfflineInstaller(); };
            // RoundCorners needs the native handle, which exists only from SourceInitialized
            // onwards.
            SourceInitialized += delegate { RoundCorners(); };
            Loaded += delegate { FetchReleaseInBackground(); };
            // While the installer runs the close is refused; during a download the download is
            // cancelled and the window still closes.
            Closing += delegate(object s, CancelEventArgs e) {
                if (installerRunning) { e.Cancel = true; return; }
                if (cts != null) cts.Cancel();
            };

            // Clears leftovers from an earlier run in the temp folder before anything is
            // downloaded there.
            CleanTemp();
            ShowPanel(welcome);
        }

        // Probing the server must never block opening the window. The welcome screen renders
        // with what the registry tells, and the release info arrives afterwards.
        async void FetchReleaseInBackground()
        {
            // Any failure, network or parsing, is dropped: release stays null and Install fetches
            // the manifest itself.
            try
            {
                release = await Task.Run(() => FetchRelease());
                UpdateLabels();
            }
            catch { }
        }

        // --- Install ---

        async void Install()
        {
            // Checked first and needs no network, so an unsupported system reaches the error panel
            // straight away.
            if (!Environment.Is64BitOperatingSystem)
            {
                ShowError("TelvaTor работает только на 64-битной Windows.");
                return;
            }
            // The folder must be writable as the current user. Check it now rather than after
            // the whole archive has been downloaded.
            string dir = installDir;
            string reason = CheckWritable(dir);
            // A reason sends the user back to the welcome panel with the message under the folder;
            // this also applies when Retry is pressed on the error panel.
            if (reason != null)
            {
                ShowPanel(welcome);
                folderError.Text = reason;
                folderError.Visibility = Visibility.Visible;
                return;
            }
            folderError.Visibility = Visibility.Collapsed;
            // Checkbox states are read here on the UI thread, before any worker task starts.
            bool desktop = desktopCheck.IsChecked == true;
            bool startMenu = startMenuCheck.IsChecked == true;

            // A new source for each attempt; the finally disposes this local and clears cts, so
            // the cancel button and Closing stop using it.
            CancellationTokenSource localCts = new CancellationTokenSource();
            CancellationToken token = localCts.Token;
            cts = localCts;
            string installerPath = null;
            try
            {
                progressTitle.Text = "Скачиваем TelvaTor";
                progressStatus.Text = "Подключаемся к серверу…";
                cancelButton.Visibility = Visibility.Visible;
                SetProgress(0);
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
                ShowPanel(progress);

                // Fetched here only when the background fetch has not succeeded; a failure is
                // handled by the catch blocks below.
                if (release == null)
                    release = await Task.Run(() => FetchRelease(), token);
                UpdateLabels();
                Release target = release; // single assignment so the download lambda can't see it change
                // Progress<T> created on the UI thread posts each report back to it, so the
                // handler may set controls. The download fills the bar from 0 to 85, leaving the
                // rest for the install step: 30 MB of 60 MB gives 0.5, that is a bar value of
                // 42.5.
                Progress<long[]> report = new Progress<long[]>(delegate(long[] p) {
                    long total = p[1];
                    // With no known total the bar stays at 0 and only the downloaded megabytes are
                    // shown; Min holds it at 85 if more bytes arrive than announced.
                    double fraction = total > 0 ? Math.Min(1.0, (double)p[0] / total) : 0;
                    SetProgress(fraction * 85);
                    progressStatus.Text = total > 0
                        ? string.Format("{0} из {1} МБ", Mb(p[0]), Mb(total))
                        : string.Format("{0} МБ", Mb(p[0]));
                });
                // Each report is a two-element array: bytes written so far, then the expected
                // total.
                installerPath = await Task.Run(() => Download(target, token, report), token);

                // From here on nothing can be cancelled: the cancel button is hidden, the close
                // button disabled and Closing refused.
                installerRunning = true;
                cancelButton.Visibility = Visibility.Collapsed;
                closeButton.IsEnabled = false;
                progressTitle.Text = "Устанавливаем TelvaTor";
                progressStatus.Text = "Это займёт несколько секунд…";
                StartCreep();

                // Not given the token, so a running installer is waited for to the end.
                int code = await Task.Run(() => RunInstaller(installerPath, dir, desktop, startMenu));

                StopCreep();
                // A zero exit code alone is not enough; the main executable must also exist in the
                // target folder.
                if (code != 0 || !File.Exists(Path.Combine(dir, ExeName)))
                    throw new InstallerFailedException(code);

                installDir = dir;
                SetProgress(100);
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
                // installedDir still holds the value read at startup, so upgrades get the version
                // message and first installs the generic one.
                doneText.Text = installedDir != null
                    ? "Версия " + target.Version + " готова к работе."
                    : "Всё готово — можно начинать.";
                ShowPanel(done);
            }
            catch (OperationCanceledException)
            {
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
                ShowPanel(welcome);
            }
            catch (Exception ex)
            {
                // A cancel that aborts the request can surface as an exception other than
                // OperationCanceledException; checking the token sends it to the welcome panel
                // instead of the error panel.
                if (token.IsCancellationRequested)
                {
                    TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
                    ShowPanel(welcome);
                }
                else
                    ShowError(Describe(ex));
            }
            finally
            {
                StopCreep();
                installerRunning = false;
                closeButton.IsEnabled = true;
                // installerPath is still null when the download did not complete, so a partial
                // file stays until CleanTemp runs on the next start.
                TryDelete(installerPath);
                localCts.Dispose();
                cts = null;
            }
        }

        /// <summary>
        /// Starts the installed program through the shell with its own folder as working directory,
        /// then closes the wizard whether or not the start succeeded.
        /// </summary>
        void Launch()
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(Path.Combine(installDir, ExeName));
                info.UseShellExecute = true;
                info.WorkingDirectory = installDir;
                Process.Start(info);
            }
            catch { }
            Close();
        }

        // The error screen links to where the installer file can be fetched by hand.
        void OpenOfflineInstaller()
        {
            // With the manifest known the link points at the installer file itself; otherwise at
            // the base folder.
            string url = release != null ? BaseUrl + Uri.EscapeDataString(release.FileName) : BaseUrl;
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(url);
                info.UseShellExecute = true;
                Process.Start(info);
            }
            catch { }
        }

        void PickFolder()
        {
            // The picker opens at the current target if it exists, otherwise at its parent, which
            // for a default folder not yet created is the folder that would contain it.
            string current = Directory.Exists(installDir) ? installDir : Path.GetDirectoryName(installDir);
            string chosen = FolderPicker.Pick(new System.Windows.Interop.WindowInteropHelper(this).Handle, current);
            // Null means the picker was dismissed, and the target stays as it was.
            if (chosen == null) return;
            // Whatever the user chose, the install always lands in a TelvaTor subfolder of it:
            // picking "Programs" must not dump files into the middle of that folder.
            if (Path.GetPathRoot(chosen) != chosen) chosen = chosen.TrimEnd('\\');
            // For example, picking C:\Apps gives C:\Apps\TelvaTor, while picking C:\Apps\TelvaTor
            // is kept as is. The trailing backslash is trimmed first, because GetFileName of
            // "C:\Apps\" is empty; a drive root such as C:\ keeps it, as "C:" would make
            // C:TelvaTor, a path relative to that drive's current folder.
            if (!string.Equals(Path.GetFileName(chosen), AppDirName, StringComparison.OrdinalIgnoreCase))
                chosen = Path.Combine(chosen, AppDirName);
            installDir = chosen;
            folderText.Text = chosen;
            folderText.ToolTip = chosen;
            // A new choice clears any earlier error; the folder is probed again on the next
            // Install.
            folderError.Visibility = Visibility.Collapsed;
        }

        // --- Network ---

        static Release FetchRelease()
        {
            // The tick count makes each manifest URL distinct, and the cache policy bypasses local
            // caches, so an older copy is not read back.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + "latest.yml?t=" + DateTime.UtcNow.Ticks);
            req.UserAgent = UserAgent;
            // 20 seconds for getting the response and 20 seconds for each read of the body.
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (WebResponse resp = req.GetResponse())
            using (Stream body = resp.GetResponseStream())
            using (StreamReader reader = new StreamReader(body, Encoding.UTF8))
                return Release.Parse(reader.ReadToEnd());
        }

        // Returns the path of the downloaded installer, verified against the size and SHA-512
        // from latest.yml.
        static string Download(Release r, CancellationToken ct, IProgress<long[]> report)
        {
            // Downloads go to a fixed temp subfolder that CleanTemp deletes when the window is
            // constructed.
            string folder = TempDir();
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, r.FileName);
            // The file name is escaped for the URL only; the local file keeps the name from the
            // manifest.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + Uri.EscapeDataString(r.FileName));
            req.UserAgent = UserAgent;
            // 30 seconds to get the response, then up to 60 seconds for any single read.
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            try
            {
                // Cancelling aborts the request, which ends a Read blocked on the network;
                // disposing the registration detaches the callback when the download ends.
                using (ct.Register(delegate { req.Abort(); }))
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream body = resp.GetResponseStream())
                using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                using (SHA512 sha = SHA512.Create())
                {
                    // The server's Content-Length is preferred; the manifest size is only the
                    // fallback for progress.
                    long total = resp.ContentLength > 0 ? resp.ContentLength : r.Size;
                    byte[] buffer = new byte[1 << 16];
                    long done = 0;
                    // Started from the current tick count, not zero: after about 25 days of uptime
                    // the count is negative and a difference against zero would never pass 80.
                    int lastTick = Environment.TickCount;
                    int n;
                    while ((n = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked after each block, so a cancel is noticed within one 64 KB read
                        // even when the abort raises nothing.
                        ct.ThrowIfCancellationRequested();
                        file.Write(buffer, 0, n);
                        // Hashing as the blocks are written means the file is never read back; a
                        // null output buffer skips the copy.
                        sha.TransformBlock(buffer, 0, n, null, 0);
                        done += n;
                        if (Environment.TickCount - lastTick > 80) // ~12/s — plenty for a smooth bar
                        {
                            lastTick = Environment.TickCount;
                            report.Report(new long[] { done, total });
                        }
                    }
                    // Finishes the hash with an empty last block; sha.Hash can be read only after
                    // this call.
                    sha.TransformFinalBlock(buffer, 0, 0);
                    // Sent unconditionally so the bar shows the final count even when the last
                    // block came within 80 ms of the previous report.
                    report.Report(new long[] { done, total });
                    // Each check runs only when the manifest supplied a value: a size of 0 or an
                    // empty hash skips it. The hash comparison expects Release.Sha512 to hold the
                    // digest in Base64.
                    if (r.Size > 0 && done != r.Size)
                        throw new InvalidDataException("size mismatch");
                    if (!string.IsNullOrEmpty(r.Sha512) && Convert.ToBase64String(sha.Hash) != r.Sha512)
                        throw new InvalidDataException("checksum mismatch");
                }
                return path;
            }
            catch (WebException)
            {
                // An aborted request surfaces as a WebException; when the token was cancelled it
                // becomes a cancellation, so Install shows the welcome panel rather than an error.
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                throw;
            }
        }

        static int RunInstaller(string file, string dir, bool desktop, bool startMenu)
        {
            // The two opt-out flags are added only for an unchecked box, so both ticked gives just
            // the silent switch and the folder.
            StringBuilder args = new StringBuilder("/S");
            if (!desktop) args.Append(" --no-desktop-shortcut");
            if (!startMenu) args.Append(" --no-start-menu-shortcut");
            args.Append(" /D=").Append(dir); // must stay last — NSIS takes everything after it verbatim
            ProcessStartInfo info = new ProcessStartInfo(file, args.ToString());
            // Started directly without a shell or console window; WaitForExit blocks the worker
            // task, not the UI thread.
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            using (Process p = Process.Start(info))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        // --- UI helpers ---

        void ShowPanel(FrameworkElement panel)
        {
            // All other panels are collapsed first; the chosen one is then shown and faded in over
            // 220 ms.
            foreach (FrameworkElement p in new[] { welcome, progress, done, error })
                if (p != panel) p.Visibility = Visibility.Collapsed;
            // Only the visible panel's main button is the default, so Enter installs, launches or
            // retries depending on the panel.
            installButton.IsDefault = panel == welcome;
            launchButton.IsDefault = panel == done;
            retryButton.IsDefault = panel == error;
            panel.Visibility = Visibility.Visible;
            panel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        }

        void ShowError(string message)
        {
            // The taskbar button is switched to its error state along with the panel.
            TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Error;
            errorText.Text = message;
            ShowPanel(error);
        }

        /// <summary>
        /// Takes a percentage from 0 to 100; the label truncates, so 42.5 shows as 42 %, and the
        /// taskbar gets the same value as a fraction.
        /// </summary>
        void SetProgress(double value)
        {
            bar.Value = value;
            progressPercent.Text = (int)value + " %";
            TaskbarItemInfo.ProgressValue = value / 100;
        }

        // While the silent installer runs, the bar crawls towards 97% so it never looks frozen.
        void StartCreep()
        {
            creep = new DispatcherTimer();
            creep.Interval = TimeSpan.FromMilliseconds(100);
            // Each tick closes 3% of the gap to 97: from 85 the first tick gives 85.36, and the
            // bar approaches 97 without reaching it until success sets 100.
            creep.Tick += delegate { SetProgress(bar.Value + (97 - bar.Value) * 0.03); };
            creep.Start();
        }

        // Also called from the finally, so the timer never outlives a failed install.
        void StopCreep()
        {
            // Nothing happens once the timer has been cleared, so the second call from the finally
            // does no harm.
            if (creep == null) return;
            creep.Stop();
            creep = null;
        }

        void UpdateLabels()
        {
            // The button reads as install when nothing is registered, as update when the manifest
            // version differs from the registered one, and as reinstall otherwise, which includes
            // an existing install before the manifest arrives.
            if (installedDir == null) installButton.Content = "Установить";
            else if (release != null && release.Version != installedVersion) installButton.Content = "Обновить TelvaTor";
            else installButton.Content = "Переустановить";

            // Without a manifest only the registered version is shown, or an empty label when none
            // was read.
            if (release == null)
            {
                versionText.Text = installedVersion != null ? "Установлена версия " + installedVersion : "";
                return;
            }
            // Both versions are shown when they are known and differ; otherwise the release
            // version, with its size when the manifest gave one.
            if (installedVersion != null && installedVersion != release.Version)
                versionText.Text = "Установлена " + installedVersion + " · новая версия " + release.Version;
            else
                versionText.Text = release.Size > 0
                    ? string.Format("Версия {0} · {1} МБ", release.Version, Mb(release.Size))
                    : "Версия " + release.Version;
        }

        // Asks DWM for rounded corners; this is cosmetic and must not throw.
        void RoundCorners()
        {
            try
            {
                int round = 2; // DWMWCP_ROUND
                DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 33, ref round, 4);
            }
            catch { }
        }

        // Turns a failure into a sentence the user can act on.
        static string Describe(Exception ex)
        {
            // Anything not matched below falls back to the exception's own message.
            if (ex is InstallerFailedException) return "Установщик завершился с ошибкой (код " + ((InstallerFailedException)ex).Code
                + "). Закройте TelvaTor, если он открыт, и попробуйте ещё раз.";
            if (ex is InvalidDataException) return "Файл скачался с ошибками. Попробуйте ещё раз.";
            if (ex is WebException) return "Не удалось связаться с сервером TelvaTor. Проверьте подключение к интернету и попробуйте ещё раз.";
            if (ex is UnauthorizedAccessException) return "Нет доступа к папке установки. Выберите другую папку.";
            if (ex is IOException) return "Не удалось записать файлы. Проверьте, что на диске достаточно места.";
            return ex.Message;
        }

        // --- Paths ---

        static string DefaultInstallDir()
        {
            // The default target is a per-user folder under local application data.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppDirName);
        }

        static string DesktopLink() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppDirName + ".lnk"); }
        /// <summary>
        /// The existence of this file is read as the start-menu shortcut having been turned off.
        /// </summary>
        static string NoStartMenuMarker() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "telvator-desktop", "no-start-menu-shortcut"); }
        static string TempDir() { return Path.Combine(Path.GetTempPath(), "CyraTia"); }

        static string ReadInstalledDir()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\" + AppGuid))
                {
                    // A registered folder counts only while the executable is still in it;
                    // otherwise the install is treated as fresh.
                    string loc = key == null ? null : key.GetValue("InstallLocation") as string;
                    return !string.IsNullOrEmpty(loc) && File.Exists(Path.Combine(loc, ExeName)) ? loc : null;
                }
            }
            catch { return null; }
        }

        static string ReadInstalledVersion()
        {
            try
            {
                // The version comes from the uninstall entry, a different key from the one holding
                // the folder, so either may be present without the other.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + AppGuid))
                    return key == null ? null : key.GetValue("DisplayVersion") as string;
            }
            catch { return null; }
        }

        // Probes the folder by creating it and writing a file into it; a folder created only by
        // the probe is removed again. Returns a sentence for the user rather than an exception.
        static string CheckWritable(string dir)
        {
            bool existed = Directory.Exists(dir);
            try
            {
                // Creates missing parent folders too; only dir itself is removed afterwards, so
                // created parents remain.
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".telvator-setup-probe");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                if (!existed) Directory.Delete(dir); // only if this probe created it
                return null;
            }
            catch
            {
                // Every failure, an invalid path included, maps to the same message.
                return "Нет доступа к этой папке. Выберите другую — например, в своей папке пользователя.";
            }
        }

        static void CleanTemp()
        {
            // Deletes recursively; a locked file makes it fail, which is ignored.
            try { if (Directory.Exists(TempDir())) Directory.Delete(TempDir(), true); }
            catch { }
        }

        static void TryDelete(string file)
        {
            if (file == null) return;
            try { File.Delete(file); }
            catch { }
        }

        // Bytes to whole binary megabytes (1 048 576).
        static string Mb(long bytes) { return Math.Round(bytes / 1048576.0).ToString("0"); }

        static Stream Resource(string name)
        {
            // Resource names are the namespace prefix plus the file name; an unknown name gives a
            // null stream.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("CyraTia." + name);
        }

        static ImageSource LoadLogo()
        {
            BitmapImage image = new BitmapImage();
            using (Stream s = Resource("logo.png"))
            {
                image.BeginInit();
                // OnLoad decodes the image during EndInit, so the stream can be disposed right
                // after; it is decoded at 256 pixels wide, and Freeze lets both image controls
                // share it.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 256;
                image.StreamSource = s;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Throws with the element's name when it is absent or of another type than T.
        /// </summary>
        static T Find<T>(FrameworkElement root, string name) where T : class
        {
            T found = root.FindName(name) as T;
            if (found == null) throw new InvalidOperationException("Window.xaml: missing " + name);
            return found;
        }

    }
}
