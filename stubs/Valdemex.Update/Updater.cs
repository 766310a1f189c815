// Stand-in for the publisher's torrent game updater, which can't be had here. Patches come over plain
// http (or file) from the first CDN URL, with no peers, trackers, UPnP or LPD. Only the members the
// launcher calls. The version file holds: line 1 the latest version name, line 2 the game's argument
// format ({0} is the language), then one patch zip name a line. A patch zip already saved in the
// download folder is not downloaded again (unless recovering); every patch is applied on each start.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;

namespace Valdemex.Update
{
    public class Updater
    {
        public event EventHandler<StateChangeCallbackArgs> OnStateChange;
        public event EventHandler<DownloadStartedCallbackArgs> OnDownloadStarted;
        public event EventHandler<MessageCallbackArgs> OnMessage;
        public event EventHandler<DownloadProgressCallbackArgs> OnDownloadProgress;
        public event EventHandler<PatchProgressCallbackArgs> OnPatchProgress;

        // Stored only: there are no peers for the web seed to stand in for.
        public double WebSeedActivationDelayInSeconds { get; set; }
        public int WebSeedActivationDownloadSpeedLessThan { get; set; }
        public string[] IgnoreFolders { get; set; } = new string[0];

        public UpdaterState State { get; private set; }
        public string LatestVersionName { get; private set; } = "";
        public string ExeArguments { get; private set; } = "";
        public int TotalDownloadProgress { get; private set; }
        public int TotalPatchProgress { get; private set; }
        public int NumAppliedPatches { get; private set; }
        public int TotalPatches { get; private set; }
        public long TotalDownloadSize { get; private set; }
        public long AmountDownloaded { get; private set; }
        public int TotalDownloadSpeed { get; private set; }
        public int TotalUploadSpeed { get { return 0; } }
        public bool IsLocalPeerFunctional { get { return false; } }

        private string versionUrl;
        private volatile int maxDownloadSpeed;
        private volatile bool stopping;
        private Thread thread;

        // The port is not used: nothing listens for peers.
        public Updater(int port)
        {
        }

        public void Start(string versionTarget, string versionUrl, string cdnUrls, string downloadDir, string patchDir, bool recover)
        {
            this.versionUrl = versionUrl;
            string cdnUrl = cdnUrls.Split(';')[0].Trim();
            thread = new Thread(() => Run(cdnUrl, downloadDir, patchDir, recover));
            thread.IsBackground = true;
            thread.Start();
        }

        // No event is raised after this. Waits a second at most for the thread, and not at all on
        // the updater's own thread (when called from one of its events).
        public void Stop()
        {
            stopping = true;
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(1000);
            }
        }

        // False when the version file can't be read.
        public bool IsNewVersionAvailable()
        {
            try
            {
                return ReadVersionFile()[0] != LatestVersionName;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Bytes per second, 0 for no limit.
        public void SetTorrentMaxDownloadSpeed(int bytesPerSecond)
        {
            maxDownloadSpeed = bytesPerSecond;
        }

        public void SetTorrentMaxUploadSpeed(int bytesPerSecond)
        {
        }

        private void Run(string cdnUrl, string downloadDir, string patchDir, bool recover)
        {
            SetState(UpdaterState.Checking);
            string[] lines;
            try
            {
                lines = ReadVersionFile();
            }
            catch (Exception e)
            {
                Fail(ErrorReason.PatchFailed, "Failed to read version file " + versionUrl + ": " + e.Message);
                return;
            }
            LatestVersionName = lines[0];
            ExeArguments = lines.Length > 1 ? lines[1] : "";
            List<string> patches = lines.Skip(2).Where(l => l.Length > 0).ToList();
            TotalPatches = patches.Count;
            Info("Latest version " + LatestVersionName + ", " + TotalPatches + " patches");

            List<string> missing = patches.Where(p => recover || !File.Exists(Path.Combine(downloadDir, p))).ToList();
            if (missing.Count > 0)
            {
                SetState(UpdaterState.Downloading);
                Raise(OnDownloadStarted, new DownloadStartedCallbackArgs());
                for (int i = 0; i < missing.Count; i++)
                {
                    if (!Download(cdnUrl, missing[i], Path.Combine(downloadDir, missing[i]), i, missing.Count))
                    {
                        return;
                    }
                }
                TotalDownloadSpeed = 0;
            }
            TotalDownloadProgress = 100;

            SetState(UpdaterState.Patching);
            for (int i = 0; i < patches.Count; i++)
            {
                if (!Apply(Path.Combine(downloadDir, patches[i]), patches[i], patchDir, i))
                {
                    return;
                }
                NumAppliedPatches++;
            }
            TotalPatchProgress = 100;
            SetState(UpdaterState.UpToDate);
        }

        private string[] ReadVersionFile()
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(versionUrl).Split('\n').Select(l => l.Trim()).ToArray();
            }
        }

        private bool Download(string cdnUrl, string name, string file, int index, int count)
        {
            string url = cdnUrl + name;
            string part = file + ".part";
            PeerInfo peer = new PeerInfo { Type = "WebSeed", PieceIndex = index, Host = new Uri(url).Host };
            Info("Downloading " + url);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (WebResponse response = WebRequest.Create(url).GetResponse())
                using (Stream input = response.GetResponseStream())
                using (Stream output = File.Create(part))
                {
                    long length = response.ContentLength;
                    TotalDownloadSize += Math.Max(length, 0);
                    long done = 0;
                    byte[] buffer = new byte[16384];
                    Stopwatch watch = Stopwatch.StartNew();
                    while (!stopping)
                    {
                        // Reads at most a second's worth under a cap, so each wait stays short.
                        int cap = maxDownloadSpeed;
                        long chunkStart = watch.ElapsedMilliseconds;
                        int n = input.Read(buffer, 0, cap > 0 ? Math.Min(buffer.Length, cap) : buffer.Length);
                        if (n == 0)
                        {
                            break;
                        }
                        output.Write(buffer, 0, n);
                        done += n;
                        AmountDownloaded += n;
                        if (cap > 0)
                        {
                            Thread.Sleep((int)Math.Max(0, n * 1000L / cap - (watch.ElapsedMilliseconds - chunkStart)));
                        }
                        TotalDownloadSpeed = peer.DownloadSpeed = (int)(done / Math.Max(watch.Elapsed.TotalSeconds, 0.001));
                        int progress = length > 0 ? (int)(done * 100 / length) : 0;
                        TotalDownloadProgress = (index * 100 + progress) / count;
                        Raise(OnDownloadProgress, new DownloadProgressCallbackArgs { Progress = progress, TotalProgress = TotalDownloadProgress, VersionName = Path.GetFileNameWithoutExtension(name), Message = name, SourcePeer = peer });
                    }
                }
                if (stopping)
                {
                    return false;
                }
                File.Delete(file);
                File.Move(part, file);
                return true;
            }
            catch (Exception e)
            {
                Fail(ErrorReason.PatchFailed, "Failed to download " + url + ": " + e.Message);
                return false;
            }
        }

        private bool Apply(string zipFile, string name, string patchDir, int index)
        {
            string version = Path.GetFileNameWithoutExtension(name);
            Raise(OnPatchProgress, new PatchProgressCallbackArgs { State = PatcherState.Decompressing, TotalProgress = TotalPatchProgress, VersionName = version, Message = name });
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(zipFile))
                {
                    List<ZipArchiveEntry> entries = zip.Entries.Where(e => e.Name.Length > 0).ToList();
                    for (int i = 0; i < entries.Count && !stopping; i++)
                    {
                        string target = Path.GetFullPath(Path.Combine(patchDir, entries[i].FullName));
                        int progress = (i + 1) * 100 / entries.Count;
                        TotalPatchProgress = (index * 100 + progress) / TotalPatches;
                        Raise(OnPatchProgress, new PatchProgressCallbackArgs { State = PatcherState.Patching, Progress = progress, TotalProgress = TotalPatchProgress, VersionName = version, Message = entries[i].FullName });
                        if (IgnoreFolders.Any(f => IsUnder(target, f)))
                        {
                            Info("Skipped " + target + " (ignored folder)");
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entries[i].ExtractToFile(target, true);
                    }
                }
            }
            catch (InvalidDataException e)
            {
                Fail(ErrorReason.DecompressFailed, "Failed to decompress " + zipFile + ": " + e.Message);
                return false;
            }
            catch (Exception e)
            {
                Fail(ErrorReason.ApplyFailed, "Failed to apply " + zipFile + ": " + e.Message);
                return false;
            }
            Info("Applied " + name);
            return !stopping;
        }

        private static bool IsUnder(string path, string folder)
        {
            string prefix = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private void SetState(UpdaterState state)
        {
            State = state;
            Raise(OnStateChange, new StateChangeCallbackArgs { Updater = this });
        }

        private void Info(string message)
        {
            Raise(OnMessage, new MessageCallbackArgs { Type = MessageType.Info, Message = message });
        }

        private void Fail(ErrorReason reason, string message)
        {
            Raise(OnMessage, new MessageCallbackArgs { Type = MessageType.Error, Message = message, Error = new UpdateError { Reason = reason, Message = message } });
            SetState(UpdaterState.HasErrors);
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null && !stopping)
            {
                handler(this, args);
            }
        }
    }
}
