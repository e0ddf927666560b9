using System.Windows.Forms;

namespace Dalvonia
{
    // Issue 10 writes this window; here only what its caller uses: the failed restore-and-continue prompt, Retry or close.
    public class MigrationRestoreFail : Form
    {
        public enum ExitCode
        {
            Close,
            Retry
        }

        public delegate void ShowLogDelegate();
        public event ShowLogDelegate eventShowLog;

        public ExitCode Code = ExitCode.Close;
    }
}
