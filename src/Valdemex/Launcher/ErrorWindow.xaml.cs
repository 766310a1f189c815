using System.Windows;

namespace Valdemex.Launcher {
    public partial class ErrorWindow : Window {
        /// <summary>
        /// True when the first button (yesText) closed the window; false for the second one or
        /// when the window is closed any other way.
        /// </summary>
        public bool Retry { get; private set; }

        public ErrorWindow(string prompt, string yesText, string noText) {
            InitializeComponent();
            TextPrompt.Text = prompt;
            ButtonYes.Content = yesText;
            ButtonNo.Content = noText;
        }

        private void ButtonYes_Click(object sender, RoutedEventArgs e) {
            Retry = true;
            Close();
        }

        private void ButtonNo_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
} // NS Valdemex.Launcher
