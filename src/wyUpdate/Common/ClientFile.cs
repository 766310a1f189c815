using System.IO;

namespace wyUpdate.Common
{
    /// <summary>
    /// The launcher's client file (client.wyc), kept as plain text: its first line is the
    /// installed version.
    /// </summary>
    public class ClientFile
    {
        /// <summary>
        /// The installed version of the launcher, e.g. "1.0.0.0".
        /// </summary>
        public string InstalledVersion { get; set; }

        /// <summary>
        /// Reads the client file; a missing file throws.
        /// </summary>
        public void OpenClientFile(string path)
        {
            using (TextReader reader = File.OpenText(path))
            {
                InstalledVersion = reader.ReadLine();
            }
        }
    }
}
