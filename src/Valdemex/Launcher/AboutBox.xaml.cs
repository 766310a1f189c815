using System;
using System.Reflection;
using System.Windows;
using Valdemex.Localization;

namespace Valdemex.Launcher {
    public partial class AboutBox : Window {
        public AboutBox() {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            string title = Translator.GetText(StringId.LAUNCHER_LAUNCHER_TITLE);
            Title = title;
            LabelProduct.Content = title;
            LabelVersion.Content = String.Format("Version {0}", Assembly.GetExecutingAssembly().GetName().Version);
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
} // NS Valdemex.Launcher
