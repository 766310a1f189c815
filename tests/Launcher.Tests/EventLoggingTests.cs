using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ionic.Zlib;
using Valdemex.Launcher;
using Xunit;

namespace Launcher.Tests
{
    public class EventLoggingTests
    {
        private static readonly string LogDir = Path.Combine(ConfigTests.Dir, "Logs");

        private static string[] Files(string prefix, EventLogging logging)
        {
            return Directory.GetFiles(LogDir, prefix + "_*" + logging.GeneratedGuid + "*");
        }

        private static string[] ReadWhenWritten(string path, int lines)
        {
            for (int i = 0; i < 50; i++)
            {
                string[] text = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
                if (text.Length >= lines)
                {
                    return text;
                }
                Thread.Sleep(100);
            }
            return File.ReadAllLines(path);
        }

        [Fact]
        public void NewDownloadHandsOnTheClosedProfile()
        {
            Directory.CreateDirectory(LogDir);
            EventLogging logging = new EventLogging(20);
            List<string> sent = new List<string>();
            ManualResetEvent ready = new ManualResetEvent(false);
            logging.ReadyToSend += file => { sent.Add(file); ready.Set(); };

            logging.NewDownload();
            logging.AddEvent("first");
            Thread.Sleep(2500);
            logging.NewDownload();
            logging.AddEvent("second");

            Assert.True(ready.WaitOne(5000));
            Assert.Equal(new[] { "first" }, File.ReadAllLines(sent.Single()));
            string next = Files("DownloadProfile", logging).Single(f => !sent[0].EndsWith(Path.GetFileName(f)));
            Assert.Equal(new[] { "second" }, ReadWhenWritten(next, 1));
        }

        [Fact]
        public void ProfileClosesAtItsLimit()
        {
            Directory.CreateDirectory(LogDir);
            EventLogging logging = new EventLogging(2);
            List<string> sent = new List<string>();
            logging.ReadyToSend += sent.Add;

            logging.NewDownload();
            logging.AddEvent("one");
            logging.AddEvent("two");
            logging.AddEvent("");
            logging.AddEvent("three");

            string events = Files("Events", logging).FirstOrDefault();
            for (int i = 0; i < 50 && events == null; i++, Thread.Sleep(100))
            {
                events = Files("Events", logging).FirstOrDefault();
            }
            Assert.Equal(new[] { "one", "two", "three" }, ReadWhenWritten(events, 3));
            Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(sent.Single()));
        }

        [Fact]
        public void Adler32GivesOneChecksumWholeOrInParts()
        {
            byte[] data = Enumerable.Range(0, 6000).Select(i => (byte)(i * 7 + 3)).ToArray();

            Assert.Equal(1u, Adler.Adler32(5, null, 0, 0));
            uint whole = Adler.Adler32(Adler.Adler32(0, null, 0, 0), data, 0, data.Length);
            uint parts = Adler.Adler32(Adler.Adler32(1, data, 0, 3000), data, 3000, 3000);
            Assert.Equal(0x26a8ac6eu, whole);
            Assert.Equal(whole, parts);
        }
    }
}
