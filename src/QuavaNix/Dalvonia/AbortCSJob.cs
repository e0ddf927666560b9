using System;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    // The window shown while it aborts the worker's cold-storage job on the server (AbortJob) and closes.
    public class AbortCSJob : Form
    {
        private RestoreWorkers _worker;

        public bool IsHidden { get; set; }

        public AbortCSJob()
        {
            Text = GHelper.GetResourceString("APP_TITLE");
            ClientSize = new System.Drawing.Size(360, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Controls.Add(new Label { Text = GHelper.GetResourceString("IDS_ABORTING"), Location = new System.Drawing.Point(20, 30), AutoSize = true });
        }

        public void SetWorker(RestoreWorkers worker)
        {
            _worker = worker;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            AbortCSJobHandler handler = new AbortCSJobHandler();
            handler.SetSettings(Settings.GetInstance());
            handler.SetWorker(_worker);
            handler.eventAbortCSJobComplete += code => BeginInvoke(new Action(Close));
            handler.eventAbortCSJobError += code => BeginInvoke(new Action(Close));
            handler.OnlineHandlerErrorEvent += (code, msg) => BeginInvoke(new Action(Close));
            try
            {
                handler.vSendOnlineHandlerRequest(_worker.GetMachineInfo());
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Abort CS job failed", ex);
                Close();
            }
        }
    }
}
