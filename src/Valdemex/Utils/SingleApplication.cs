using System.Threading;

namespace Valdemex.Utils
{
    /// <summary>
    /// Keeps one launcher running at a time with a named mutex that the first instance holds for
    /// the rest of its life.
    /// </summary>
    public static class SingleApplication
    {
        private const string MutexName = "Valdemex.Launcher.SingleInstance";
        private static Mutex mutex;

        /// <summary>
        /// True for the first running instance, false when another instance holds the mutex.
        /// </summary>
        /// <param name="global">True to take the mutex for all sessions of the machine, false for
        /// the current session only.</param>
        public static bool Run(bool global)
        {
            lock (typeof(SingleApplication))
            {
                if (mutex == null)
                {
                    bool createdNew;
                    Mutex created = new Mutex(true, (global ? "Global\\" : "") + MutexName, out createdNew);
                    if (!createdNew)
                    {
                        created.Dispose();
                        return false;
                    }
                    mutex = created;
                }
                return true;
            }
        }
    }
}
