using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dalvonia
{
    // The failed restore-and-continue prompt: Retry (back to the browse page), View log (eventShowLog) or Close.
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

        private readonly Button btnRetry = new Button(), btnClose = new Button();
        private readonly LinkLabel lnkShowLog = new LinkLabel();

        public MigrationRestoreFail()
        {
            Text = GHelper.GetResourceString("APP_TITLE");
            ClientSize = new Size(420, 140);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Controls.Add(new Label { Text = GHelper.GetResourceString("IDS_MIG_RESTORE_FAIL"), Location = new Point(20, 20), Size = new Size(380, 40) });
            lnkShowLog.Text = GHelper.GetResourceString("VIEW_LOG");
            lnkShowLog.Location = new Point(20, 65);
            lnkShowLog.LinkClicked += (s, e) => { if (eventShowLog != null) eventShowLog(); };
            btnRetry.Text = GHelper.GetResourceString("IDS_RETRY");
            btnRetry.Location = new Point(220, 100);
            btnRetry.Click += (s, e) => { Code = ExitCode.Retry; Close(); };
            btnClose.Text = GHelper.GetResourceString("ID_OK");
            btnClose.Location = new Point(320, 100);
            btnClose.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { lnkShowLog, btnRetry, btnClose });
        }
    }
}
