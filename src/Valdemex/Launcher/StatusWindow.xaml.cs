/*
 * Shows updater progress in a WPF window, with three text blocks for overall, download and patch
 * status and a scrolling log box. The public methods build their text on the calling thread and
 * pass only the final UI write to the Dispatcher with BeginInvoke, so worker threads can call
 * them. Once the updater reports full download progress, a five-second timer takes over refreshing
 * the download text. It uses the updater's running totals, without the per-version details that
 * the download callbacks supply.
 */
using System;
using System.Threading;
using System.Windows.Controls;
using Valdemex.Update;

using SystemTimer = System.Timers.Timer;

namespace Valdemex.Launcher
{
    public partial class StatusWindow
    {
        /// <summary>
        /// Read only by the timer tick; the Update methods use the updater passed to them instead.
        /// </summary>
        Updater updater;
        SystemTimer statusTimer;

        public StatusWindow(Updater updater)
        {
            this.InitializeComponent();
            statusTimer = new SystemTimer();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the tick
            // handler sends its UI write through the Dispatcher.
            statusTimer.Elapsed += new System.Timers.ElapsedEventHandler(statusTimer_Tick);
            statusTimer.Interval = 5000; //5 second
            // Stays off until UpdateDownloadStatus sees the overall download reach 100%.
            statusTimer.Enabled = false;
            this.updater = updater;
        }

        public void Log( string message )
        {
            // BeginInvoke queues the append and returns at once, so the caller never waits for the
            // UI thread.
            this.Dispatcher.BeginInvoke(new System.Action(delegate () {
                logBox.AppendText(message + Environment.NewLine);
                logBox.ScrollToEnd();
            }));
        }

        public void UpdateGeneralInfo(Updater updater)
        {
            // Any exception while reading the updater or formatting is swallowed, leaving the
            // previous text on screen.
            try
            {
                int downloadProgress = updater.TotalDownloadProgress;
                int patchProgress = updater.TotalPatchProgress;
                // Download and patch weigh the same, and integer division truncates: 81% download
                // and 40% patch give 121 / 2 = 60%.
                int totalProgress = (downloadProgress + patchProgress) / 2;
                string outString = string.Format("Total Progress: {0}%", totalProgress );

                this.Dispatcher.BeginInvoke( new System.Action( delegate() { generalInfo.Text = outString; } ) );
            }
            catch (Exception)
            { 
            }
        }

        public void UpdateDownloadStatus(Updater updater, DownloadProgressCallbackArgs args)
        {
            try
            {
                int downloadSpeed = 0;
                int uploadSpeed = 0;
                downloadSpeed = updater.TotalDownloadSpeed;
                uploadSpeed = updater.TotalUploadSpeed;
                string outString;
                outString = string.Format("Downloader\r\nTotal Progress: {0}%\r\nDownload Size: {1} bytes\r\nAmount Downloaded: {2} bytes\r\n\r\nVersion: {3}\r\nProgress: {4}%\r\nDown Speed: {5}/s\r\nUp Speed: {6}/s", args.TotalProgress, updater.TotalDownloadSize, updater.AmountDownloaded, args.VersionName, args.Progress, SizeToUnitString(downloadSpeed), SizeToUnitString(uploadSpeed));
                this.Dispatcher.BeginInvoke(new System.Action(delegate () { downloadInfo.Text = outString; }));
                // Tested against the updater's overall progress, not args.TotalProgress, so the
                // timer starts only when the whole download reaches 100%.
                if (updater.TotalDownloadProgress == 100)
                {
                    // The lock serialises callbacks that race to start the timer.
                    lock (statusTimer)
                    {
                        if (statusTimer.Enabled == false)
                        {
                            statusTimer.Enabled = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void UpdatePatchStatus(Updater updater, PatchProgressCallbackArgs args)
        {
            try
            {
                string outString;
                outString = string.Format("Patcher\r\nTotal Progress: {0}%\r\n\r\nVersion: {1}\r\nProgress: {2}%\r\n{3}: {4}", args.TotalProgress, args.VersionName, args.Progress, args.State, args.Message);
                this.Dispatcher.BeginInvoke(new System.Action(delegate () { patchInfo.Text = outString; }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Divides by 1024 at most three times and keeps two decimals: 1536 gives 1.50kB, 500 gives
        /// 500.00B, and anything from 1024 GB up stays in GB.
        /// </summary>
        private string SizeToUnitString(long sizeInBytes)
        {
            float size = sizeInBytes;
            string unit = "B";

            if( size >= 1024.0f ) { size /= 1024f; unit = "kB"; }
            if( size >= 1024.0f ) { size /= 1024f; unit = "MB"; }
            if( size >= 1024.0f ) { size /= 1024f; unit = "GB"; }

            return size.ToString("F2") + unit;
        }

        void statusTimer_Tick(object sender, EventArgs e)
        {
            int downloadSpeed = 0;
            int uploadSpeed = 0;
            downloadSpeed = updater.TotalDownloadSpeed;
            uploadSpeed = updater.TotalUploadSpeed;
            string outString;
            outString = string.Format("Downloader\r\nTotal Progress: {0}%\r\nDownload Size: {1} bytes\r\nAmount Downloaded: {2} bytes\r\n\r\nDown Speed: {3}/s\r\nUp Speed: {4}/s", updater.TotalDownloadProgress, updater.TotalDownloadSize, updater.AmountDownloaded, SizeToUnitString(downloadSpeed), SizeToUnitString(uploadSpeed));
            this.Dispatcher.BeginInvoke(new System.Action(delegate () { downloadInfo.Text = outString; }));
        }
    }
}
