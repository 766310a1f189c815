// Stand-in for the callback and enum types of the publisher's torrent game updater (see Updater.cs).
// Only the members the launcher reads.
namespace Valdemex.Update
{
    public enum UpdaterState { Idle, Checking, Downloading, Patching, UpToDate, HasErrors }
    public enum PatcherState { Idle, Decompressing, Patching }
    public enum MessageType { Info, Warning, Error }
    public enum ErrorReason { DeleteFailed, InsufficientDiskSpace, PatchFailed, DecompressFailed, ApplyFailed }

    public class UpdateError
    {
        public ErrorReason Reason { get; set; }
        public string Message { get; set; }
    }

    // Where a piece came from: here always the web seed (the CDN), never a peer.
    public class PeerInfo
    {
        public string Type { get; set; }
        public int PieceIndex { get; set; }
        public int DownloadSpeed { get; set; }
        public int UploadSpeed { get; set; }
        public string Host { get; set; }
    }

    public class StateChangeCallbackArgs
    {
        public Updater Updater { get; set; }
    }

    public class DownloadStartedCallbackArgs
    {
    }

    public class MessageCallbackArgs
    {
        public MessageType Type { get; set; }
        public string Message { get; set; }
        public UpdateError Error { get; set; }
    }

    public class DownloadProgressCallbackArgs
    {
        public int Progress { get; set; }
        public int TotalProgress { get; set; }
        public string VersionName { get; set; }
        public string Message { get; set; }
        public PeerInfo SourcePeer { get; set; }
    }

    public class PatchProgressCallbackArgs
    {
        public PatcherState State { get; set; }
        public int Progress { get; set; }
        public int TotalProgress { get; set; }
        public string VersionName { get; set; }
        public string Message { get; set; }
    }
}
