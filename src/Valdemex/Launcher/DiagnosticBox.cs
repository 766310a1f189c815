/*
 * Shows a window with pass or fail results for several connectivity and file checks, plus upload
 * and download speeds. Each RunDiagnose call runs a new Diagnose, ORs its flags into the public
 * fields and writes the labels. In non-windowed mode the constructor runs the checks at once.
 * Otherwise Window_Loaded shows "CHECKING" and starts a one-second timer, and the first tick stops
 * that timer and runs the checks.
 */
using System;
using Valdemex.Localization;
using System.Windows;
using System.Windows.Threading;

using Valdemex.Utils;

using Forms = System.Windows.Forms;

namespace Valdemex.Launcher {
    public partial class DiagnosticBox : Window {
        DispatcherTimer          timerDiagnose;
        /// <summary>
        /// These public results start false and can be read by the caller after the checks run.
        /// </summary>
        public bool                 lpd;
        public bool                 upnp;
        public bool                 tracker;
        public bool                 versionFile;
        public bool                 torrentClient;

        /// <summary>
        /// These are treated as bytes per second when displayed.
        /// </summary>
        public int                  downloadSpeed;
        public int                  uploadSpeed;

        public DiagnosticBox(bool bWindowed) {
            InitializeComponent();
            
            lpd             = false;
            upnp            = false;
            tracker         = false;
            versionFile     = false;
            torrentClient   = false;

            // In non-windowed mode the results are ready as soon as construction finishes, without
            // the window being loaded.
            if (!bWindowed) {
                RunDiagnose();
            }
        }

        /// <summary>
        /// Divides by 1024 at most three times, so values past GB stay in GB. For example, 1536
        /// gives "1.50kB" and 5000000 gives "4.77MB".
        /// </summary>
        private string SizeToUnitString(long sizeInBytes) {
            float fSizeInBytes = sizeInBytes;
            string unit = "B";
            if (fSizeInBytes >= 1024) {
                fSizeInBytes /= 1024;
                unit = "kB";
            }
            if (fSizeInBytes >= 1024) {
                fSizeInBytes /= 1024;
                unit = "MB";
            }
            if (fSizeInBytes >= 1024) {
                fSizeInBytes /= 1024;
                unit = "GB";
            }
            return fSizeInBytes.ToString("F2")+unit;
        }

        private void RunDiagnose() {

            Diagnose diagnose = new Diagnose();
            diagnose.Run();

            // OR-ing keeps a check marked as passed even if a later run fails it.
            this.lpd            |= diagnose.IsLpdOK;
            this.upnp           |= diagnose.IsUpnpOK;
            this.tracker        |= diagnose.IsTrackerOK;
            this.versionFile    |= diagnose.IsVersionFileOK;
            this.torrentClient  |= diagnose.IsTorrentClientOK;

            LpdStatus.Content = String.Format("{0}", (this.lpd) ? "PASS" : "FAIL");
            UpnpStatus.Content = String.Format("{0}", (this.upnp) ? "PASS" : "FAIL");
            TrackerStatus.Content = String.Format("{0}", (this.tracker) ? "PASS" : "FAIL");
            VersionFileStatus.Content = String.Format("{0}", (this.versionFile) ? "PASS" : "FAIL");

            UploadSpeedStatus.Content = String.Format("{0}/s", SizeToUnitString(uploadSpeed));
            DownloadSpeedStatus.Content = String.Format("{0}/s", SizeToUnitString(downloadSpeed));

        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            Title = Valdemex.Localization.Translator.GetText(Valdemex.Localization.StringId.LAUNCHER_LAUNCHER_TITLE);
            LpdStatus.Content = "CHECKING";
            UpnpStatus.Content = "CHECKING";
            TrackerStatus.Content = "CHECKING";
            VersionFileStatus.Content = "CHECKING";
            UploadSpeedStatus.Content = "CHECKING";
            DownloadSpeedStatus.Content = "CHECKING";

            // Delaying the checks lets the window render the CHECKING labels first.
            timerDiagnose               = new DispatcherTimer();
            timerDiagnose.Interval      = TimeSpan.FromSeconds(1.0);
            timerDiagnose.Tick          += new EventHandler(TimerDiagnose_Tick);
            timerDiagnose.Start();
        }

        private void TimerDiagnose_Tick(object sender, EventArgs e) {
            // The timer is stopped first so the checks run only once.
            timerDiagnose.Stop();
            RunDiagnose();
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
} // NS Valdemex.Launcher
