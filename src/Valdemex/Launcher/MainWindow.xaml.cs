/*
 * Hosts the launcher's main window: it loads config.ini, the saved language and the install
 * folder, then drives an Updater, forwards its state and progress events to a scripted web page,
 * and starts the game once the update is done. Updater callbacks arrive off the UI thread, so they
 * store progress in fields or queue work on the Dispatcher, and a one-second UI timer pushes those
 * fields to page scripts. Report managers watch the crash, client-log and launcher-log folders,
 * and finished launcher logs, event logs and DxDiag output are moved into the launcher-log folder
 * under timestamped names. Initialize must run before the window loads, since Window_Loaded,
 * SetLanguage and the timers all use config and updater.
 */
using System;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.IO;
using System.Windows.Threading;
using BloombergToRdvProxy;
using Valdemex.Localization;
using Valdemex.Update;
using Microsoft.Win32;

namespace Valdemex.Launcher
{
	/// <summary>
	/// The launcher's main window
	/// </summary>
	public partial class MainWindow : System.Windows.Window
	{
        // ----------------------------------------------------------------------
        #region Private Variables
        
        private const int ERROR_FILE_NOT_FOUND = 2;
		/// <summary>
		/// Command IDs added to the window's system menu; WndProc compares the WM_SYSCOMMAND wParam
		/// with these values, so they must stay distinct from each other.
		/// </summary>
		private const int SYSMENU_ID_SHOWSTATUSWINDOW = 256;
        private const int SYSMENU_ID_SHOWPROXYSETTINGS = 257;
		private const int SW_SHOW = 5;
		/// <summary>
		/// Shared by the whole window and also handed to HdReportManager.Log, so report managers
		/// write to the same "Launcher" logger.
		/// </summary>
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger("Launcher");

        /// <summary>
        /// Loaded once in Initialize; almost every method reads keys from it, so none of them may
        /// run before Initialize has loaded it.
        /// </summary>
        private Utils.IniFile config;
        private Updater updater;
        private string strLauncherVersion = "Unknown";
        private string strGameVersion = "Unknown";
        /// <summary>
        /// Started at the end of Initialize under a name built from the translated game title, and
        /// stopped when the dispatcher shuts down.
        /// </summary>
        private IpcServer ipcServer = new IpcServer();
        /// <summary>
        /// Filled and started only by the first InitializeReportManagers call that finds managers
        /// to create; later calls leave its contents alone.
        /// </summary>
        private System.Collections.Generic.List<HdReportManager> reportManagers = new System.Collections.Generic.List<HdReportManager>();
        /// <summary>
        /// Starts true so Window_StateChanged can call windowRestore before the first connection
        /// test; TimerDetectConnection_Tick then sets it from the URL test.
        /// </summary>
        private bool isUiConnected = true;
        /// <summary>
        /// Created on demand from the system menu; the updater event handlers feed it only while it
        /// is non-null.
        /// </summary>
        private StatusWindow statusWindow;
        /// <summary>
        /// Set before the game process starts and cleared by GameExited or a failed start, so
        /// StartGame cannot launch a second copy.
        /// </summary>
        private bool isGameRunning = false;
        private bool isProxySettingsShowing = false;
        private static readonly string RdvApiKey = "RDV_API_KEY_PLACEHOLDER";
        private static readonly string RdvApiKeyPrivate = "RDV_API_KEY_PRIVATE_PLACEHOLDER";
        /// <summary>
        /// Serializes MoveFile, which is called from the UI thread, the event logger's ReadyToSend
        /// callback and the DxDiag process's Exited handler.
        /// </summary>
        private object fileMoveLock = new object();
        /// <summary>
        /// Cleared by the first RunDxDiag call, so DxDiag runs at most once per launcher session.
        /// </summary>
        private bool bRunDxDiag = true;
        private string dxDiagFilename;
        private Thread threadDxDiag;

        private EventLogging eventLogging;

        private DispatcherTimer timerDetectConnection;
        private DispatcherTimer timerUI;
        private DispatcherTimer timerRefreshFeed;
        private Utils.SystemMenu systemMenu;

        /// <summary>
        /// Read by RetrieveLauncherVersionFromFile; if client.wyc cannot be opened,
        /// strLauncherVersion stays "Unknown".
        /// </summary>
        public readonly wyUpdate.Common.ClientFile update = new wyUpdate.Common.ClientFile();
        #endregion

        #region Private Properties

        /// <summary>
        /// Set by SetupWorkingDir from the registry's Patch_Dir value; it always ends with a
        /// backslash.
        /// </summary>
        private string WorkingDir { get; set; }
        private string GameDir { get { return WorkingDir; } }

        /// <summary>
        /// Re-read from [APPLICATION] FILE on every access, with an empty default.
        /// </summary>
        private string ExeName { get { return (string)config.GetValue("APPLICATION", "FILE", ""); } }
		private string ExeDir { get { return GameDir; } }
        /// <summary>
        /// ExeDir already ends with a backslash, so this path holds a doubled separator before
        /// ExeName.
        /// </summary>
        private string ExePath { get { return ExeDir + "\\" + ExeName; } }

        /// <summary>
        /// Set when the user agrees to retry after a delete or disk-space error;
        /// OnUpdaterStateChange then restarts the updater, and StartUpdater clears it.
        /// </summary>
        private bool RetryUpdate { get; set; }
		/// <summary>
		/// Set when the user agrees to retry after a patch, decompress or apply error; StartUpdater
		/// passes it to Updater.Start and then clears it.
		/// </summary>
		private bool TryUpdateRecover { get; set; }

        #endregion

        // ----------------------------------------------------------------------
        #region Imports

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		private static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

		[System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		private static extern bool SendMessage(IntPtr hwnd, int nMessage, IntPtr lparam, IntPtr wparam);

		#endregion

        // ----------------------------------------------------------------------
        #region Constructors

        public MainWindow()
		{
            try
            {
                log.Info("Initializing MainWindow components");
                InitializeComponent();
            }
            catch(Exception e)
            {
                log.Error("Failed to initialize MainWindow", e);
            }
		}
		#endregion

        // ----------------------------------------------------------------------
        public bool Initialize()
        {
            // Hooked first so the timer, updater and IPC server are stopped at shutdown even if a
            // later step returns false. Each step below returns false on failure, and the order
            // matters: the translator must be loaded before the IPC name is taken from a
            // translated string, and the updater must exist before InitializeReportManagers sets
            // its IgnoreFolders.
            this.Dispatcher.ShutdownStarted += new EventHandler(Dispatcher_ShutdownStarted);

            RetryUpdate = false;
            TryUpdateRecover = false;

            // Is already running?
            if (!Valdemex.Utils.SingleApplication.Run(false))
            {
                // SingleApplication.Run returned false, so another launcher instance is running;
                // returning false here stops startup before any file or registry work.
                log.Error("An instance of the launcher is already running.");
                return false;
            }

            // Load configuration file
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                // CodeBase is a file URI, so its directory is rebuilt as a Uri and AbsolutePath is
                // unescaped into a local path; for example, a %20 in the folder name becomes a
                // space again.
                Uri UriConfigPath = new Uri(System.IO.Path.GetDirectoryName(asm.CodeBase) + "\\config.ini");
                config = new Utils.IniFile(Uri.UnescapeDataString(UriConfigPath.AbsolutePath));

                log.Info("Loading config file: " + Uri.UnescapeDataString(UriConfigPath.AbsolutePath));
                if (!config.Load())
                {
                    log.Error("Couldn't load config.ini");
                    return false;
                }
            }
            catch (Exception e)
            {
                log.Error("A problem occurred while loading config.ini", e);
                return false;
            }

            // Use the language specified in Registry
            if (!SetupLanguage())
            {
                log.Error("Failed to setup language");
                return false;
            }

            // Load Settings
            String sDefaultLanguage = "";
            Valdemex.Launcher.Properties.Settings settings;
            try
            {
                settings = new Valdemex.Launcher.Properties.Settings();
                // SetupLanguage has already saved a registry-derived language if it found one, so
                // this default from [LOCALIZATION] LANG (English) only applies when neither the
                // registry nor an earlier run supplied a language.
                if (settings.Language.Length == 0)
                {
                   sDefaultLanguage =(string)config.GetValue("LOCALIZATION", "LANG", "English");
                   settings.Language = sDefaultLanguage;
                   settings.Save();
                }
                else
                {
                    sDefaultLanguage = settings.Language;
                }
            }
            catch (Exception e)
            {
                log.Error("A problem occurred while loading settings", e);
                return false;
            }


            // Load language file
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                Uri UriLanguagePath = new Uri(System.IO.Path.GetDirectoryName(asm.CodeBase) + "\\Languages.loc");

                log.Info("Loading language file..." + Uri.UnescapeDataString(UriLanguagePath.AbsolutePath));
                // Translator.Load returning false is treated the same as an exception: Initialize
                // fails and the launcher does not start.
                if (!Translator.Load(Uri.UnescapeDataString(UriLanguagePath.AbsolutePath), sDefaultLanguage))
                {
                    log.Error("Failed to load localization file.");
                    return false;
                }
            }
            catch (Exception e)
            {
                log.Error("A problem occurred while loading languages.loc", e);
                return false;
            }

            // SetupWorkingDir returns true on every path that completes; an exception inside it is
            // not caught here.
            if (!SetupWorkingDir())
			{
                log.Error("Failed to create working directory");
                return false;
            }

            // Create Updater
            try
            {
                log.Info("Create Updater");
                // The casts assume config.GetValue yields an int and a double for these keys; an
                // exception here is caught and ends Initialize.
                updater = new Updater((int)config.GetValue("TORRENT", "PORT", "0"));
                updater.WebSeedActivationDelayInSeconds = (double)config.GetValue("TORRENT", "WebSeedActivationDelayInSeconds", "60");
                updater.WebSeedActivationDownloadSpeedLessThan = (int)config.GetValue("TORRENT", "WebSeedActivationDownloadSpeedLessThan", "15360");
            }
            catch (Exception e)
            {
                log.Error("A problem occurred while creating Updater", e);
                return false;
            }

            log.Info("Init Report Managers");
			// Its bool result is ignored, so an empty storage URL does not stop startup; in that
			// case the updater simply gets no ignored folders.
			InitializeReportManagers();

			// StartUpdater builds a new Updater and attaches these same five handlers again, so
			// the two subscription lists must stay in step.
			updater.OnStateChange += OnUpdaterStateChange;
            updater.OnDownloadStarted += OnDownloadStarted;
            updater.OnMessage += OnUpdaterMessage;
			updater.OnDownloadProgress += OnDownloadProgress;
            updater.OnPatchProgress += OnPatchProgress;

            // Create Event Logger
            try
            {
                log.Info("Create Event Logger");
                // ReadyToSend hands finished log files to FileReadyToBeSent, which moves them into
                // the launcher-log folder for upload.
                this.eventLogging = new EventLogging((int)config.GetValue("BLOOMBERG", "LAUNCHER_LOG_INITIAL_RECORDS", "20"));
                eventLogging.ReadyToSend += FileReadyToBeSent;
            }
            catch (Exception e)
            {
                log.Error("A problem occurred while creating event logger", e);
                return false;
            }

            // Get Launcher version from client file
            RetrieveLauncherVersionFromFile();

            log.Info("Launcher Update Version Test");

            log.Info("Start IPC Server");
            // Spaces in the translated title become underscores, so "My Game" gives the IPC name
            // "My_Game"; a different display language can therefore give a different name.
            string ipcName = Valdemex.Localization.Translator.GetText(Valdemex.Localization.StringId.LAUNCHER_GAMETITLE).Replace(' ', '_');
            this.ipcServer.Start(ipcName, this);

            return true;
        }

        private void RetrieveLauncherVersionFromFile()
        {
            try
            {
                // The relative file name is resolved against the process's current directory, not
                // the assembly folder used for config.ini.
                update.OpenClientFile("client.wyc");
                strLauncherVersion = update.InstalledVersion;
            }
            catch (Exception ex)
            {
                log.Error("Failed to open client.wyc file" + ex.ToString());
            }
        }

        private void FileReadyToBeSent(string strFileToBeSent)
        {
            // Called through eventLogging.ReadyToSend. Empty files stay where they are; other
            // files are renamed with a timestamp and moved into the launcher-log folder.
            log.Info("Sending file to storage: " + strFileToBeSent);
            string launcherLogsToBloombergFolder = GetLauncherLogsToBloombergFolder();
            try
            {
                FileInfo fileInfo = new FileInfo(strFileToBeSent);
                // FileInfo.Length throws when the file is missing; that exception is caught below
                // and logged.
                if (fileInfo.Length > 0)
                {
                    // For example, "events.log" becomes "events", and the target becomes "events_"
                    // plus a yyyyMMdd_HH.mm.ss stamp plus ".log".
                    String filename = Path.GetFileNameWithoutExtension(strFileToBeSent).Replace(".log", "");
                    String newFilePath = launcherLogsToBloombergFolder + filename + "_" + DateTime.Now.ToString("yyyyMMdd_HH.mm.ss") + ".log";
                    
                    // File.Move throws when the destination exists, so a file with the same stamp
                    // from the same second is deleted first.
                    if (File.Exists(newFilePath)) { File.Delete(newFilePath); }

                    this.MoveFile(strFileToBeSent, newFilePath);
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to move file. " + ex.ToString());
            }
        }

        private string GetLocaleInfo(string localeId)
        {
            // Maps a Windows locale ID string, such as "1036", to the language name used as the
            // settings value and the [UI] key; any other ID gives "".
            string returnvalue = "";

            switch (localeId)
            {
                case "1036": returnvalue = "French"; break;
                case "1033": returnvalue = "English"; break;
                case "1031": returnvalue = "German"; break;
                case "1045": returnvalue = "Polish"; break;
                case "1040": returnvalue = "Italian"; break;
                case "1034": returnvalue = "Spanish"; break;
                case "1049": returnvalue = "Russian"; break;
                default:
                    returnvalue = ""; break;
            }

            return returnvalue;
        }

        private string GetRegistryLanguageLocaleId()
        {
            log.Info("Getting registry language locale id");
            string sAppPath = (string)config.GetValue("APPLICATION", "PATH", "MMDoC-Launcher");
            // Opened read-only under HKLM using the [APPLICATION] PATH name; a missing key or a
            // missing Language value gives "".
            using (RegistryKey reg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Valdemex\\" + sAppPath + "\\", false)) // Open Application's registry locations
            {
                if (reg != null)
                {
                    return (string)reg.GetValue("Language", "");
                }
            }

            return "";
        }

        private bool SetupLanguage()
        {
            // Runs on every start and always returns true. When the registry holds a known locale
            // ID, that language overwrites the saved setting, so a choice made in the launcher
            // lasts only until the next start.
            log.Info("Setting up current Launcher language");

            // Read registry for Language locale id
            string strLangLocaleId = GetRegistryLanguageLocaleId();

            // Get the Registry's language locale
            string localeInfo = GetLocaleInfo(strLangLocaleId);

            // We have searched a locale, so we write it in he settings
            if (localeInfo.Length > 0)
            {
                // Only a non-empty mapping is saved; an unknown or missing ID leaves the saved
                // language untouched.
                Valdemex.Launcher.Properties.Settings settings = new Valdemex.Launcher.Properties.Settings();
                settings.Language = localeInfo;
                log.Info("Language set to " + settings.Language);
                settings.Save();
            }

            return true;
        }

        private bool SetupWorkingDir()
        {
            log.Info("Setting up working directory");
            Valdemex.Launcher.Properties.Settings settings = new Valdemex.Launcher.Properties.Settings();
            // The current thread's culture is switched to invariant before parsing, so "0.3"
            // always parses with '.' as the decimal separator. The change persists for the rest of
            // this thread.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

            // Get the value of config.ini : [Application]REQUIRED_SPACE, 0.3 if it didn't be founded
            string ReqSpace = (string)config.GetValue("APPLICATION", "REQUIRED_SPACE", "0.3");
            double fReqSpace = 0.3;
            // TryParse sets the out value to 0 on failure, so the 0.3 default is assigned again
            // here.
            if (!double.TryParse(ReqSpace, out fReqSpace))
            {
                fReqSpace = 0.3;
            }
            string strAppPath = (string)config.GetValue("APPLICATION", "PATH", "MMDoC-Launcher");
            // The install path comes from Patch_Dir under the same HKLM key as the language;
            // without the key or the value the default folder is used.
            RegistryKey reg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Valdemex\\" + strAppPath + "\\", false); // Open Application's registry locations
            string strWorkingDir = "C:\\MMDocTest\\";
            if (reg != null)
            {
                strWorkingDir = (string)reg.GetValue("Patch_Dir", "C:\\MMDocTest\\"); //! Saved path of game, already installed
            }
            settings.WorkingDir = strWorkingDir;
            // Appends a backslash so later code can join file names directly; for example,
            // "D:\Game" becomes "D:\Game\".
            if (settings.WorkingDir[settings.WorkingDir.Length - 1] != '\\')
            {
                settings.WorkingDir += '\\';
            }
            settings.Save();


            // The value is saved to settings and copied into WorkingDir, which GameDir and ExeDir
            // return.
            WorkingDir = settings.WorkingDir;
            log.Info("Creating new working directory  " + WorkingDir);
            return true;
        }

        private bool InitializeReportManagers()
        {
            // The shared logger is set before any manager is built, so managers created below log
            // through it.
            HdReportManager.Log = log;

			string url = (string)config.GetValue("BLOOMBERG", "STORAGE_URL", "");
			System.Collections.Generic.List<string> directories = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<HdReportManager> managers = new System.Collections.Generic.List<HdReportManager>();

            log.Info("Initializing report managers. Storage Url=" + url);

            // Without a storage URL no manager is built and IgnoreFolders is not set, so the
            // updater keeps whatever ignore list it had.
            if (url.Length == 0)
            {
                return false;
            }

            // Each of the three report kinds has an enable flag defaulting to "1" and needs both a
            // bucket and a folder; if either is empty, only an error is logged and that kind is
            // skipped.
            if ((bool)config.GetValue("BLOOMBERG", "CRASH_ENABLE", "1"))
            {
                log.Info("Crash Report sending enabled");

                string bucket = (string)config.GetValue("BLOOMBERG", "CRASH_BUCKET", "");
                string folder = (string)config.GetValue("BLOOMBERG", "CRASH_FOLDER", "");

                if (bucket.Length == 0)
                {
                    log.Error("[BLOOMBERG][CRASH_BUCKET] is empty.");
                }
                else if (folder.Length == 0)
                {
                    log.Error("[BLOOMBERG][CRASH_FOLDER] is empty.");
                }
                else
                {
                    string directory = ExeDir + "\\" + folder;
                    directories.Add(directory);
                    // Crash reports are picked up from the crash folder by the ".breport"
                    // extension; the two log kinds below use ".log".
                    managers.Add(new HdReportManager(new BloombergToRdvProxy.Settings(RdvApiKey, RdvApiKeyPrivate, bucket, url, 5 * 1000, directory, ".breport", 0, 0)));
                }
            }

            if ((bool)config.GetValue("BLOOMBERG", "CLIENT_LOG_ENABLE", "1"))
            {
                log.Info("Client Logs sending enabled");

                string bucket = (string)config.GetValue("BLOOMBERG", "CLIENT_LOG_BUCKET", "");
                string folder = (string)config.GetValue("BLOOMBERG", "CLIENT_LOG_FOLDER", "");

                if (bucket.Length == 0)
                {
                    log.Error("[BLOOMBERG][CLIENT_LOG_BUCKET] is empty.");
                }
                else if (folder.Length == 0)
                {
                    log.Error("[BLOOMBERG][CLIENT_LOG_FOLDER] is empty.");
                }
                else
                {
                    string directory = ExeDir + "\\" + folder;
                    directories.Add(directory);
                    managers.Add(new HdReportManager(new BloombergToRdvProxy.Settings(RdvApiKey, RdvApiKeyPrivate, bucket, url, 5 * 1000, directory, ".log", 0, 0)));
                }
            }

            if ((bool)config.GetValue("BLOOMBERG", "LAUNCHER_LOG_ENABLE", "1"))
            {
                log.Info("Launcher Logs sending enabled");

                // Runs before the bucket check, on every call, so leftover launcher logs are moved
                // even if the launcher-log manager is not created.
                this.MoveLauncherLogsToBloombergFolder();

                string bucket = (string)config.GetValue("BLOOMBERG", "LAUNCHER_LOG_BUCKET", "");
                string folder = (string)config.GetValue("BLOOMBERG", "LAUNCHER_LOG_FOLDER", "");

                if (bucket.Length == 0)
                {
                    log.Error("[BLOOMBERG][LAUNCHER_LOG_BUCKET] is empty.");
                }
                else if (folder.Length == 0)
                {
                    log.Error("[BLOOMBERG][LAUNCHER_LOG_FOLDER] is empty.");
                }
                else
                {
                    string directory = ExeDir + "\\" + folder;
                    directories.Add(directory);
                    managers.Add(new HdReportManager(new BloombergToRdvProxy.Settings(RdvApiKey, RdvApiKeyPrivate, bucket, url, 5 * 1000, directory, ".log", 0, 0)));
                }
            }

            // Made and started once: a later call, for a new updater, only hands it the folders.
            if (this.reportManagers.Count == 0)
            {
                this.reportManagers.AddRange(managers);
                this.reportManagers.ForEach(rm => rm.Start());
            }

            // Every watched report folder sits under ExeDir, which is also the update target, so
            // the updater is told to ignore them and leave those files alone.
            updater.IgnoreFolders = directories.ToArray();
            log.Info("Updater is ignoring folders: " + string.Join(", ", updater.IgnoreFolders));

            return true;
        }

        private void StartUpdater()
        {
            // Clears RetryUpdate and stops the current Updater, then builds a fresh one with the
            // same settings and handlers and starts it. TryUpdateRecover is passed to Start once
            // and then cleared, so a recovery run is requested only for this start.
            RetryUpdate = false;
            string url = (string)config.GetValue("NET", "VERSION_URL", "");
            log.Info("Starting Updater. VersionUrl=" + url + " RetryUpdate=" + RetryUpdate + " TryUpdateRecovery=" + TryUpdateRecover);

            // Might not be the right way to create a new one but the only working so far
            updater.Stop();

            // Create Updater
            try
            {
                log.Info("Create Updater");
                // Failure here returns after the old updater has already been stopped, leaving
                // that stopped instance in the field.
                updater = new Updater((int)config.GetValue("TORRENT", "PORT", "0"));
                updater.WebSeedActivationDelayInSeconds = (double)config.GetValue("TORRENT", "WebSeedActivationDelayInSeconds", "60");
                updater.WebSeedActivationDownloadSpeedLessThan = (int)config.GetValue("TORRENT", "WebSeedActivationDownloadSpeedLessThan", "15360");
            }
            catch (Exception e)
            {
                log.Error("A problem occurred while creating Updater", e);
                return;
            }

            log.Info("Init Report Managers");
            // The new updater needs IgnoreFolders again; the existing report managers are kept
            // because reportManagers is already filled.
            InitializeReportManagers();

            updater.OnStateChange += OnUpdaterStateChange;
            updater.OnDownloadStarted += OnDownloadStarted;
            updater.OnMessage += OnUpdaterMessage;
            updater.OnDownloadProgress += OnDownloadProgress;
            updater.OnPatchProgress += OnPatchProgress;

            // WorkingDir is passed as both the fourth and fifth arguments of Start.
            updater.Start((string)config.GetValue("NET", "VERSION_TARGET", ""),		// "VERSION_TARGET" is the name of the environment
                          url,															// "VERSION_URL" is the *wy description file
                          (string)config.GetValue("NET", "CDN_URLS", ""),
                          WorkingDir,
                          WorkingDir,
                          TryUpdateRecover);
            // Cleared after Start so a later state change does not trigger another recovery
            // restart unless a new patch error sets it.
            TryUpdateRecover = false;
        }

        #region Private methods
        private string GetLauncherLogsToBloombergFolder()
        {
            // The result always ends with a backslash so callers can append a file name, and the
            // folder is created on first use.
            string folder = ExeDir + "\\" + (string)config.GetValue("BLOOMBERG", "LAUNCHER_LOG_FOLDER", "") + "\\";

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            return folder;
        }

        private void MoveFile(String source, String destination)
        {
            // The existence check is inside the lock, so a source already moved by another caller
            // is skipped without an error.
            lock (fileMoveLock)
            {
                if (File.Exists(source))
                {
                    File.Move(source, destination);
                }
            }
        }

        private void MoveLauncherLogsToBloombergFolder()
        {
            // Launcher logs are read from the Logs folder next to the assembly, which differs from
            // the game's ExeDir.
            string launcherLogsFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Logs";
            // The "*.log*" pattern also matches rolled files such as "Launcher.log.1"; GetFiles
            // throws if the Logs folder does not exist, and nothing here catches that.
            string[] files = Directory.GetFiles(launcherLogsFolder, "*.log*");

            if (files.Length == 0)
            {
                return;
            }

            string launcherLogsToBloombergFolder = GetLauncherLogsToBloombergFolder();

            foreach (String file in files)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(file);
                    // Empty logs are deleted instead of moved, so nothing empty gets uploaded.
                    if (0 == fileInfo.Length)
                    {
                        fileInfo.Delete();
                        continue;
                    }
                    // The whole name, so that rolled logs (Launcher.log.1) keep their number.
                    String filename = Path.GetFileName(file).Replace(".log", "");
                    String newFilePath = launcherLogsToBloombergFolder + filename + "_" + DateTime.Now.ToString("yyyyMMdd_HH.mm.ss") + ".log";
                    
                    if (File.Exists(newFilePath)) { File.Delete(newFilePath); }

                    this.MoveFile(file, newFilePath);
                }
                catch (Exception ex)
                {
                    log.Error("Failed to move file. " + ex.ToString());
                }
            }
        }
        #endregion

        #region Dispatcher
        private void InvokeWebScript(string name, params object[] args)
        {
            try
            {
                // Any failure, including a call made before the page has loaded, is only logged as
                // a warning, so callers can invoke scripts at any time.
                webBrowser.InvokeScript(name, args);
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("InvokeWebScript {0} failed: {1}", name, ex.ToString()));
            }
        }

        private void EnablePlayButton(bool enable)
        {
            // get UI url from config file and set WebStatus error if can't reach
            Valdemex.Launcher.Properties.Settings settings = new Valdemex.Launcher.Properties.Settings();
            // The [UI] URL for the saved language is tested on the calling thread, which may be an
            // updater thread; if the page is unreachable, the play state is not changed.
            string url = (string)config.GetValue("UI", settings.Language, "");
            if (!Valdemex.Utils.Diagnose.TestURL(url))
            {
                return;
            }

            // The script call is queued on the Dispatcher because the web browser can only be used
            // from the UI thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (enable)
                    InvokeWebScript("enablePlay");
                else
                    InvokeWebScript("disablePlay");
            }));
        }

        /// <summary>
        /// Progress shared between updater callbacks and TimerUI_Tick: handlers write these values,
        /// and the once-per-second tick sends them to the page.
        /// </summary>
        private int iProgressState = 0;
        private int iNumAppliedPatches = 0;
        private int iTotalPatches = 0;
        private int iProgress = 0;
        private int iInstallPercent = 0;
        private string strStatusMessage = "";
        private string strErrorMessage = "";
        private double dbTotalDownloadSpeed = 0.0;
        private double dbTotalDownloadAmount = 0.0;
        private double dbDownloadAmount = 0.0;

        private void UpdateDownloadProgressBars(int progress, int numAppliedPatches, int totalPatches, int totalProgress, string version, string message)
        {
            // Runs on the UI thread through BeginInvoke. The progress and version parameters are
            // not stored; the install percent and the loader bar both receive totalProgress.
            iNumAppliedPatches = numAppliedPatches;
            iTotalPatches      = totalPatches;
            iProgress          = totalProgress;
            iInstallPercent    = totalProgress;

            string progressState = Translator.GetText(iProgressState);
            // The prefix comes from iProgressState at the moment the queued call runs; for
            // example, a "Patching" label and "file 3" give "Patching: file 3", and an empty label
            // leaves just the message.
            strStatusMessage = progressState.Length > 0 ? progressState + ": " + message : message;
        }

        #endregion

        #region Updater Events
		void OnUpdaterStateChange(object sender, StateChangeCallbackArgs args)
		{
			// After the user chose to retry or recover, reaching UpToDate or HasErrors restarts
			// the updater instead of updating the UI. The restart runs on the thread that raised
			// the event.
			if ((args.Updater.State == UpdaterState.UpToDate || args.Updater.State == UpdaterState.HasErrors) &&
				(TryUpdateRecover || RetryUpdate))
			{
				StartUpdater();
				return;
			}

			if (args.Updater.State == UpdaterState.UpToDate)
			{
				// The updater totals are read inside the queued action, so they reflect the state
				// when the UI thread runs it.
				this.Dispatcher.BeginInvoke(new Action(() =>
				{
					int totalDownloadProgress = updater.TotalDownloadProgress;
					int totalPatchProgress = updater.TotalPatchProgress;
					// Combined progress is the integer mean of download and patch progress; for
					// example, 100 and 51 give 75.
					int progress = (totalDownloadProgress + totalPatchProgress) / 2;
					int numAppliedPatches = updater.NumAppliedPatches;
					int totalPatches = updater.TotalPatches;

					iProgressState = 0;

					UpdateDownloadProgressBars(progress, numAppliedPatches, totalPatches, progress, updater.LatestVersionName, updater.LatestVersionName);
				}));

				// An up-to-date state enables play, and every other state disables it.
				EnablePlayButton(true);

                // Logs written during the update are moved into the launcher-log folder once the
                // update is done.
                this.MoveLauncherLogsToBloombergFolder();
            }
			else
			{
				// Any state other than UpToDate disables play, including HasErrors when no retry
				// is pending.
				EnablePlayButton(false);
			}
		}

		void OnUpdaterMessage(object sender, MessageCallbackArgs args)
		{
			// Log to Log File
            if (args.Type == MessageType.Error)
            {
                log.Error(args.Message);

                // Only error messages reach HandleUpdaterError, which may block this thread while
                // a dialog is shown.
                HandleUpdaterError((Updater)sender, args.Error);
            }
            else if (args.Type == MessageType.Warning)
            {
                log.Warn(args.Message);
            }
            else if (args.Type == MessageType.Info)
            {
                log.Info(args.Message);
            }

            // Log to Verbose Window
            if (statusWindow != null)
            {
                // The status window gets every message type, including ones with no matching log
                // level.
                statusWindow.Log(args.Message);
            }
		}

		void OnDownloadProgress(object sender, DownloadProgressCallbackArgs args)
		{
			// The parameter sender shadows the updater field, so the totals come from the updater
			// that raised the event, which may be an instance StartUpdater has already replaced.
			Updater updater				= (Updater)sender;
			int totalDownloadProgress	= updater.TotalDownloadProgress;
			int totalPatchProgress		= updater.TotalPatchProgress;
			int totalProgress			= (totalDownloadProgress + totalPatchProgress) / 2;
			int numAppliedPatches		= updater.NumAppliedPatches;
			int totalPatches			= updater.TotalPatches;
			               
			// Written on the updater thread before the UI update is queued;
			// UpdateDownloadProgressBars reads whatever value is current when it runs.
			iProgressState				= StringId.LAUNCHER_DOWNLOADING;

			this.Dispatcher.BeginInvoke(new Action(() =>
			{
                UpdateDownloadProgressBars(args.Progress, numAppliedPatches, totalPatches, totalProgress, updater.LatestVersionName, args.Message);
			}));

            if (statusWindow != null)
            {
                statusWindow.UpdateDownloadStatus(updater, args);
                statusWindow.UpdateGeneralInfo(updater);
            }

            // Only progress attributed to a known peer type is recorded as a download event.
            if (args.SourcePeer.Type != "Unknown")
            {
                try
                {
                    // Builds an event-name prefix followed by a JSON-style object; string values
                    // are inserted as they are, while the piece index and speeds are written
                    // unquoted as numbers.
                    string eventText = "";
                    eventText += "LauncherDownloadProgress ";
                    eventText += "{";
                    eventText += string.Format("\"computername\":\"{0}\"", eventLogging.ComputerName);
                    eventText += string.Format(",\"guid\":\"{0}\"", eventLogging.GeneratedGuid);
                    eventText += string.Format(",\"datetime\":\"{0}\"", Valdemex.Utils.DateTimeUtils.GetIso8601DateTimeUtc(System.DateTime.UtcNow));
                    eventText += string.Format(",\"version\":\"{0}\"", args.VersionName);
                    eventText += string.Format(",\"peertype\":\"{0}\"", args.SourcePeer.Type);
                    eventText += string.Format(",\"pieceindex\":{0}", args.SourcePeer.PieceIndex);
                    eventText += string.Format(",\"downloadspeed\":{0}", args.SourcePeer.DownloadSpeed);
                    eventText += string.Format(",\"uploadspeed\":{0}", args.SourcePeer.UploadSpeed);
                    eventText += string.Format(",\"host\":\"{0}\"", args.SourcePeer.Host);
                    eventText += "}";
                    eventLogging.AddEvent(eventText);
                }
                catch(Exception ex)
                {
                    log.Error("Failed add event log", ex);
                }
            }
		}

        void OnPatchProgress(object sender, PatchProgressCallbackArgs args)
		{
			Updater updater				= (Updater)sender;
			int totalDownloadProgress	= updater.TotalDownloadProgress;
			int totalPatchProgress		= updater.TotalPatchProgress;
			int totalProgress			= (totalDownloadProgress + totalPatchProgress) / 2;
			int numAppliedPatches		= updater.NumAppliedPatches;
			int totalPatches			= updater.TotalPatches;

            // The label is reset each time; only Decompressing and Patching have one, and any
            // other state shows the bare message.
            iProgressState              = 0; // Default is nothing
            if (args.State == PatcherState.Decompressing) { iProgressState = Valdemex.Localization.StringId.LAUNCHER_DECOMPRESSING; }
            if (args.State == PatcherState.Patching) { iProgressState = Valdemex.Localization.StringId.LAUNCHER_PATCHING; }

            // Idle patch events update only the status window, not the progress fields.
            if (args.State != PatcherState.Idle)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateDownloadProgressBars(args.Progress, numAppliedPatches, totalPatches, totalProgress, updater.LatestVersionName, args.Message);
                }));
            }

            if (statusWindow != null)
            {
                statusWindow.UpdatePatchStatus(updater, args);
                statusWindow.UpdateGeneralInfo(updater);
            }
        }

		void OnDownloadStarted(object sender, DownloadStartedCallbackArgs args)
		{
			// eventLogging.NewDownload is marshalled to the UI thread, so it always runs there.
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
                eventLogging.NewDownload();
            }));
		}
		#endregion

        #region Launcher Events

        void webBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            log.Info("WebBrowser load completed");

            // Enable web browser
            webBrowser.Visibility = Visibility.Visible;
            // The browser is made visible only after its page has loaded; SetLanguage hides it
            // while connecting.
            webBrowser.UpdateWindowPos();

            // Refresh UI
            if (!timerUI.IsEnabled)
            {
                // Both timers are created by TimerDetectConnection_Tick before Navigate, and this
                // page load is what starts them; the IsEnabled check keeps a reload from starting
                // them twice.
                timerUI.Start();
                timerRefreshFeed.Start();
            }

            // Update launcher
            if (updater.State == UpdaterState.Idle)
            {
                // The first page load starts the update. A later load with the update already
                // complete only re-enables play, because the new page starts with play in its
                // default state.
                StartUpdater();
            }
            else if (updater.State == UpdaterState.UpToDate && iProgress >= 100)
            {
                EnablePlayButton(true);
            }

            // These values are sent on every load, since a reloaded page loses whatever was set
            // before.
            InvokeWebScript("setLauncherVersion", strLauncherVersion);
            

            string versionTarget = (string)config.GetValue("NET", "VERSION_TARGET", "");
            InvokeWebScript("setEnvironmentInfo", versionTarget);            
        }

        void GameExited(object sender, EventArgs e)
        {
            log.Info("Game Exited");
            // Raised by Process.Exited, which is not marshalled to the UI thread. Reading ExitCode
            // can throw, and that is caught so the speed reset and flag clear always run.
            Process process = (Process)sender;
            
            try
            {
                if (process.ExitCode == 0)
                {
                    log.Info("Game exit code: " + process.ExitCode);
                }
                else
                {
                    log.Error("Game exit code: " + process.ExitCode);
                }
            }
            catch(Exception ex)
            {
                log.Error("Failed to get Game ExitCode", ex);
            }

            log.Info("Resetting torrent throttle speed in GameExited");
            // Passes 0 for both limits, replacing the throttled speeds set in StartGame.
            updater.SetTorrentMaxDownloadSpeed(0);
            updater.SetTorrentMaxUploadSpeed(0);

            isGameRunning = false;
        }

        public void StartGame()
        {
            // Refuses to start while a game is running; before launching, it checks for a newer
            // version and restarts the updater instead of starting the game.
            if (isGameRunning)
            {
                return;
            }

            // A newer version disables play and restarts the updater; the player must wait for the
            // update to finish before starting again.
            if (updater.IsNewVersionAvailable())
            {
                log.Info("StartGame. New version available. Disabling play button.");
                EnablePlayButton(false);
                StartUpdater();
                return;
            }           

            // Get selected language
            Valdemex.Launcher.Properties.Settings settings = new Valdemex.Launcher.Properties.Settings();
            string language = settings.Language.Length > 0 ? settings.Language : "English";

            try
            {
                // Set before Start so a second call made during startup is ignored; every failure
                // path below clears it again.
                isGameRunning = true;

                // Prepare the info to run the game.exe
                ProcessStartInfo procInfo = new ProcessStartInfo();
                // ExeArguments is used as a format string with the language as {0}; for example,
                // "-lang {0}" becomes "-lang English".
                procInfo.Arguments = string.Format(updater.ExeArguments, language);
                procInfo.WorkingDirectory = ExeDir;
                procInfo.FileName = ExePath;
                procInfo.CreateNoWindow = true;
                Process exeProc = new Process();
                exeProc.StartInfo = procInfo;
                // Exited is only raised when EnableRaisingEvents is true, and without it
                // GameExited would never clear isGameRunning.
                exeProc.EnableRaisingEvents = true;
                exeProc.Exited += new EventHandler(this.GameExited);
                exeProc.Start();

                log.Info("Started " + ExePath);

                // Torrent speeds are lowered while the game runs, defaulting to 500 each, and
                // GameExited puts them back.
                updater.SetTorrentMaxDownloadSpeed((int)config.GetValue("TORRENT", "GAME_RUNS_DOWNLOAD_SPEED", "500"));
                updater.SetTorrentMaxUploadSpeed((int)config.GetValue("TORRENT", "GAME_RUNS_UPLOAD_SPEED", "500"));
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // Win32 error 2 means the file was not found, which points at a wrong ExePath or
                // [APPLICATION] FILE value.
                if (e.NativeErrorCode == ERROR_FILE_NOT_FOUND)
                {
                    log.Error(e.Message + ". Check the path.");
                }
                else
                {
                    log.Error("Failed to start game", e);
                }
                isGameRunning = false;
            }
            catch (Exception e)
            {
                log.Error("Failed to start game", e);
                isGameRunning = false;
            }
        }

        public void AboutGRO()
        {
            // Shows the about box modally, owned by this window.
            AboutBox aboutBox = new AboutBox();
            aboutBox.Owner = this;
            aboutBox.ShowDialog();
        }

        public void RunDxDiag()
        {
            // Runs only once per session. The output file in the Logs folder is named after the
            // event logger's computer name and GUID, and DxDiag is started on a background thread
            // that does not keep the process alive at exit.
            if (bRunDxDiag == true)
            {
                bRunDxDiag = false;

                string launcherLogsFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Logs";
                // For example, computer "PC1" gives "DxDiag_PC1_<guid>.log" inside the assembly's
                // Logs folder.
                dxDiagFilename = string.Format("{0}\\DxDiag_{1}_{2}.log", launcherLogsFolder, eventLogging.ComputerName, eventLogging.GeneratedGuid);

                threadDxDiag = new Thread(new ThreadStart(DxDiagThread));
                threadDxDiag.IsBackground = true; // set thread to background so the main exe can exit with promise
                threadDxDiag.Start(); // start the thread
            }
        }

        public void RunDiagnostic(bool showResult)
        {
            try
            {
                // The dialog is shown only when showResult is true; in both cases its fields are
                // recorded as a LauncherDiagnostic event, and the local-peer and speed values are
                // filled from the updater only for the shown dialog.
                DiagnosticBox diag = new DiagnosticBox(showResult);
                if (showResult)
                {
                    diag.Owner = this;
                    diag.lpd = this.updater.IsLocalPeerFunctional;
                    diag.downloadSpeed = updater.TotalDownloadSpeed;
                    diag.uploadSpeed = updater.TotalUploadSpeed;
                    diag.ShowDialog();
                }

                // Same prefix-plus-JSON layout as the download events, but every value is written
                // in quotes.
                string eventText = "";
                eventText += "LauncherDiagnostic ";
                eventText += "{";
                eventText += string.Format("\"computername\":\"{0}\"", eventLogging.ComputerName);
                eventText += string.Format(",\"guid\":\"{0}\"", eventLogging.GeneratedGuid);
                eventText += string.Format(",\"datetime\":\"{0}\"", Valdemex.Utils.DateTimeUtils.GetIso8601DateTimeUtc(System.DateTime.UtcNow));
                eventText += string.Format(",\"lpd\":\"{0}\"", diag.lpd);
                eventText += string.Format(",\"upnp\":\"{0}\"", diag.upnp);
                eventText += string.Format(",\"web\":\"{0}\"", diag.versionFile);
                eventText += string.Format(",\"tracker\":\"{0}\"", diag.tracker);
                eventText += string.Format(",\"torrent\":\"{0}\"", diag.torrentClient);
                eventText += string.Format(",\"uploadspeed\":\"{0}\"", diag.uploadSpeed);
                eventText += string.Format(",\"downloadspeed\":\"{0}\"", diag.downloadSpeed);
                eventText += "}";
                eventLogging.AddEvent(eventText);
            }
            catch(Exception ex)
            {
                log.Error("Failed add event log", ex);
            }
        }

        public void SetLanguage(string language)
        {
            // Save settings
            Valdemex.Launcher.Properties.Settings settings = new Valdemex.Launcher.Properties.Settings();

            // The language file is found next to the assembly. If the requested language fails,
            // English is loaded instead, but the setting is not saved; if English also fails, an
            // error text is shown and no connection test starts.
            string languageFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Languages.loc");
            bool res = Translator.Load(languageFile, language);
            if(res)
            {
                settings.Language = language;
                settings.Save();
            }
            else
            {
                log.Error("Fail to set language [" + language + "]");
                // This res decides below whether the UI resets and a connection test starts.
                res = Translator.Load(languageFile, "English");
            }

            if (res)
            {
                // Set WebStatus message
				WebStatus.Text = Valdemex.Localization.Translator.GetText(Valdemex.Localization.StringId.LAUNCHER_CONNECTINGSERVER);
                // Hidden until webBrowser_LoadCompleted shows it again after the next navigation.
                webBrowser.Visibility = Visibility.Hidden;

                // Set window title
                Title = Translator.GetText(StringId.LAUNCHER_LAUNCHER_TITLE);

                // Start Timer to detect connection
                timerDetectConnection = new DispatcherTimer();
                // A new one-shot timer is made on every call; its tick stops it, tests the [UI]
                // URL and navigates.
                timerDetectConnection.Interval = TimeSpan.FromSeconds(1);
                timerDetectConnection.Tick += TimerDetectConnection_Tick;
                timerDetectConnection.Start();
            }
            else
            {
                // This text is fixed in English because no translation could be loaded.
                WebStatus.Text = "Fail to load configuration.\nPlease restart the Launcher.";
            }
        }

        public void RetrieveUrlContent(string url)
        {
            // The download runs inside the queued action on the UI thread, so the window waits
            // until it finishes. Only absolute http or https URLs are fetched; failures are
            // swallowed, and the page always gets a urlContent reply, with empty content when
            // nothing was downloaded.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                string content = "";
                using (WebClient wc = new WebClient())
                {
                    try
                    {
                        Uri uri;
                        // Absolute http/https URLs only; other schemes are logged and answered
                        // with empty content.
                        if (Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                        {
                            wc.Proxy = WebProxy.GetDefaultProxy();
                            content = wc.DownloadString(uri);
                        }
                        else
                        {
                            log.Warn("RetrieveUrlContent ignored non-http url: " + url);
                        }
                    }
                    catch
                    {
                    }
                }


                // The original url is sent back with the content so the page can match replies to
                // requests.
                InvokeWebScript("urlContent", url, content);
            }));
        }

        private void ProxySettingsExited(object sender, EventArgs e)
        {
            // Raised when the control panel process ends, so the proxy settings can be opened
            // again.
            isProxySettingsShowing = false;
        }

        public void ShowProxySetting()
        {
            // Only one control panel window is opened at a time; the flag is set after Start
            // succeeds and cleared by ProxySettingsExited.
            if (isProxySettingsShowing)
                return;

            try
            {
                // Prepare the info to open the internet options on the connections tab
                ProcessStartInfo procInfo = new ProcessStartInfo();
                procInfo.Arguments = ",4";
                procInfo.FileName = "inetcpl.cpl";
                procInfo.CreateNoWindow = true;
                Process exeProc = new Process();
                exeProc.StartInfo = procInfo;
                exeProc.EnableRaisingEvents = true;
                exeProc.Exited += new EventHandler(this.ProxySettingsExited);
                exeProc.Start();

                // Set only after Start returns; a failed start leaves the flag false so the next
                // request can try again.
                isProxySettingsShowing = true;
            }
            catch (Exception e)
            {
                log.Error("Failed to load proxy setting", e);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The system menu needs the window handle, which exists by the time Loaded fires.
            InitializeSystemMenu();

            // Set the callback interface object for javascript
            this.webBrowser.ObjectForScripting = new WebScriptInterface(this);

            // Load saved settings
            Valdemex.Launcher.Properties.Settings settings = new Valdemex.Launcher.Properties.Settings();
            // ObjectForScripting is set before SetLanguage starts the navigation chain, so page
            // scripts can call back into this window.
            this.SetLanguage(settings.Language);
        }

        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            // Either may be null: timerUI exists only after a successful connection test, and
            // updater only after Initialize created it.
            if(this.timerUI != null)
            {
                this.timerUI.Stop();
            }

            if(this.updater != null)
            {
                this.updater.Stop();
            }

            // The IPC server is always stopped; it is created with the window, and Initialize
            // started it.
            this.ipcServer.Stop();
        }

        #endregion

        private void TimerUI_Tick(object sender, EventArgs e)
        {
            if (this.updater != null)
            {
                // Speed and size values are read on each tick on the UI thread; progress and
                // messages come from the fields set by updater callbacks.
                dbTotalDownloadSpeed        = updater.TotalDownloadSpeed;
                dbTotalDownloadAmount       = updater.TotalDownloadSize;
                dbDownloadAmount            = updater.AmountDownloaded;
                strGameVersion              = updater.LatestVersionName;
            }

            // Pushes all state every second; strStatusMessage goes to both setStatusMsg and
            // setInfoMsg.
            InvokeWebScript("updateLoader", iProgress);
            InvokeWebScript("setStatusMsg", strStatusMessage);
            InvokeWebScript("setNumAppliedPatches", iNumAppliedPatches);
            InvokeWebScript("setTotalPatches", iTotalPatches);
            InvokeWebScript("setInstallPercent", iInstallPercent);
            InvokeWebScript("setDownloadSpeed", dbTotalDownloadSpeed);
            InvokeWebScript("setTotalDownloadAmount", dbTotalDownloadAmount);
            InvokeWebScript("setDownloadedAmount", dbDownloadAmount);
            InvokeWebScript("setErrorMsg", strErrorMessage);
            InvokeWebScript("setInfoMsg", strStatusMessage);
            InvokeWebScript("refreshGameVersion", strGameVersion);
        }

        #region Other Events

        private void TimerRefreshFeed_Tick(object sender, EventArgs e)
        {
            // The feed timer fires once: one second after the page load starts it, it stops
            // itself.
            timerRefreshFeed.Stop();

            // If the update already finished before the page loaded, this re-enables play.
            if (iProgress >= 100)
            {
                EnablePlayButton(true);
            }

            // The tick already runs on the UI thread, but the refresh is still queued, so it runs
            // after the current tick's work.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                InvokeWebScript("refreshFeed");
            }));
        }
        
        private void TimerDetectConnection_Tick(object sender, EventArgs e)
        {
            // Stop now. Restart later if needed.
            timerDetectConnection.Stop();

            // Reset to default voice data for the feed
            Valdemex.Launcher.Properties.Settings settings = new Valdemex.Launcher.Properties.Settings();
            // The URL key is the saved language, except that registry locale 1045 always selects
            // the Polish page.
            String locale = settings.Language; // set in app config file
            String strLangLocaleId = GetRegistryLanguageLocaleId(); // Read registry for Language locale id
            if (strLangLocaleId == "1045") { locale = "Polish"; }
            string url = (string)config.GetValue("UI", locale, ""); // get UI url from config file and set WebStatus error if can't reach

            // The result is stored in isUiConnected, which Window_StateChanged checks before
            // calling windowRestore.
            isUiConnected = Valdemex.Utils.Diagnose.TestURL(url);
            if (isUiConnected)
            {
                this.webBrowser.Navigate(new Uri(url));

                // Refresh UI loop
                timerUI = new DispatcherTimer();
                // Both timers are created here but started by webBrowser_LoadCompleted; a failed
                // test leaves them null.
                timerUI.Interval = TimeSpan.FromSeconds(1);
                timerUI.Tick += TimerUI_Tick;

                // Refresh feed loop
                timerRefreshFeed = new DispatcherTimer();
                timerRefreshFeed.Interval = TimeSpan.FromSeconds(1);
                timerRefreshFeed.Tick += TimerRefreshFeed_Tick;
            }
            else
            {
                // The timer is not restarted on failure, so another connection test only happens
                // after SetLanguage runs again.
                WebStatus.Text = Valdemex.Localization.Translator.GetText(Valdemex.Localization.StringId.LAUNCHER_UNABLECONNECTSERVER);
            }
        }
        #endregion

        #region Private Methods

        protected void InitializeSystemMenu()
        {
            try
            {
                // Exceptions are swallowed below, so the window works without the extra menu items
                // if this fails.
                System.Windows.Interop.WindowInteropHelper wndHelper = new System.Windows.Interop.WindowInteropHelper(this);
                systemMenu = Utils.SystemMenu.FromHandle(wndHelper.Handle);

                systemMenu.AppendSeparator();

                systemMenu.AppendMenu(SYSMENU_ID_SHOWSTATUSWINDOW, "&Show Status Window");
                systemMenu.AppendMenu(SYSMENU_ID_SHOWPROXYSETTINGS, "Show &Proxy Settings");


                System.Windows.Interop.HwndSource hwndSource = System.Windows.Interop.HwndSource.FromHwnd(wndHelper.Handle);
                // WndProc receives every message for this window, but only system commands with
                // these two IDs are acted on.
                hwndSource.AddHook(new System.Windows.Interop.HwndSourceHook(this.WndProc));
            }
            catch (Exception)
            {
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The wParam of WM_SYSCOMMAND carries the chosen menu item ID.
            if (msg == Utils.SystemMenu.WM_SYSCOMMAND)
            {
                if (wParam.ToInt32() == SYSMENU_ID_SHOWSTATUSWINDOW)
                {
                    // A new StatusWindow is created whenever the existing one is not the active
                    // window, not only after it has been closed.
                    if (statusWindow == null || !statusWindow.IsActive)
                    {
                        statusWindow = new StatusWindow(updater);
                        statusWindow.Owner = Window.GetWindow(this);
                    }
                    statusWindow.Show();
                }
                else if (wParam.ToInt32() == SYSMENU_ID_SHOWPROXYSETTINGS)
                {
                    ShowProxySetting();
                }
            }

            // handled is never set, so WPF's normal message handling continues after this hook.
            return IntPtr.Zero;
        }

        private void DxDiagExited(object sender, EventArgs e)
        {
            // Raised on the DxDiag process's exit. The output is moved into the launcher-log
            // folder in the same way as FileReadyToBeSent.
            log.Info("Sending file to storage: " + dxDiagFilename);

            string launcherLogsToBloombergFolder = GetLauncherLogsToBloombergFolder();
            try
            {
                // FileInfo.Length throws if DxDiag wrote no file; that is caught and logged, and
                // the move is skipped.
                FileInfo fileInfo = new FileInfo(dxDiagFilename);
                if (fileInfo.Length > 0)
                {
                    String filename = Path.GetFileNameWithoutExtension(dxDiagFilename).Replace(".log", "");
                    String newFilePath = launcherLogsToBloombergFolder + filename + "_" + DateTime.Now.ToString("yyyyMMdd_HH.mm.ss") + ".log";
                    
                    if (File.Exists(newFilePath)) { File.Delete(newFilePath); }

                    this.MoveFile(dxDiagFilename, newFilePath);
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to move file. " + ex.ToString());
            }
        }

        void DxDiagThread()
        {
            string program = "DxDiag";
            // The output path is quoted because it contains the computer name and folder path,
            // which may hold spaces.
            string arguments = string.Format("/x \"{0}\"", dxDiagFilename);

            try
            {
                // Prepare the info to run DxDiag
                ProcessStartInfo procInfo = new ProcessStartInfo();
                procInfo.FileName = program;
                procInfo.Arguments = arguments;
                procInfo.CreateNoWindow = true;
                Process exeProc = new Process();
                exeProc.StartInfo = procInfo;
                exeProc.EnableRaisingEvents = true;
                exeProc.Exited += new EventHandler(this.DxDiagExited);
                // Exited fires later on a thread-pool thread, after this thread has ended.
                exeProc.Start();
            }
            catch (Exception e)
            {
                log.Error("Failed run DxDiag", e);
            }
        }

        private void HandleUpdaterError(Updater updater, UpdateError error)
        {
            // ignore other errors while wait for recover
            if (TryUpdateRecover || RetryUpdate)
            {
                // While a retry or recovery is pending, further errors are logged only, so the
                // user sees just one dialog.
                log.Info("Update error received while waiting for recover: Reason=" + error.Reason + ", Message=" + error.Message);
                return;
            }

            // Need to invoke on Dispatcher since we're running from the updater thread and ErrorWindow needs to be construced from the UI thread
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Dispatcher.Invoke blocks the updater thread until the user answers, so the flags
                // are set before the updater moves on to its next state change.
                string retryPrompt;
                ErrorWindow errorWindow;
                ErrorWindow patchErrorWindow;
                switch (error.Reason)
                {
                    case ErrorReason.DeleteFailed:
                        retryPrompt = Valdemex.Localization.Translator.GetTextWithArgs(Valdemex.Localization.StringId.LAUNCHER_SETUP_DELETEFAILEDRETRYPROMPT, error.Message);
                        errorWindow = new ErrorWindow(retryPrompt, Valdemex.Localization.Translator.GetText(Valdemex.Localization.StringId.LAUNCHER_UCASE_YES), Valdemex.Localization.Translator.GetText(Valdemex.Localization.StringId.LAUNCHER_UCASE_NO));
                        errorWindow.Owner = this;
                        errorWindow.ShowDialog();
                        // ErrorWindow.Retry holds the user's answer; a yes here makes
                        // OnUpdaterStateChange restart the update.
                        RetryUpdate = errorWindow.Retry;
                        break;

                    case ErrorReason.InsufficientDiskSpace:
                        retryPrompt = Valdemex.Localization.Translator.GetTextWithArgs(Valdemex.Localization.StringId.LAUNCHER_SETUP_INSUFFICIENTDISKSPACERETRYPROMPT, error.Message);
                        errorWindow = new ErrorWindow(retryPrompt, Valdemex.Localization.Translator.GetText(Valdemex.Localization.StringId.LAUNCHER_UCASE_YES), Valdemex.Localization.Translator.GetText(Valdemex.Localization.StringId.LAUNCHER_UCASE_NO));
                        errorWindow.Owner = this;
                        errorWindow.ShowDialog();
                        RetryUpdate = errorWindow.Retry;
                        break;

                    case ErrorReason.PatchFailed:
                    case ErrorReason.DecompressFailed:
                    case ErrorReason.ApplyFailed:
                        retryPrompt = Valdemex.Localization.Translator.GetText(Valdemex.Localization.StringId.LAUNCHER_SETUP_ERRORPATCHINGRETRYPROMPT);
                        patchErrorWindow = new ErrorWindow(retryPrompt, Valdemex.Localization.Translator.GetText(Valdemex.Localization.StringId.LAUNCHER_UCASE_YES), Valdemex.Localization.Translator.GetText(Valdemex.Localization.StringId.LAUNCHER_UCASE_NO));
                        patchErrorWindow.Owner = this;
                        patchErrorWindow.ShowDialog();
                        // Patch-type errors set the recovery flag instead, so StartUpdater asks
                        // the next Updater.Start to recover.
                        TryUpdateRecover = patchErrorWindow.Retry;
                        break;

                    default:
                        // Errors with no retry dialog clear both flags, so no restart follows.
                        RetryUpdate = false;
                        TryUpdateRecover = false;
                        break;
                }

                // The patching-failed text is only shown when no retry was chosen; TimerUI_Tick
                // sends it to the page.
                if (!RetryUpdate && !TryUpdateRecover)
                {
                    strErrorMessage = Valdemex.Localization.Translator.GetText(Valdemex.Localization.StringId.LAUNCHER_PATCHINGFAILED);
                }
            }));
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Normal)
            {
                // Restore is only reported to the page when the connection test succeeded, while
                // minimizing is always reported.
                if(isUiConnected)
                {
                    InvokeWebScript("windowRestore", true);
                }
            }
            else if(this.WindowState == WindowState.Minimized)
            {
                InvokeWebScript("windowRestore", false);
            }
        }

        #region Web Interface Methods

        public string GetUsername()
        {
            return "dummyusername";
        }

        public string GetPassword()
        {
            return "dummypassword";
        }

        public void SetMaxTransferSpeed(int downBytesPerSec, int upBytesPerSec)
        {
            // Called from the page script; the byte-per-second values go straight to the current
            // updater.
            updater.SetTorrentMaxDownloadSpeed(downBytesPerSec);
            updater.SetTorrentMaxUploadSpeed(upBytesPerSec);
        }
        #endregion

        #endregion
    }
}
