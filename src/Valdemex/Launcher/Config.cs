using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using log4net;
using Microsoft.Win32;
using Valdemex.Launcher.Properties;
using Valdemex.Localization;
using Valdemex.Utils;


namespace Valdemex.Launcher
{
	/// <summary>
	/// This class encapsulates the launcher setting configuration file as well as
	/// the language settings
	/// </summary>
	public class Config
	{
		#region vars & properties

		static readonly ILog log = LogManager.GetLogger("Launcher");
		/// <summary>
		/// Properties of the working directory of this launcher application.
		/// This is the PatchData folder beside the launcher executable.
		/// </summary>
		public string WorkingDir
		{ get; set; }
        /// <summary>
        /// Properties of the location directory that the game was installed. 
        /// Set from the registry setting key Patch_Dir
        /// </summary>
        public string GameDir
        { get; set; }

		/// <summary>
		/// Properties of the config.ini file of the launcher application
		/// </summary>
		public IniFile ConfigFile
		{
			get; set;
		}

		/// <summary>
		/// Properties of the error message. When there's an error when 
		/// loading or setting up properties of the launcher. When init 
		/// properties of the launcher fails, this message will contains 
		/// information about the issue.
		/// </summary>
		public string ErrorMessage { get; set; }
		#endregion

		#region public members

		/// <summary>
		/// Initialize the launcher's config.
		/// </summary>
		/// <returns>True on success, false on failure.</returns>
		public bool Init()
		{
			// The single-instance check runs first, so a second launcher stops before touching
			// config.ini or the settings.
			if (SingleApplication.Run(false) == false)
			{
				ErrorMessage = "An instance of the launcher is already running.";
				log.Error(ErrorMessage);
				return false;
			}
			string configIniFullPath;
			try
			{

	            Assembly asm = Assembly.GetExecutingAssembly();

	            // Load config ini file
                Uri iniPath = new Uri(new Uri(asm.CodeBase), "config.ini");
                // CodeBase is a file URI, so AbsolutePath has spaces escaped; unescaping turns
                // "C:/Games/My%20Launcher/config.ini" into "C:/Games/My Launcher/config.ini".
                configIniFullPath = Uri.UnescapeDataString(iniPath.AbsolutePath);
                ConfigFile = new IniFile(configIniFullPath);
				log.Info("Loading config file: " + configIniFullPath);
				
	            if( !ConfigFile.Load() )
	            {
	                ErrorMessage = "Couldn't load config.ini";
	                log.Error(ErrorMessage);
	                return false;
	            }
            }
			catch (Exception e)
			{
				ErrorMessage = "A problem occurred while loading config.ini";
				log.Error(ErrorMessage, e);
				return false;
			}

			// SetupLanguage runs before the stored setting is read, so a known registry locale
			// replaces the saved language on every start. It always returns true.
			if (SetupLanguage() == false)
			{
				ErrorMessage = "Failed to setup language";
				log.Error(ErrorMessage);
				return false;
			}

            // Make sure the language setting is not empty
            string language = "";
	        Settings settings = new Settings();
	        try
	        {
	            // The setting "Language" is empty when launcher starts for first time; we get the language setting from 
                // the ini file [LOCALIZATION] section
                // After that we setup the language setting and save it in the application settings configuration folder
                // of the launcher. 
                if ( settings.Language.Length == 0 )
                {
                    language = (string)ConfigFile.GetValue("LOCALIZATION", "LANG", "English");
                    settings.Language = language;
                    settings.Save();
                }
                else
                {
                    language = settings.Language;
                }
	        }
	        catch (Exception e)
	        {
                ErrorMessage = "A problem occurred while loading settings";
                log.Error(ErrorMessage, e);
                return false;
	        }
            

            try
	        {
	            Assembly asm = Assembly.GetExecutingAssembly();

				Uri languages = new Uri(new Uri(asm.CodeBase), "Languages.loc");
				log.Info("Loading language file..." + Uri.UnescapeDataString(languages.AbsolutePath));
	            if (!Translator.Load(Uri.UnescapeDataString(languages.AbsolutePath), language) )
	            {
	                ErrorMessage = "Failed to load localization file.";
	                log.Error(ErrorMessage);
	                return false;
	            }
	        }
            catch (Exception e)
            {
                ErrorMessage = "A problem occurred while loading languages.loc";
                log.Error(ErrorMessage, e);
                return false;
            }

			if ( SetupWorkingDir() == false)
			{
				ErrorMessage = "Failed to create working directory";
				log.Error( ErrorMessage );
				return false;
			}

			// SetLanguage loads "Languages.loc" from the launcher folder, as above.
			SetLanguage(settings.Language);

			return true;
		}

		/// <summary>
		/// Sets up the language for the Launcher from the language locale id stored in the registry.
        /// If it is a known one, the matching language is saved in the application settings of the Launcher
		/// </summary>
		/// <returns>True on success, false otherwise.</returns>
		private bool SetupLanguage()
		{
			log.Info("Setting up current Launcher language");
			string localeId = GetRegistryLanguageLocaleId();
			string localeInfo = GetLocaleInfo(localeId);
			if (localeInfo.Length > 0)
			{
				Settings settings = new Settings();
				settings.Language = localeInfo;
				log.Info("Language set to " + settings.Language);
				settings.Save();
			}

			return true;
		}
		
		/// <summary>
		/// Changes the language of the Launcher.
		/// </summary>
		/// <param name="language">The new language.</param>
		/// <returns>True if the change is successful, false otherwise.</returns>
		public bool SetLanguage(string language)
		{
            Settings settings = new Settings();
			string languageFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Languages.loc");
			bool success = Translator.Load(languageFile, language);
			if (success == true)
			{
				settings.Language = language;
				settings.Save();
			}
			else
			{
				ErrorMessage = "Fail to set language [" + language + "]";
				log.Error(ErrorMessage);
				//Fallback to english to prevent ui from crashing
				success = Translator.Load(languageFile, "English");
			}
            if( success == false )
            {
                ErrorMessage = "Fail to load configuration.\nPlease re-install the Launcher.";
                log.Error(ErrorMessage);
                return false;
            }

            return true;
		}
        #endregion

        #region private member
		/// <summary>
		/// Maps a decimal Windows locale id to the language name used by Translator, e.g. "1033"
		/// gives "English". Unknown or empty ids give "", which SetupLanguage treats as keeping the
		/// stored language.
		/// </summary>
		private string GetLocaleInfo(string localeId)
		{
			string ret = "";

			switch (localeId)
			{
				case "1036":
                    ret = "French";
					break;
				case "1033":
					ret = "English";
					break;
				case "1031":
					ret = "German";
					break;
				case "1045":
					ret = "Polish";
					break;
				case "1040":
					ret = "Italian";
					break;
				case "1034":
					ret = "Spanish";
					break;
				case "1049":
					ret = "Russian";
					break;
				case "1046":
					ret = "Portuguese_Brazil";
					break;
			}

			return ret;
		}

		/// <summary>
		/// Reads the language locale id of the Launcher from the current user's registry.
		/// </summary>
		/// <returns>The locale id, or an empty string if none is set.</returns>
		private string GetRegistryLanguageLocaleId()
		{
			log.Info("Getting registry language locale id");
			
			// APPLICATION/PATH names the subkey under SOFTWARE\Valdemex in both registry hives.
			string appPath = (string)ConfigFile.GetValue("APPLICATION", "PATH", "MMDoC-Launcher");

			using (RegistryKey key = Registry.CurrentUser.OpenSubKey( "SOFTWARE\\Valdemex\\" + appPath + "\\", false ))
			{
				if( key != null )
					return (string)key.GetValue("Language", "" );
			}

			return "";
		}
		private bool SetupWorkingDir()
		{
			log.Info("Setting up working directory");

			Settings settings = new Settings();

			// Check the .ini file to see if the user has enough space on his disk
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

			string spaceRequired = (string)ConfigFile.GetValue( "APPLICATION", "REQUIRED_SPACE", "0.3");
			double dSpaceRequired = 0.3;
			if( Double.TryParse( spaceRequired, out dSpaceRequired ) == false )
				dSpaceRequired = 0.3;

			string appPath = (string)ConfigFile.GetValue( "APPLICATION", "PATH", "MMDoC-Launcher");

			RegistryKey key = Registry.CurrentUser.OpenSubKey( "SOFTWARE\\Valdemex\\" + appPath + "\\", false );
            string defaultGameDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\GameData\\";
            WorkingDir = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location) + "\\PatchData\\";
            GameDir = defaultGameDir;
	        // A Patch_Dir under CurrentUser wins. Otherwise the LocalMachine value is used, and
	        // when that is missing or empty GameDir keeps the GameData default.
	        if (key != null && key.GetValue("Patch_Dir") != null)
	        {
	            GameDir = (string)key.GetValue("Patch_Dir", defaultGameDir);
	        }
            else
	        {
	            string patchDir = RegistryFallback("SOFTWARE\\Valdemex\\" + appPath + "\\", "Patch_Dir");
	            if (patchDir.Length > 0)
	                GameDir = patchDir;
	        }
	        if (key != null)
	            key.Close();

			log.Info("Creating new working directory  " + WorkingDir);
			
			return true;
		}

		/// <summary>
		/// Used in case there is no CurrentUser registry key to retrieve data from. This method will read the key from the LocalMachine 
		/// and save it in CurrentUser.
		/// </summary>
		/// <param name="keyPath">Path of the key</param>
		/// <param name="key">Key to read</param>
		/// <returns>Value of the key</returns>
		private string RegistryFallback(string keyPath, string key)
		{
			RegistryKey machineKey = Registry.LocalMachine.OpenSubKey(keyPath, false);
			if (machineKey != null)
			{
				string value = (string)machineKey.GetValue(key, "");

				// Copy the value from LocalMachine to CurrentUser
				RegistryKey userKey = Registry.CurrentUser.CreateSubKey(keyPath);
				userKey.SetValue(key, value);
				userKey.Close();
				machineKey.Close();
                return value;
			}
			return "";
		}

		

		#endregion

	}
}
