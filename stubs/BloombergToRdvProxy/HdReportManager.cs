// Stand-in for the publisher's report upload library (BloombergToRdvProxy), which can't be had here.
// Only the members the launcher calls: every interval, each report file of a folder is PUT to
// url/bucket/<file name> and deleted once it is sent; a failed file stays for the next round.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace BloombergToRdvProxy
{
    public class Settings
    {
        public readonly string Bucket;
        public readonly string Url;
        public readonly int Interval;
        public readonly string Directory;
        public readonly string Extension;

        // The API keys and the last two ints are taken as the launcher passes them and not used.
        public Settings(string apiKey, string apiKeyPrivate, string bucket, string url, int interval, string directory, string extension, int unused1, int unused2)
        {
            Bucket = bucket;
            Url = url;
            Interval = interval;
            Directory = directory;
            Extension = extension;
        }
    }

    public class HdReportManager
    {
        public static log4net.ILog Log = log4net.LogManager.GetLogger("Launcher");

        private readonly Settings settings;
        private Timer timer;

        public HdReportManager(Settings settings)
        {
            this.settings = settings;
        }

        public void Start()
        {
            // One shot, armed again after each round, so rounds never overlap.
            timer = new Timer(Upload, null, settings.Interval, Timeout.Infinite);
        }

        private void Upload(object state)
        {
            try
            {
                if (Directory.Exists(settings.Directory))
                {
                    foreach (string file in Directory.GetFiles(settings.Directory))
                    {
                        if (file.EndsWith(settings.Extension, StringComparison.OrdinalIgnoreCase))
                        {
                            Send(file);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to list the reports of " + settings.Directory, e);
            }

            timer.Change(settings.Interval, Timeout.Infinite);
        }

        private void Send(string file)
        {
            string target = settings.Url + "/" + settings.Bucket + "/" + Path.GetFileName(file);
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.UploadData(target, "PUT", File.ReadAllBytes(file));
                }
                File.Delete(file);
            }
            catch (Exception e)
            {
                Log.Error("Failed to upload " + file + " to " + target, e);
            }
        }
    }
}
