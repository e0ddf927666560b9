using System.Drawing;
using System.Windows.Forms;
using Dalvonia;

namespace QuavaNix
{
    // Asked when the server still holds an earlier cold-storage job: Yes aborts it and starts this one, No keeps it.
    public class AbortPreviousJobsNotification : Form
    {
        public AbortPreviousJobsNotification()
        {
            Text = GHelper.GetResourceString("APP_TITLE");
            ClientSize = new Size(420, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Text = GHelper.GetResourceString("IDS_ABORT_PREV_CS_JOBS_INFO"), Location = new Point(20, 20), Size = new Size(380, 50) });
            Controls.Add(new Button { Text = GHelper.GetResourceString("IDS_ABORT_JOBS"), DialogResult = DialogResult.Yes, Location = new Point(170, 80), Width = 140 });
            Controls.Add(new Button { Text = GHelper.GetResourceString("ID_CANCEL"), DialogResult = DialogResult.No, Location = new Point(320, 80) });
        }
    }
}
