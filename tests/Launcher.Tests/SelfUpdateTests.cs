using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Valdemex.Launcher;
using Valdemex.Localization;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// The self-update runs against a server file in a temporary folder, named by file URL in the
    /// UpdateServerArgs.txt beside the launcher; the shipped client.wyc holds version 1.0.0.0.
    /// </summary>
    public class SelfUpdateTests : IDisposable
    {
        private static readonly string ArgsFile = Path.Combine(ConfigTests.Dir, "UpdateServerArgs.txt");
        private readonly string shippedArgs = File.ReadAllText(ArgsFile);
        private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public SelfUpdateTests()
        {
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            File.WriteAllText(ArgsFile, shippedArgs);
            Directory.Delete(temp, true);
        }

        /// <summary>
        /// Points UpdateServerArgs.txt at a server file naming version, with a small zip package.
        /// </summary>
        private void Serve(string version)
        {
            string package = Path.Combine(temp, "update.zip");
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("Valdemex.Launcher.txt").Open()))
            {
                writer.Write(new string('x', 100000));
            }
            string server = Path.Combine(temp, "update.txt");
            File.WriteAllText(server, version + "\n" + new Uri(package).AbsoluteUri + "\n");
            File.WriteAllText(ArgsFile, "-server=" + new Uri(server).AbsoluteUri + "\n");
        }

        private class FormRun
        {
            public bool ClosedByItself;
            public bool ForceQuit;
            public string ErrorText;
        }

        /// <summary>
        /// Runs the form as the start does. It is closed here once its Close button shows, or
        /// after 20 seconds.
        /// </summary>
        private static FormRun RunForm()
        {
            FormRun run = new FormRun();
            Thread thread = new Thread(() =>
            {
                AutoUpdater form = new AutoUpdater();
                Control button = (Control)typeof(AutoUpdater).GetField("buttonClose", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                Control label = (Control)typeof(AutoUpdater).GetField("updateStatus", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                DateTime end = DateTime.Now.AddSeconds(20);
                bool closedHere = false;
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    if (button.Visible || DateTime.Now > end)
                    {
                        run.ErrorText = button.Visible ? label.Text : null;
                        closedHere = true;
                        timer.Stop();
                        form.Close();
                    }
                };
                form.Shown += (s, e) => timer.Start();
                Application.Run(form);
                timer.Dispose();
                run.ClosedByItself = !closedHere;
                run.ForceQuit = form.ForceQuit;
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return run;
        }

        [Fact]
        public void UpToDateClosesAndGoesOn()
        {
            Serve("1.0.0.0");
            FormRun run = RunForm();
            Assert.True(run.ClosedByItself);
            Assert.False(run.ForceQuit);
        }

        [Fact]
        public void NewerVersionIsInstalledAndQuits()
        {
            Serve("1.0.1.0");
            FormRun run = RunForm();
            Assert.True(run.ClosedByItself);
            Assert.True(run.ForceQuit);
        }

        [Fact]
        public void UnreachableServerShowsTheError()
        {
            File.WriteAllText(ArgsFile, "-server=" + new Uri(Path.Combine(temp, "none.txt")).AbsoluteUri + "\n");
            FormRun run = RunForm();
            Assert.False(run.ClosedByItself);
            Assert.Contains("none.txt", run.ErrorText);
            Assert.False(run.ForceQuit);
        }

        [Fact]
        public void WrapperReportsEachStepOfAnUpdate()
        {
            Assert.True(Translator.Load(ConfigTests.LanguageFile, "English"));
            Serve("2.0.0.0");
            AutomaticUpdaterWrapper wrapper = new AutomaticUpdaterWrapper();
            List<AutomaticUpdaterWrapper.UpdateState> states = new List<AutomaticUpdaterWrapper.UpdateState>();
            List<int> progress = new List<int>();
            ManualResetEvent end = new ManualResetEvent(false);
            wrapper.ChangeState += (state, message) =>
            {
                states.Add(state);
                if (state == AutomaticUpdaterWrapper.UpdateState.NeedRestart || state == AutomaticUpdaterWrapper.UpdateState.DoneError)
                {
                    end.Set();
                }
            };
            wrapper.DownloadProgress += progress.Add;

            wrapper.Init();

            Assert.True(end.WaitOne(20000));
            Assert.Equal(new[]
            {
                AutomaticUpdaterWrapper.UpdateState.Checking,
                AutomaticUpdaterWrapper.UpdateState.UpdateAvailable,
                AutomaticUpdaterWrapper.UpdateState.Downloading,
                AutomaticUpdaterWrapper.UpdateState.Extracting,
                AutomaticUpdaterWrapper.UpdateState.Installing,
                AutomaticUpdaterWrapper.UpdateState.NeedRestart,
            }, states.ToArray());
            Assert.Equal(100, progress[progress.Count - 1]);
            Assert.Equal(Translator.GetText(StringId.LAUNCHER_AUTOUPDATE_NEEDRESTART), wrapper.StatusMessage);
        }

        [Fact]
        public void WrapperReportsACancelAndAnAbortedClose()
        {
            Serve("1.0.0.0");
            AutomaticUpdaterWrapper wrapper = new AutomaticUpdaterWrapper();
            List<AutomaticUpdaterWrapper.ErrorState> errors = new List<AutomaticUpdaterWrapper.ErrorState>();
            wrapper.Error += (state, title, message) => errors.Add(state);
            wrapper.Init();

            // The backend raises these two as plain EventHandler events, with plain event args.
            object backend = typeof(AutomaticUpdaterWrapper).GetField("auBackend", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wrapper);
            foreach (string name in new[] { "Cancelled", "ClosingAborted" })
            {
                ((EventHandler)backend.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(backend))(backend, EventArgs.Empty);
            }

            Assert.Equal(new[] { AutomaticUpdaterWrapper.ErrorState.Cancelled, AutomaticUpdaterWrapper.ErrorState.ClosingAborted }, errors.ToArray());
        }

        [Fact]
        public void WrapperWithoutArgsFileFailsToInit()
        {
            File.Delete(ArgsFile);
            AutomaticUpdaterWrapper wrapper = new AutomaticUpdaterWrapper();
            AutomaticUpdaterWrapper.ErrorState? error = null;
            wrapper.Error += (state, title, message) => error = state;

            wrapper.Init();

            Assert.Equal(AutomaticUpdaterWrapper.ErrorState.InitFailed, error);
        }
    }
}
