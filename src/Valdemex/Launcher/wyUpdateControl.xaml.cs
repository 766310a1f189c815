/*
 * Runs the automatic updater inside a WPF user control and reports its progress both on screen and
 * to subscribers of UpdateDone. The constructor attaches handlers to the wrapper's state,
 * progress, error and done events, then starts it with Init. Each handler records an UpdateState
 * on the control and queues any change to controls through the dispatcher. Status messages pile up
 * in one growing text. UpdateDone carries CurrentState as read when the queued call runs, and it
 * fires on done, on a restart request, and when the user releases the continue button, which only
 * the error handler reveals.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Valdemex.Utils;
using log4net;
using System.Windows.Threading;
using wyUpdate.Common;
using Valdemex.Update;
using Valdemex.Localization;

namespace Valdemex.Launcher
{
    /// <summary>
    /// Logique d'interaction pour wyUpdateControl.xaml
    /// </summary>
    public partial class wyUpdateControl : UserControl
    {
        /// <summary>
        /// Source of every update event this control handles; it is created and subscribed in the
        /// constructor.
        /// </summary>
        AutomaticUpdaterWrapper autoUpdate;
        /// <summary>
        /// Log text that SetAutoUpdateText extends: each call adds a line break and then the text,
        /// so after "A" and "B" it holds "\nA\nB", with a leading break.
        /// </summary>
        String AutoUpdateMessage;

        const string CONTINUE_BUTTON_UP_RESOURCE = "btn_menu_blue_up.png";
        const string CONTINUE_BUTTON_OVER_RESOURCE = "btn_menu_blue_upOver.png";
        const string CONTINUE_BUTTON_DOWN_RESOURCE = "btn_menu_blue_selected.png";

        /// <summary>
        /// States sent to UpdateDone subscribers, separate from the wrapper's own state enum.
        /// </summary>
        public enum UpdateState
        {
            Looking,
            InProgress,
            Done,
            NeedRestart,
            Error
        }


        public readonly ClientFile update = new ClientFile();
        /// <summary>
        /// Written by the updater handlers and read inside dispatcher callbacks, so subscribers see
        /// the value current when the queued call runs.
        /// </summary>
        private UpdateState CurrentState { get; set; }

        /// <summary>
        /// The accessors add and remove handlers without a lock, so subscriptions made at the same
        /// time from different threads are not lost.
        /// </summary>
        public event Action<UpdateState> UpdateDone
        {
            add
            {
                Action<UpdateState> current;
                Action<UpdateState> previous = this.updateDone;
                do
                {
                    current = previous;
                    // The combined delegate is stored only if the field still holds previous;
                    // otherwise the returned newer value becomes previous and the loop tries
                    // again.
                    previous = System.Threading.Interlocked.CompareExchange(ref this.updateDone, (Action<UpdateState>)Delegate.Combine(current, value), previous);
                }
                while ((Object)previous != (Object)current);
            }
            remove
            {
                Action<UpdateState> current;
                Action<UpdateState> previous = this.updateDone;
                do
                {
                    current = previous;
                    previous = System.Threading.Interlocked.CompareExchange(ref this.updateDone, (Action<UpdateState>)Delegate.Remove(current, value), previous);
                }
                while ((Object)previous != (Object)current);
            }
        }

        private Action<UpdateState> updateDone;

        public wyUpdateControl()
        {
            InitializeComponent();

            // Handlers are attached before Init, so events raised during or right after Init reach
            // them.
            autoUpdate = new AutomaticUpdaterWrapper();
            autoUpdate.ChangeState += new Action<AutomaticUpdaterWrapper.UpdateState, String>(autoUpdate_ChangeState);
            autoUpdate.Done += new EventHandler(autoUpdate_Done);
            autoUpdate.Error += new Action<AutomaticUpdaterWrapper.ErrorState, string, string>(autoUpdate_Error);
            autoUpdate.DownloadProgress += new Action<int>(autoUpdate_DownloadProgress);

            // The bar's range matches the progress percentage, where 100 means complete.
            progress_update.Minimum = 0;
            progress_update.Maximum = 100;

            CurrentState = UpdateState.Looking;

            // The info text becomes the first line of the log.
            SetAutoUpdateText(Translator.GetText(StringId.LAUNCHER_AUTOUPDATE_INFO));

            autoUpdate.Init();
        }

        void autoUpdate_DownloadProgress(int progress)
        {
            // Set here, in the order of the updater's events, so that a later error state is kept.
            // A report of 100 leaves the state as it is.
            if (progress != 100)
            {
                CurrentState = UpdateState.InProgress;
            }
            // Controls may only be touched, and read, on their own thread, so the change is queued
            // to the dispatcher. The first report below 100 shows the bar; every report moves it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (progress_update.Visibility != System.Windows.Visibility.Visible && progress != 100)
                {
                    progress_update.Visibility = System.Windows.Visibility.Visible;
                }
                progress_update.Value = progress;
            }));
        }

        /// <summary>
        /// The title is added to the log and the state becomes Error, but subscribers are not told
        /// here; the continue button is shown, and releasing it sends Error.
        /// </summary>
        void autoUpdate_Error(AutomaticUpdaterWrapper.ErrorState error, String title, String message)
        {
            SetAutoUpdateText(title);
            CurrentState = UpdateState.Error;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                ButtonGrid_Continue.Visibility = System.Windows.Visibility.Visible;
            }));
        }

        /// <summary>
        /// Completion is passed on to subscribers at once.
        /// </summary>
        void autoUpdate_Done(object sender, EventArgs e)
        {
            CurrentState = UpdateState.Done;
            SendUpdateStatusMessage();
        }

        /// <summary>
        /// Most wrapper states only add their message to the log. NeedRestart also sets the
        /// control's state and notifies subscribers, while DoneSuccess and DoneError change
        /// nothing.
        /// </summary>
        void autoUpdate_ChangeState(AutomaticUpdaterWrapper.UpdateState state, String msg)
        {
            switch (state)
            {
                case AutomaticUpdaterWrapper.UpdateState.Checking:
                    SetAutoUpdateText(msg);
                    break;

                case AutomaticUpdaterWrapper.UpdateState.Downloading:
                    SetAutoUpdateText(msg);
                    break;

                case AutomaticUpdaterWrapper.UpdateState.Installing:
                    SetAutoUpdateText(msg);
                    break;

                case AutomaticUpdaterWrapper.UpdateState.Extracting:
                    SetAutoUpdateText(msg);
                    break;

                case AutomaticUpdaterWrapper.UpdateState.UpdateAvailable:
                    SetAutoUpdateText(msg);
                    break;

                case AutomaticUpdaterWrapper.UpdateState.ReadyToInstall:
                    SetAutoUpdateText(msg);
                    break;

                case AutomaticUpdaterWrapper.UpdateState.UptoDate:
                    SetAutoUpdateText(msg);
                    break;

                case AutomaticUpdaterWrapper.UpdateState.NeedRestart:
                    CurrentState = UpdateState.NeedRestart;
                    SetAutoUpdateText(msg);
                    SendUpdateStatusMessage();
                    break;

                case AutomaticUpdaterWrapper.UpdateState.DoneSuccess:
                    break;

                case AutomaticUpdaterWrapper.UpdateState.DoneError:
                    break;
            }
        }

        void SetAutoUpdateText(String newText)
        {
            AutoUpdateMessage += "\n";
            AutoUpdateMessage += newText;
            // The callback reads the field when it runs, so several queued calls may all show the
            // latest full text; the final display is the same.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                textblock_updateInfo.Text = AutoUpdateMessage;
            }));
        }

        private void SendUpdateStatusMessage()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A local copy keeps the call valid if the last subscriber is removed between the
                // null check and the call.
                var handler = updateDone;
                if (handler != null)
                {
                    handler(CurrentState);
                }
            }));
        }

        /// <summary>
        /// Builds a pack URI into the application's Resources folder and converts it, creating a
        /// new ImageSource on every call.
        /// </summary>
        private static ImageSource LoadResource( String image )
        {
            ImageSourceConverter imageConverter = new ImageSourceConverter();
            string path = "pack://application:,,,/Resources/" + image;
            return (ImageSource)imageConverter.ConvertFromString(path);
        }

        /// <summary>
        /// The mouse handlers swap the button image among the pressed, hover and normal pictures.
        /// </summary>
        private void ButtonGrid_Continue_MouseDown(object sender, MouseButtonEventArgs e)
        {
            buttonimg_continue.Source = LoadResource(CONTINUE_BUTTON_DOWN_RESOURCE);
        }

        private void ButtonGrid_Continue_MouseEnter(object sender, MouseEventArgs e)
        {
            buttonimg_continue.Source = LoadResource(CONTINUE_BUTTON_OVER_RESOURCE);
        }

        private void ButtonGrid_Continue_MouseLeave(object sender, MouseEventArgs e)
        {
            buttonimg_continue.Source = LoadResource(CONTINUE_BUTTON_UP_RESOURCE);
        }

        /// <summary>
        /// Releasing the button restores the normal image and sends the current state, which is
        /// Error when the button was shown by the error handler.
        /// </summary>
        private void ButtonGrid_Continue_MouseUp(object sender, MouseButtonEventArgs e)
        {
            buttonimg_continue.Source = LoadResource(CONTINUE_BUTTON_UP_RESOURCE);
            SendUpdateStatusMessage();
        }
    }
}
