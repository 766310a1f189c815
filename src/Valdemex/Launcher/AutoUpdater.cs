namespace Valdemex.Launcher
{
    using System;
    using System.Reflection;
    using System.Windows.Forms;
    using System.IO;
    using log4net;

    public partial class AutoUpdater : Form
    {
        private static readonly ILog log = LogManager.GetLogger("Launcher");
        public bool ForceQuit { get; set; }

        public AutoUpdater()
        {
            InitializeComponent();
            // The update starts from Shown rather than the constructor so the window and its
            // status label are already visible while the backend works.
            this.Shown += AutoUpdater_Shown;
        }

        #region Update Status Management

        /// <summary>
        /// Runs on the UI thread only; backend callbacks reach it through auBackend_UpdateError.
        /// Both parts are logged, but only the title is shown.
        /// </summary>
        private void OnUpdateError(string errorTitle, string errorMsg)
        {
            log.Error(errorTitle);
            log.Error(errorMsg);

            // ControlBox is false, so this button is the user's only way to close the window after
            // an error.
            buttonClose.Visible = true;
            updateStatus.Text = errorTitle;
        }

        private void OnUpdateInfo(string infoMsg)
        {
            log.Info(infoMsg);

            updateStatus.Text = infoMsg;
        }

        #endregion

        #region WyDay AutoUpdater

        private void AutoUpdater_Shown(object sender, EventArgs e)
        {
            try
            {
                // Read URL
                var uri = new Uri(new Uri(Assembly.GetExecutingAssembly().CodeBase), "UpdateServerArgs.txt");
                // CodeBase is a file URI, so AbsolutePath holds escaped characters such as %20 for
                // a space, and unescaping turns it back into a usable file path. A missing file
                // throws here and ends up in the catch below.
                TextReader file = File.OpenText(Uri.UnescapeDataString(uri.AbsolutePath));
                // Only the first line is used. On an empty file ReadLine returns null.
                var url = file.ReadLine();
                file.Close();

                log.Info("Create Updater.");
                auBackend = new wyDay.Controls.AutomaticUpdaterBackend()
                {
                    GUID = "mightandmagic-duelofchampion-PDCLauncher",
                    UpdateType = wyDay.Controls.UpdateType.Automatic,
                    wyUpdateCommandline = url,
                };

                //Called BEFORE an update begins.
                auBackend.BeforeChecking += new wyDay.Controls.BeforeHandler(auBackend_BeforeChecking);

                //Is called BEFORE the auto-updater starts downloading.
                auBackend.BeforeDownloading += new wyDay.Controls.BeforeHandler(auBackend_BeforeDownloading);

                //Is called BEFORE the updater extracts it's files.
                auBackend.BeforeExtracting += new wyDay.Controls.BeforeHandler(auBackend_BeforeExtracting);

                //Is called BEFORE the updater installs.
                auBackend.BeforeInstalling += new wyDay.Controls.BeforeHandler(auBackend_BeforeInstalling);

                //Is called if the user cancels the update.
                auBackend.Cancelled += new EventHandler(auBackend_Cancelled);

                //This event is called when checking for updates and FAILS.
                auBackend.CheckingFailed += new wyDay.Controls.FailHandler(auBackend_CheckingFailed);

                //Is called when the software is closing (auto-updater requested the close).
                auBackend.CloseAppNow += new EventHandler(auBackend_CloseAppNow);

                //Is called if the user cancelled the close.
                auBackend.ClosingAborted += new EventHandler(auBackend_ClosingAborted);

                //This event is called when downloading the update FAILS.
                auBackend.DownloadingFailed += new wyDay.Controls.FailHandler(auBackend_DownloadingFailed);

                //This event is called when extracting the update FAILS.
                auBackend.ExtractingFailed += new wyDay.Controls.FailHandler(auBackend_ExtractingFailed);

                //This event is called when the progress bar has changed.
                auBackend.ProgressChanged += new wyDay.Controls.UpdateProgressChanged(auBackend_ProgressChanged);

                //This event is called when the UpdateStepOn is set to UpdateStepOn.UpdateReadyToInstall, saying the update is ready.
                auBackend.ReadyToBeInstalled += new EventHandler(auBackend_ReadyToBeInstalled);

                //This event is called when checking for updates finishes.
                auBackend.UpdateAvailable += new EventHandler(auBackend_UpdateAvailable);

                //This event is called when the update is ready to be installed and FAILS.
                auBackend.UpdateFailed += new wyDay.Controls.FailHandler(auBackend_UpdateFailed);

                //This event is called when the update is successful.
                auBackend.UpdateSuccessful += new wyDay.Controls.SuccessHandler(auBackend_UpdateSuccessful);

                //This event is called when checking for updates and is up to date.
                auBackend.UpToDate += new wyDay.Controls.SuccessHandler(auBackend_UpToDate);

                // Every handler is attached before Initialize and AppLoaded, so events raised
                // during those calls are not missed.
                log.Info("Updater Initialize");
                auBackend.Initialize();

                log.Info("Updater AppLoaded");
                auBackend.AppLoaded();

                // Skip the check when the backend is already closing the launcher to install a
                // pending update.
                if (!auBackend.ClosingForInstall)
                {
                    log.Info("Updater Force Check Update");
                    auBackend.ForceCheckForUpdate();
                }
            }
            catch (Exception ex)
            {
                // Any setup failure, including a missing settings file, shows the exception
                // message and reveals Close. The form stays open.
                OnUpdateError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Backend events may arrive off the UI thread, so Invoke marshals them and blocks the
        /// caller until the label is set. Before the handle exists, the message is dropped without
        /// being logged.
        /// </summary>
        private void auBackend_UpdateInfo(string msg)
        {
            if (this.IsHandleCreated)
            {
                this.Invoke(new MethodInvoker(() => OnUpdateInfo(msg)));
            }
        }

        private void auBackend_UpdateError(string title, string msg)
        {
            if (this.IsHandleCreated)
            {
                this.Invoke(new MethodInvoker(() => OnUpdateError(title, msg)));
            }
        }

        /// <summary>
        /// Closes the form from the UI thread. Callers that need ForceQuit must set it before
        /// calling this.
        /// </summary>
        private void auBackend_UpdateEnd()
        {
            if (this.IsHandleCreated)
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    buttonClose.Visible = true;
                    this.Close();
                }));
            }
        }

        //Called BEFORE an update begins.
        private void auBackend_BeforeChecking(object sender, EventArgs e)
        {
            auBackend_UpdateInfo("Checking for Launcher Updates");
        }

        //This event is called when checking for updates and FAILS.
        private void auBackend_CheckingFailed(object sender, EventArgs e)
        {
            // Registered as a FailHandler, so e carries a FailArgs. The cast recovers the title
            // and message.
            wyDay.Controls.FailArgs fe = (wyDay.Controls.FailArgs)e;
            auBackend_UpdateError(fe.ErrorTitle, fe.ErrorMessage);
        }

        //Is called BEFORE the auto-updater starts downloading.
        private void auBackend_BeforeDownloading(object sender, EventArgs e)
        {
            auBackend_UpdateInfo("Downloading Launcher Update: 0%");
        }

        //This event is called when downloading the update FAILS.
        private void auBackend_DownloadingFailed(object sender, EventArgs e)
        {
            wyDay.Controls.FailArgs fe = (wyDay.Controls.FailArgs)e;
            auBackend_UpdateError(fe.ErrorTitle, fe.ErrorMessage);
        }

        //This event is called when the progress bar has changed.
        private void auBackend_ProgressChanged(object sender, int progress)
        {
            // A progress of 42 shows "Progress Launcher Update: 42%".
            auBackend_UpdateInfo("Progress Launcher Update: " + progress + "%");
        }

        //Is called BEFORE the updater extracts it's files.
        private void auBackend_BeforeExtracting(object sender, EventArgs e)
        {
            auBackend_UpdateInfo("Extracting Launcher Update...");
        }

        //Is called BEFORE the updater installs.
        private void auBackend_BeforeInstalling(object sender, EventArgs e)
        {
            auBackend_UpdateInfo("Installing Launcher Update...");
        }

        //Is called when the software is closing (auto-updater requested the close).
        private void auBackend_CloseAppNow(object sender, EventArgs e)
        {
            auBackend_UpdateInfo("Launcher need to be closed...");
            // Set before UpdateEnd so the flag is already true by the time the form has closed.
            ForceQuit = true;
            auBackend_UpdateEnd();
        }

        //Is called if the user cancelled the close.
        private void auBackend_ClosingAborted(object sender, EventArgs e)
        {
            // A plain EventHandler: e carries no FailArgs, so the title is set here.
            wyDay.Controls.FailArgs fe = e as wyDay.Controls.FailArgs ?? new wyDay.Controls.FailArgs { ErrorTitle = "Launcher closing aborted" };
            auBackend_UpdateError(fe.ErrorTitle, fe.ErrorMessage);
        }

        //This event is called when extracting the update FAILS.
        private void auBackend_ExtractingFailed(object sender, EventArgs e)
        {
            wyDay.Controls.FailArgs fe = (wyDay.Controls.FailArgs)e;
            auBackend_UpdateError(fe.ErrorTitle, fe.ErrorMessage);
        }

        //This event is called when checking for updates and is up to date.
        private void auBackend_UpToDate(object sender, EventArgs e)
        {
            // Closes at once with no message, and ForceQuit stays false.
            auBackend_UpdateEnd();
        }

        //This event is called when checking for updates finishes.
        private void auBackend_UpdateAvailable(object sender, EventArgs e)
        {
            auBackend_UpdateInfo("Launcher update is available");
        }

        //This event is called when the update is ready to be installed and FAILS.
        private void auBackend_UpdateFailed(object sender, EventArgs e)
        {
            wyDay.Controls.FailArgs fe = (wyDay.Controls.FailArgs)e;
            auBackend_UpdateError(fe.ErrorTitle, fe.ErrorMessage);
        }

        //This event is called when the update is successful.
        private void auBackend_UpdateSuccessful(object sender, EventArgs e)
        {
            auBackend_UpdateInfo("Launcher update Successful");
            auBackend_UpdateEnd();
        }

        //Is called if the user cancels the update.
        private void auBackend_Cancelled(object sender, EventArgs e)
        {
            // A plain EventHandler: e carries no FailArgs, so the title is set here.
            wyDay.Controls.FailArgs fe = e as wyDay.Controls.FailArgs ?? new wyDay.Controls.FailArgs { ErrorTitle = "Launcher update cancelled" };
            auBackend_UpdateError(fe.ErrorTitle, fe.ErrorMessage);
        }

        //This event is called when the UpdateStepOn is set to UpdateStepOn.UpdateReadyToInstall, saying the update is ready.
        private void auBackend_ReadyToBeInstalled(object sender, EventArgs e)
        {
            // The step is checked again so InstallNow runs only when the backend reports
            // UpdateReadyToInstall.
            if (auBackend.UpdateStepOn == wyDay.Controls.UpdateStepOn.UpdateReadyToInstall)
            {
                auBackend_UpdateInfo("Launcher update is ready to be installed.");
                auBackend.InstallNow();
            }
        }

        /// <summary>
        /// MouseUp fires for any mouse button, so any click on the button closes the form.
        /// </summary>
        private void buttonClose_MouseUp(object sender, MouseEventArgs e)
        {
            this.Close();
        }

        private void buttonClose_KeyUp(object sender, KeyEventArgs e)
        {
            // Only the Enter key closes from the keyboard.
            if (e.KeyCode == Keys.Return)
            {
                this.Close();
            }
        }

        #endregion
    }
}
