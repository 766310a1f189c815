/*
 * Gives script in a hosted web page a COM-visible object whose OnEvent call turns named page
 * events into MainWindow actions. The value argument is used only for the language and URL
 * requests, and unknown names are ignored.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows;
using Valdemex.Utils;

namespace Valdemex.Launcher
{
    [ComVisible(true)]
    public class WebScriptInterface
    {
        private MainWindow main;
        
        public WebScriptInterface(MainWindow main)
        {
            this.main = main;
        }

        /// <summary>
        /// Names are compared exactly and case-sensitively with ==.
        /// </summary>
        public void OnEvent(string name, string value)
        {
            if (name == "startgame_button")
            {
                main.StartGame();
            }
            else if (name == "aboutgro_menu")
            {
                main.AboutGRO();
            }
            else if (name == "diagnostic_menu")
            {
                main.RunDiagnostic(true);
            }
            else if (name == "set_language")
            {
                main.SetLanguage(value);
            }
            else if (name == "query_url")
            {
                main.RetrieveUrlContent(value);
            }
        }
    }
}
