using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using Valdemex.Localization;
using wyDay.Controls;

namespace Valdemex.Launcher
{	
	/// <summary>
	/// Wrapper of wyday's Automatic Updater
	/// </summary>
	public class AutomaticUpdaterWrapper
	{
		#region Constructor/Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		//*****************************************************************************
		public AutomaticUpdaterWrapper()
		{
		}
		#endregion
		
		#region Update State
		/// <summary>
		/// The enumeration of update state 
		/// </summary>
		//*****************************************************************************
		public enum UpdateState
		{
			/// <summary>Verifying for update</summary>
			Checking,
			/// <summary>Downloading new update package</summary>
			Downloading,
			/// <summary>Extracting new update</summary>
			Extracting,
			/// <summary>Installing new update</summary>
			Installing,
			/// <summary>Status: Already up to date</summary>
			UptoDate,
			/// <summary>Status: An update was available</summary>
			UpdateAvailable,
			/// <summary>New update is ready to install</summary>
			ReadyToInstall,
			/// <summary>Waiting for the launcher to shutdown, so that the new update can be installed</summary>
			NeedRestart,
			/// <summary>Res: Automatic updater has done</summary>
			DoneSuccess,
			/// <summary>Res: Automatic updater has failed or cancelled</summary>
			DoneError,
		};
		#endregion
		#region Error state
		/// <summary>
		/// The enumeration of error state. This error indicates 
		/// the situation that the automatic updater can not update 
		/// the application on local machine
		/// </summary>
		public enum ErrorState
		{			
			/// <summary> Can't initialize automatic updater</summary>
			InitFailed,	
			/// <summary> The updating was cancelled by user</summary>		
			Cancelled,
			/// <summary> Can't connect to the update server while checking for the update</summary>
			CheckingFailed,
			/// <summary> Can't connect to the update server while downloading the update</summary>
			DownloadingFailed,
			/// <summary> Can't extract the new update because of bad or wrong update file</summary>
			ExtractingFailed,
			/// <summary> Can't copy or replace the old file with the new update. e.g. file is denied, in used by other application, etc.</summary>
			UpdateFailed,
			/// <summary> Main application is this updater was launched by is still running </summary>
			ClosingAborted, 
		};
		#endregion
				
		#region Logger
		/// <summary> This private member variable is used to print log</summary>
		static readonly ILog log = LogManager.GetLogger("Launcher");
		#endregion

		/// <summary> The wyday automatic updater backend</summary>
		private AutomaticUpdaterBackend auBackend;

		#region Properties
		/// <summary>
		/// Gets or sets the current automatic update state
		/// </summary>
		public UpdateState CurrentState { get; set; }

		/// <summary>
		/// Gets or sets the current automatic update's error state if
		/// the updater has failed
		/// </summary>
		public ErrorState CurrentError { get; set; }

		/// <summary>
		/// Gets the current status message. This status message indicates 
		/// the current updater task status
		/// </summary>
		public string StatusMessage { get; set;}
		
		/// <summary>
		/// Gets the current error message. Error messages are used
		/// to describe the error state.
		/// Note: Every time a new error state is set, a reason should be stored
		/// in this error message.
		/// </summary>
		public string ErrorMessage { get; set;}
		/// <summary>
		/// Gets the current download progress if the automatic updater is downloading.
		/// </summary>
		public int DownloadingProgress { get; set; }
		#endregion

		#region Event Handlers
		/// <summary>
		/// Event handler of status changed when updating. This is to indicate 
		/// when the status of current update is changed e.g. from checking to downloading.
		/// </summary>
		public event Action<UpdateState, string> ChangeState;
		/// <summary>
		/// Event handler of update done. This event is raised when automatic updater
		/// has sucessfully or failed ( thus cancelled).
		/// </summary>
		public event EventHandler Done;
		/// <summary>
		/// Event handler of when an error state is raised. 
		/// This is to indicate when an error state is raised when check error
		/// and when to raise this error. 
		/// e.g. ErrorState.ExtractingFailed means that a error state is when
		/// extracting update file and at this time update fails and set the updater
		/// status to be done with error.
		/// </summary>
		public event Action<ErrorState, string, string> Error;
		/// <summary>
		/// Event handler of download progress. This event is called
		/// at an interval when downloading new update
		/// </summary>
		public event Action<int> DownloadProgress;

		#endregion
									
		#region Public members
		/// <summary>
		/// Initialize and setup the automatic updater.
		/// This method must be called to trigger auto update mechanism
		/// </summary>
		public void Init()
		{
			// Current state of updated will be  done successful
			CurrentState = UpdateState.DoneSuccess;
			// CurrentState starts at DoneSuccess so the first Checking reported by the backend
			// differs from it and raises ChangeState. Any exception below raises Error with
			// InitFailed and leaves CurrentState unchanged.
			try
			{
				Assembly asm = Assembly.GetExecutingAssembly();

				// Get arguments from file
				Uri file = new Uri(new Uri(asm.CodeBase), "UpdateServerArgs.txt");
				// Only the first line of UpdateServerArgs.txt is used, as the updater command
				// line; an empty file gives null. A missing file throws and ends as InitFailed.
				TextReader tr = File.OpenText(Uri.UnescapeDataString(file.AbsolutePath));
				string path = tr.ReadLine();
				tr.Close();

				// New a AutomaticUpdaterBackend class
				log.Info("Create AutomaticUpdater.");
				auBackend = new AutomaticUpdaterBackend()
					            {
									GUID = "mightandmagic-duelofchampion-PDCLauncher",
									UpdateType = UpdateType.Automatic,
									wyUpdateCommandline = path
					            };

				// Setup all necessary event handlers.
				auBackend.BeforeChecking += auBackend_BeforeChecking;
				// All handlers are attached before Initialize and AppLoaded so that events the
				// backend raises during those calls reach this wrapper.
				auBackend.BeforeDownloading += auBackend_BeforeDownloading;
				auBackend.BeforeExtracting += auBackend_BeforeExtracting;
				auBackend.BeforeInstalling += auBackend_BeforeInstalling;
				auBackend.Cancelled += new EventHandler(auBackend_Cancelled);
				auBackend.CheckingFailed += new FailHandler(auBackend_CheckingFailed);
				auBackend.CloseAppNow += new EventHandler(auBackend_CloseAppNow);
				auBackend.ClosingAborted += new EventHandler(auBackend_ClosingAborted);
				auBackend.DownloadingFailed += new FailHandler(auBackend_DownloadingFailed);
				auBackend.ExtractingFailed += new FailHandler(auBackend_ExtractingFailed);
				auBackend.ProgressChanged += auBackend_ProgressChanged;
				auBackend.ReadyToBeInstalled += new EventHandler(auBackend_ReadyToBeInstalled);
				auBackend.UpdateAvailable += new EventHandler(auBackend_UpdateAvailable);
				auBackend.UpdateFailed += auBackend_UpdateFailed;
				auBackend.UpdateSuccessful += new SuccessHandler(auBackend_UpdateSuccessful);
				auBackend.UpToDate += new SuccessHandler(auBackend_UpToDate);
				
				// Initialize the updater, setup its configuration according to 
				// parameters from the commandline that this updater application is run
				// with
				log.Info("Updater Initialize");
				// Initialize must run before AppLoaded and before any check for updates.
				auBackend.Initialize();
				log.Info("Updater AppLoaded");
				
				// After finishing Initialize, we can start update the application
				// by calling ForceCheckForUpdate
				auBackend.AppLoaded();
				// When the backend is closing the application to install an update, no new check
				// is started.
				if (!auBackend.ClosingForInstall)
				{
					log.Info("Updater Force Check Update");
					auBackend.ForceCheckForUpdate();
				}				
			}
			catch (Exception e)
			{
				// Any error appearing, raise error message
				OnUpdateError(e.Message, e.StackTrace, ErrorState.InitFailed);
			}		
		}
		#endregion
		#region Private members
		/// <summary>
		/// Called when a update info message need to be shown
		/// </summary>
		/// <param name="infoMsg">Info message</param>
		//*****************************************************************************
		private void OnUpdateInfo(string infoMsg)
		{
			log.Info(infoMsg);
			// Handlers call this before OnChangeState, so ChangeState carries the text of the step
			// that is starting.
			StatusMessage = infoMsg;
		}
		/// <summary>
		/// Called when a update error occurs
		/// </summary>
		/// <param name="errorTitle">Error message. In the case of curse.com, this message is
		/// the status code, e.g. 401 Unauthorized</param>
		/// <param name="errorMsg">The detail description of the error</param>
		/// <param name="newError">The error state</param>
		//*****************************************************************************
		private void OnUpdateError(string errorTitle, string errorMsg, ErrorState newError)
		{
			log.Error(errorTitle);
			log.Error(errorMsg);
			// Only the title is kept in ErrorMessage; the detail goes to the log and to the Error
			// event.
			ErrorMessage = errorTitle;
			CurrentError = newError;
			// Error is raised after CurrentError is set, so listeners can also read it from the
			// properties. CurrentState is not touched here.
			if( Error != null )
			{
				Error(newError, errorTitle, errorMsg);
			}
			
		}

		/// <summary>
		/// Called when the automatic update changes its state
		/// </summary>
		/// <param name="newState">The new state of the automatic updater</param>
		//*****************************************************************************
		private void OnChangeState(UpdateState newState)
		{
			// Repeating the current state raises nothing.
			if( newState != this.CurrentState )
			{
				CurrentState = newState;
				if( ChangeState != null)
				{
					// Failure handlers do not set StatusMessage, so a DoneError notification
					// carries the text of the last step that started.
					ChangeState(newState, StatusMessage);
				}
			}
		}
		
		/// <summary>
		/// Called when the update process is done with success
		/// </summary>
		//*****************************************************************************
		private void OnDoneSuccess()
		{
			// Done is raised only from the UpToDate and UpdateSuccessful handlers; failures end
			// with Error instead.
			if (Done != null)
			{
				Done(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Called when the automatic update is downloading an update file
		/// </summary>
		/// <param name="progress">The progress of the download task</param>
		//*****************************************************************************
		private void OnDownloadProgress(int progress)
		{
			// Equal consecutive values are dropped. Since DownloadingProgress starts at 0, reports
			// 0, 5, 5, 12 raise DownloadProgress for 5 and 12 only.
			if( DownloadingProgress != progress )
			{
				DownloadingProgress = progress;
				if( DownloadProgress != null)
				{
					DownloadProgress(progress);
				}
			}
		}
		#endregion

		#region Event handlers
		//*****************************************************************************
		void auBackend_BeforeChecking(object sender, EventArgs e)
		{
			OnUpdateInfo(Translator.GetText(StringId.LAUNCHER_AUTOUPDATE_CHECKING));
			OnChangeState(UpdateState.Checking);
			
		}

		//*****************************************************************************		
		void auBackend_CheckingFailed(object sender, EventArgs e)
		{
			// Each failure handler moves to DoneError before raising Error, so ChangeState
			// listeners see the end state first. The args are cast to FailArgs, which throws
			// InvalidCastException if the backend passes any other type.
			OnChangeState(UpdateState.DoneError);
			FailArgs args = (FailArgs)e;
			OnUpdateError(args.ErrorTitle, args.ErrorMessage, ErrorState.CheckingFailed);
		}

		//*****************************************************************************
		void auBackend_BeforeDownloading(object sender, EventArgs e)
		{
			OnUpdateInfo(Translator.GetText(StringId.LAUNCHER_AUTOUPDATE_DOWNLOADING));
			OnChangeState(UpdateState.Downloading);
			
		}

		//*****************************************************************************		
		void auBackend_DownloadingFailed(object sender, EventArgs e)
		{
			OnChangeState(UpdateState.DoneError);
			FailArgs args = (FailArgs)e;
			OnUpdateError(args.ErrorTitle, args.ErrorMessage, ErrorState.DownloadingFailed);
		}
		//*****************************************************************************		
		void auBackend_ProgressChanged(object sender, int progress)
		{
			// When the download progress is changed, notify to user by raising update
			// download progress event
			OnDownloadProgress(progress);			
		}

		//*****************************************************************************
		void auBackend_BeforeExtracting(object sender, EventArgs e)
		{
			OnUpdateInfo(Translator.GetText(StringId.LAUNCHER_AUTOUPDATE_EXTRACTING));
			OnChangeState(UpdateState.Extracting);
			
		}

		//*****************************************************************************
		void auBackend_BeforeInstalling(object sender, EventArgs e)
		{
			OnUpdateInfo(Translator.GetText(StringId.LAUNCHER_AUTOUPDATE_INSTALLING));
			OnChangeState(UpdateState.Installing);
		}

		//*****************************************************************************
		void auBackend_CloseAppNow(object sender, EventArgs e)
		{
			OnUpdateInfo(Translator.GetText(StringId.LAUNCHER_AUTOUPDATE_NEEDRESTART));
			OnChangeState(UpdateState.NeedRestart);
		}

		//*****************************************************************************
		void auBackend_ClosingAborted(object sender, EventArgs e)
		{
			OnChangeState(UpdateState.DoneError);
			// A plain EventHandler: e carries no FailArgs, so the title is set here.
			FailArgs args = e as FailArgs ?? new FailArgs { ErrorTitle = "Launcher closing aborted" };
			OnUpdateError(args.ErrorTitle, args.ErrorMessage, ErrorState.ClosingAborted);
		}

		//*****************************************************************************
		void auBackend_ExtractingFailed(object sender, EventArgs e)
		{
			OnChangeState(UpdateState.DoneError);
			FailArgs args = (FailArgs)e;
			OnUpdateError(args.ErrorTitle, args.ErrorMessage, ErrorState.ExtractingFailed);
		}


		//*****************************************************************************
		void auBackend_UpToDate(object sender, EventArgs e)
		{
			OnUpdateInfo(Translator.GetText(StringId.LAUNCHER_AUTOUPDATE_UPTODATE));
			OnChangeState(UpdateState.UptoDate);
			// The state stays UptoDate rather than DoneSuccess; Done alone marks the run as
			// finished.
			OnDoneSuccess();
		}

		//*****************************************************************************
		void auBackend_UpdateAvailable(object sender, EventArgs e)
		{
			OnUpdateInfo(Translator.GetText(StringId.LAUNCHER_AUTOUPDATE_UPDATEAVAILABLE));
			OnChangeState(UpdateState.UpdateAvailable);
			
		}

		//*****************************************************************************
		void auBackend_UpdateFailed(object sender, EventArgs e)
		{
			OnChangeState(UpdateState.DoneError);
			FailArgs args = (FailArgs)e;
			OnUpdateError(args.ErrorTitle, args.ErrorMessage, ErrorState.UpdateFailed);
		}

		//*****************************************************************************
		void auBackend_UpdateSuccessful(object sender, EventArgs e)
		{
			OnUpdateInfo(Translator.GetText(StringId.LAUNCHER_AUTOUPDATE_SUCCESSFUL));
			// If CurrentState is already DoneSuccess, ChangeState is not raised, but Done still
			// is.
			OnChangeState(UpdateState.DoneSuccess);
			OnDoneSuccess();
		}

		//*****************************************************************************
		void auBackend_Cancelled(object sender, EventArgs e)
		{
			OnChangeState(UpdateState.DoneError);
			// A plain EventHandler: e carries no FailArgs, so the title is set here.
			FailArgs args = e as FailArgs ?? new FailArgs { ErrorTitle = "Launcher update cancelled" };
			OnUpdateError(args.ErrorTitle, args.ErrorMessage, ErrorState.Cancelled);

		}

		//*****************************************************************************
		void auBackend_ReadyToBeInstalled(object sender, EventArgs e)
		{
			// The install only starts when the backend reports the ready step; otherwise the event
			// is ignored. The state is not moved to ReadyToInstall here, only StatusMessage
			// changes.
			if (auBackend.UpdateStepOn == UpdateStepOn.UpdateReadyToInstall)
			{
				OnUpdateInfo(Translator.GetText(StringId.LAUNCHER_AUTOUPDATE_READYTOINSTALL));
				auBackend.InstallNow();
			}
			
		}

		
		#endregion
	}
}
