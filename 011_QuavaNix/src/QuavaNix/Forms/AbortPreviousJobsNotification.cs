using System.Windows.Forms;

namespace QuavaNix
{
    // Issue 10 writes this window; here only what its caller uses: the question whether to abort the earlier cold-storage jobs (Yes forces).
    public class AbortPreviousJobsNotification : Form
    {
    }
}
