namespace Dalvonia.BackupManager {
    public class PendingViewItem {
        public string Path;
        public PendingReason pendingReason;

        public PendingViewItem(string path, PendingReason reason) {
            Path = path;
            pendingReason = reason;
        }
    }
}
