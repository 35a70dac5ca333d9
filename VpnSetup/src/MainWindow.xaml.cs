/*
 * Drives the setup window. Clicking Install starts a worker thread that installs .NET 4.5 if
 * needed, runs the embedded VPN installer silently, launches the installed WebAppHost and then
 * sets the done flag. A one-second dispatcher timer closes the window once that flag is set. Every
 * embedded file is written into one per-process folder from TempDirectory. The silent path in App
 * calls RunInstaller without creating the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Win32;
using VpnSetup.Properties;
using Control = System.Windows.Forms.Control;
using Point = System.Drawing.Point;

namespace VpnSetup
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Screen position of the last drag step; a positive X marks a drag in progress, and (0,0)
        /// means none.
        /// </summary>
        private Point mouseCaptionPosition;
        private DispatcherTimer timer;
        private bool done;
        private static string tempDirectory = string.Empty;

        public MainWindow()
        {
            try
            {
                // Any failure while guessing the culture, including an out-of-range Substring on a
                // short parent name, is swallowed so the window still opens with the default
                // culture.
                SetSelectedCulture();
            }
            catch (Exception)
            {
            }

            InitializeComponent();
            SetDisclaimer();
            InitAnimatedGif();
        }

        private static void SetSelectedCulture()
        {
            // file name format: "VpnSetup.[lang].exe"
            var fileName = Path.GetFileName(typeof(MainWindow).Assembly.Location);
            var splitted = fileName.Split('.');
            if (splitted.Length >= 3)
            {
                // The second-to-last part is the language. For example, "VpnSetup.de-DE.exe"
                // splits into three parts, giving "de-DE".
                ResourceMessage.CurrentCulture = splitted[splitted.Length - 2];
                return;
            }

            // file name for chainloader: "VpnSetuper(5g6k5n).[lang].exe"
            var parent = Process.GetCurrentProcess().Parent();
            if (parent != null)
            {
                var parentFileName = parent.ProcessName;
                var pos = parentFileName.LastIndexOf('.');
                if (pos > 0)
                {
                    // ProcessName has no ".exe", so the last dot precedes the language, and
                    // exactly five characters are taken. For example, "VpnSetuper(5g6k5n).de-DE"
                    // gives "de-DE".
                    ResourceMessage.CurrentCulture = parentFileName.Substring(pos + 1, 5);
                }
            }
        }

        public static string TempDirectory
        {
            get
            {
                // The first access creates a GUID-named folder under the application base
                // directory, and the static field keeps it for every later call in the process.
                if (string.IsNullOrEmpty(tempDirectory))
                {
                    tempDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Guid.NewGuid().ToString("N"));
                    if (!Directory.Exists(tempDirectory))
                    {
                        Directory.CreateDirectory(tempDirectory);
                    }
                }

                return tempDirectory;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void Label_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && mouseCaptionPosition.X > 0)
            {
                var position = Control.MousePosition;
                // The window moves by the mouse delta since the previous step. For example, a
                // press at (100,50) followed by a move to (110,55) shifts it 10 right and 5 down.
                Left += position.X - mouseCaptionPosition.X;
                Top += position.Y - mouseCaptionPosition.Y;
                mouseCaptionPosition = position;
            }
        }

        private void Label_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mouseCaptionPosition = Control.MousePosition;
        }

        private void Label_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            mouseCaptionPosition = new Point(0, 0);
        }

        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            Install.IsEnabled = false;
            InstallView.Visibility = Visibility.Collapsed;
            ProgressView.Visibility = Visibility.Visible;

            timer = new DispatcherTimer {Interval = new TimeSpan(0, 0, 1)};
            timer.Tick += Timer_Tick;
            timer.Start();

            // The install steps run off the UI thread so the progress animation keeps playing.
            // Each step blocks until its process exits, so the steps run strictly in order.
            new System.Threading.Thread(() =>
                                        {
                                            System.Threading.Thread.Sleep(500);
                                            if (!DotNet45Installed())
                                            {
                                                Catch.All(() => RunExecutable("DotNet45Installer.exe", string.Empty, Properties.Resources.DotNet45Installer));
                                            }

                                            RunInstaller(ResourceMessage.CurrentCulture);
                                            System.Threading.Thread.Sleep(500);
                                            StartUI();
                                            // Set last, so the timer closes the window only after
                                            // the WebAppHost launch has been attempted.
                                            done = true;
                                        }).Start();
        }

        private void StartUI()
        {
            try
            {
                // The path combines Program Files (x86), or Program Files when that variable is
                // unset, with the configured subfolder and executable name. A launch failure is
                // ignored.
                var path = Path.Combine(Path.Combine(ProgramFilesPath, Settings.Default.InstallationSubPath), Settings.Default.WebAppHostExecutableName);
                Process.Start(new ProcessStartInfo {FileName = path});
            }
            catch (Exception)
            {
            }
        }

        private string ProgramFilesPath => Environment.GetEnvironmentVariable("PROGRAMFILES(X86)")
                                           ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        public static void RunInstaller(string language)
        {
            // For example, "de-DE" yields the arguments /S /LANG="de-DE", while an empty language
            // leaves only "/S".
            var languageParam = string.IsNullOrEmpty(language) ? string.Empty : $"/LANG=\"{language}\"";
            Catch.All(() => RunExecutable("VpnInstaller.exe", $"/S {languageParam}", Properties.Resources.vpninstaller));
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (done)
            {
                // Closing here runs on the UI thread, because DispatcherTimer ticks on the
                // dispatcher.
                Close();
                timer.Stop();
            }
        }

        private bool DotNet45Installed()
        {
            using (var ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                // A Release value under the NDP v4 Full key indicates .NET Framework 4.5 or later.
                return ndpKey != null && ndpKey.GetValue("Release") != null;
            }
        }

        private void InitAnimatedGif()
        {
            var progressGif = Path.Combine(TempDirectory, "progress.gif");
            File.WriteAllBytes(progressGif, Properties.Resources.progress);
            progress.Source = new Uri("file://" + progressGif);
        }

        private static void RunExecutable(string fileName, string arguments, byte[] content)
        {
            var path = Path.Combine(TempDirectory, fileName);
            File.WriteAllBytes(path, content);
            // The "runas" verb asks for elevation and takes effect only with UseShellExecute set.
            // WaitForExit blocks the calling thread until the installer finishes.
            Process.Start(new ProcessStartInfo {FileName = path, Arguments = arguments, UseShellExecute = true, Verb = "runas"})
                   .WaitForExit();
        }

        private void progress_MediaEnded(object sender, RoutedEventArgs e)
        {
            // The clip loops by rewinding to 100 ms and playing again whenever it ends.
            progress.Position = TimeSpan.FromMilliseconds(100);
            progress.Play();
        }

        private void SetDisclaimer()
        {
            // Splits the localized disclaimer at the {EULA} and {PrivacyPolicy} placeholders into
            // three text runs with two links between them. The links follow whichever placeholder
            // comes first, and the text relies on both being present. For example, "Read {EULA}
            // and {PrivacyPolicy}." gives "Read", the EULA link, "and", the privacy link and ".".
            var orig = VpnMessages.Disclaimer;
            var pos1 = orig.IndexOf("{EULA}", StringComparison.Ordinal);
            var pos2 = orig.IndexOf("{PrivacyPolicy}", StringComparison.Ordinal);
            if (pos1 < pos2)
            {
                Disclaimer1.Text = orig.Substring(0, pos1).TrimEnd();
                DisclaimerLink1.NavigateUri = new Uri(VpnMessages.Eula_link);
                DisclaimerLinkText1.Text = VpnMessages.Eula;
                Disclaimer2.Text = orig.Substring(pos1 + "{EULA}".Length, pos2 - pos1 - "{EULA}".Length).Trim();
                DisclaimerLink2.NavigateUri = new Uri(VpnMessages.PrivacyPolicy_link);
                DisclaimerLinkText2.Text = VpnMessages.PrivacyPolicy;
                Disclaimer3.Text = orig.Substring(pos2 + "{PrivacyPolicy}".Length).TrimStart();
            }
            else
            {
                Disclaimer1.Text = orig.Substring(0, pos2).TrimEnd();
                DisclaimerLink1.NavigateUri = new Uri(VpnMessages.PrivacyPolicy_link);
                DisclaimerLinkText1.Text = VpnMessages.PrivacyPolicy;
                Disclaimer2.Text = orig.Substring(pos2 + "{PrivacyPolicy}".Length, pos1 - pos2 - "{PrivacyPolicy}".Length).Trim();
                DisclaimerLink2.NavigateUri = new Uri(VpnMessages.Eula_link);
                DisclaimerLinkText2.Text = VpnMessages.Eula;
                Disclaimer3.Text = orig.Substring(pos1 + "{EULA}".Length).TrimStart();
            }
        }
    }
}
