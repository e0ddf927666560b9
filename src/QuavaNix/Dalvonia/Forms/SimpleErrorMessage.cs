/*
 * Shows an error dialog whose text, warning image, link and buttons are chosen by an error kind.
 * The constructor calls InitializeComponent, replaces fonts and then runs InitForm. InitForm fills
 * the single content panel from resource strings and sizes the form through FitPanelToView. For
 * user-specified errors, the Load, Shown, Activated and VisibleChanged handlers all call
 * UpdateData. UpdateData rereads the values stored by SetData and re-runs FixDimensions, so
 * SetData after construction shows up on the next of those events. Buttons either set a
 * DialogResult and close, or in NonBlock mode raise an event when one is subscribed. The link
 * opens a link id or launches an external authentication app.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Dalvonia.Forms;

namespace Dalvonia.Forms
{
    public partial class SimpleErrorMessage : Form
    {
        /// <summary>
        /// Selects which resource texts and link the dialog uses. NoErrSpecified has no case in
        /// InitForm, so _currentPanel stays null, FitPanelToView returns early and the content
        /// panel stays hidden.
        /// </summary>
        public enum SimpleError
        {
            NoErrSpecified,
            ErrorSubscription,
            ErrorGoPremium,
            ErrorServerAuthentication,
            ConnectionError,
            FrameworkError,
            UserSpecifiedError
        };

        /// <summary>
        /// Blocking mode always sets a DialogResult and closes. NonBlock mode passes clicks to
        /// RetryEvent, CancelEvent or OkEvent when a handler is attached, and otherwise falls back
        /// to closing.
        /// </summary>
        public enum BlockMode
        {
            Blocking,
            NonBlock
        };

        /// <summary>
        /// Decides which of the two button panels is visible and whose width FixDimensions
        /// reserves.
        /// </summary>
        public enum MessageButtons
        {
            ButtonsOk,
            ButtonsRetryCancel
        };

        /// <summary>
        /// Target client size in pixels applied by FitPanelToView; InitForm overwrites both before
        /// they are used.
        /// </summary>
        private int _FormWidth = 400;
        private int _FormHeight = 200;
        /// <summary>
        /// Message for UserSpecifiedError, set by the constructor or SetData; an empty value makes
        /// the label fall back to a resource string.
        /// </summary>
        private string _GeneralData = String.Empty;
        private string _LinkText = String.Empty;
        /// <summary>
        /// Link id used only for UserSpecifiedError; while it equals the unspecified constant,
        /// UpdateData hides the link and a click opens id 334.
        /// </summary>
        private int _linkID = LinkBuilder.LINK_DALVONIA2_UNSPECIFIED;

        /// <summary>
        /// Panel stretched over the client area; every handled error kind sets it to
        /// pnlSubscriptionError.
        /// </summary>
        private Panel _currentPanel;
        private SimpleError _thisError;

        private JalteTra.Logger _logger = null;
        private BlockMode _blockMode = BlockMode.Blocking;
        private MessageButtons _buttons = MessageButtons.ButtonsOk;

        /// <summary>
        /// Last launched authentication process, kept so a second launch is refused while it is
        /// still running.
        /// </summary>
        private Process ProcServerError;

        /// <summary>
        /// Filled from the constructor's data only for ErrorServerAuthentication and formatted into
        /// that message.
        /// </summary>
        public string ServerUserName { get; set; }

        /// <summary>
        /// Raised only in NonBlock mode; when a handler is attached the form does not close itself,
        /// so closing is left to the subscriber.
        /// </summary>
        public delegate void Delegate();
        public event Delegate RetryEvent;
        public event Delegate CancelEvent;
        public event Delegate OkEvent;

        /// <summary>
        /// The data argument is stored only for ErrorServerAuthentication (as the user name) and
        /// UserSpecifiedError (as the message); other kinds ignore it. The fields are assigned
        /// before InitForm because InitForm reads them.
        /// </summary>
        public SimpleErrorMessage(SimpleError error, string data, BlockMode bmode = BlockMode.Blocking, MessageButtons buttons = MessageButtons.ButtonsOk, JalteTra.Logger log = null)
        {
            InitializeComponent();
            // Runs before InitForm so the auto-sized label already uses the runtime font when
            // InitForm reads its width.
            InitFormFonts();

            Text = GHelper.GetResourceString("APP_TITLE");
            this.Icon = ((Icon)GHelper.GetResourceObject("CLOUD_MAIN"));

            // Kept hidden until FitPanelToView makes the chosen panel visible.
            pnlSubscriptionError.Visible = false;

            this._thisError = error;
            _logger = log;
            _blockMode = bmode;
            _buttons = buttons;

            switch (_thisError)
            {
                case SimpleError.ErrorServerAuthentication:
                    ServerUserName = data;
                    break;
                case SimpleError.UserSpecifiedError:
                    _GeneralData = data;
                    break;
            }

            InitForm(_thisError);
        }

        /// <summary>
        /// Returns the user-specified message; for other error kinds the field is never assigned
        /// and stays empty.
        /// </summary>
        public string GetLastData()
        {
            return _GeneralData;
        }
        /// <summary>
        /// Ignored unless the dialog was built for UserSpecifiedError. It only stores the values;
        /// the label and link change when UpdateData next runs.
        /// </summary>
        public void SetData(string data, int linkID = -1, string linkText = "")
        {
            if (_thisError == SimpleError.UserSpecifiedError)
            {
                _GeneralData = data;
                _linkID = linkID;
                _LinkText = linkText;
            }
        }
        /// <summary>
        /// Fits the layout to the current content. The panel gets the wider of icon plus label or
        /// the link, plus 40 px, but at least the active button panel's width plus 40. The form is
        /// then resized so its client width equals that panel width, and it is recentred on its old
        /// position.
        /// </summary>
        public void FixDimensions()
        {
            int oldFormWidth = this.Width;

            int textWidth = this.lblSubscribeInfo.Width + this.ImgWarningSubscription.Width;
            int linkWidth = lnkSubscribe.Visible ? this.lnkSubscribe.Width : 0;
            // Example: label 400 and icon 60 give 460; a visible link of 150 is narrower, so the
            // panel becomes 500. An Ok panel of 200 needs only 240, so 500 stays.
            int panelWidth = (textWidth > linkWidth ? textWidth : linkWidth) + 40;

            int buttonsPanelWidth = this.pnlRetryCancel.Width;
            switch (this._buttons)
            {
                case MessageButtons.ButtonsOk:
                    buttonsPanelWidth = this.pnlOk.Width;
                    break;
                case MessageButtons.ButtonsRetryCancel:
                    buttonsPanelWidth = this.pnlRetryCancel.Width;
                    break;
            }

            if (panelWidth < buttonsPanelWidth + 40)
                panelWidth = buttonsPanelWidth + 40;

            this._currentPanel.Width = panelWidth;

            // Non-client width: a form 516 wide with a 500-wide client area gives 16, so Width
            // becomes 16 plus the panel width.
            int curBorder = this.Width - this.ClientRectangle.Width;
            this.Width = curBorder + panelWidth;

            // The active button panel is centred on the content panel. It sits 20 px below the
            // link's bottom, or 15 px below the link's top when the link is hidden.
            switch (this._buttons)
            {
                case MessageButtons.ButtonsOk:
                    this.pnlOk.Left = this.pnlSubscriptionError.Width / 2 - this.pnlOk.Width / 2;
                    if (this.lnkSubscribe.Visible)
                        this.pnlOk.Top = this.lnkSubscribe.Bottom + 20;
                    else
                        this.pnlOk.Top = this.lnkSubscribe.Top + 15;
                    break;
                case MessageButtons.ButtonsRetryCancel:
                    this.pnlRetryCancel.Left = this.pnlSubscriptionError.Width / 2 - this.pnlRetryCancel.Width / 2;
                    if (this.lnkSubscribe.Visible)
                        this.pnlRetryCancel.Top = this.lnkSubscribe.Bottom + 20;
                    else
                        this.pnlRetryCancel.Top = this.lnkSubscribe.Top + 15;
                    break;
            }

            // Centres the label vertically on the icon. Icon 60 and label 48 give a top offset of
            // 6. Math.Abs makes a taller label shift down instead of up: a label 96 high gives an
            // offset of 18.
            this.lblSubscribeInfo.Top = this.ImgWarningSubscription.Top + Math.Abs(this.ImgWarningSubscription.Height / 2 - this.lblSubscribeInfo.Height / 2);
            if (this.lnkSubscribe.Visible)
                this.lnkSubscribe.Left = this.pnlSubscriptionError.Width / 2 - this.lnkSubscribe.Width / 2;

            // Moves the form by half the width change so its centre stays put: growing from 400 to
            // 500 moves Left back by 50. When the width did not change, nothing moves, so repeated
            // calls leave the position alone.
            int moveAmpunt = Math.Abs(oldFormWidth - this.Width);
            if (moveAmpunt > 0)
            {
                bool direction = false;
                if (this.Width > oldFormWidth)
                    direction = true;

                this.Left = direction ? this.Left - moveAmpunt / 2 : this.Left + moveAmpunt / 2;
            }
        }
        /// <summary>
        /// Sets the label, link text, image and current panel for the error kind, starting from a
        /// 625 by 190 client size. It then sets the button captions, shows one button panel and
        /// fits the form. User-specified errors with a message get a final FixDimensions pass.
        /// </summary>
        private void InitForm(SimpleError error)
        {
            _FormWidth = 625;
            _FormHeight = 190;

            switch (error)
            {
                case SimpleError.ErrorSubscription:
                    {
                        lblSubscribeInfo.Text = GHelper.GetResourceString("IDS_SUBSCRIBE_WARNING_INFO");
                        lnkSubscribe.Text = GHelper.GetResourceString("URL");
                        ImgWarningSubscription.BackgroundImage = ((Image)GHelper.GetResourceObject("WARNING"));
                        // Centres the link using its current auto-sized width for the new text.
                        lnkSubscribe.Left = pnlSubscriptionError.Width / 2 - lnkSubscribe.Width / 2;

                        _currentPanel = pnlSubscriptionError;
                    }
                    break;
                case SimpleError.ConnectionError:
                    {
                        lblSubscribeInfo.Text = GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION");
                        lnkSubscribe.Text = GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION");
                        ImgWarningSubscription.BackgroundImage = ((Image)GHelper.GetResourceObject("WARNING"));
                        lnkSubscribe.Left = pnlSubscriptionError.Width / 2 - lnkSubscribe.Width / 2;

                        _currentPanel = pnlSubscriptionError;
                    }
                    break;
                case SimpleError.UserSpecifiedError:
                    {
                        // With no message supplied, the label falls back to the connection-failure
                        // resource text.
                        if (String.IsNullOrEmpty(_GeneralData))
                        {
                            lblSubscribeInfo.Text = GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION");
                        }
                        else
                        {
                            lblSubscribeInfo.Text = _GeneralData;
                        }
                        lnkSubscribe.Text = GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION");
                        ImgWarningSubscription.BackgroundImage = ((Image)GHelper.GetResourceObject("WARNING"));
                        lnkSubscribe.Left = pnlSubscriptionError.Width / 2 - lnkSubscribe.Width / 2;

                        _currentPanel = pnlSubscriptionError;
                    }
                    break;
                // Same layout as the other kinds but with a taller 220 px client area.
                case SimpleError.FrameworkError:
                    {
                        _FormWidth = 625;
                        _FormHeight = 220;

                        lblSubscribeInfo.Text = GHelper.GetResourceString("IDS_FRAMEWROK_CONFIGURATION_ERROR");
                        lnkSubscribe.Text = GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION");
                        btnOk.Text = GHelper.GetResourceString("ID_OK");
                        ImgWarningSubscription.BackgroundImage = ((Image)GHelper.GetResourceObject("WARNING"));
                        lnkSubscribe.Left = pnlSubscriptionError.Width / 2 - lnkSubscribe.Width / 2;

                        _currentPanel = pnlSubscriptionError;
                    }
                    break;
                case SimpleError.ErrorGoPremium:
                    {
                        lblSubscribeInfo.Text = GHelper.GetResourceString("IDS_GO_PREMIUM_NOTIFICATION");
                        lnkSubscribe.Text = GHelper.GetResourceString("IDS_GO_PREMIUM");
                        ImgWarningSubscription.BackgroundImage = ((Image)GHelper.GetResourceObject("WARNING"));

                        // Panel width is icon, an 8 px gap and label, plus 15 px on each side,
                        // with icon and label centred as one group. Example: 60 + 8 + 518 = 586
                        // gives a panel of 616 and x = 308 - 293 = 15.
                        int textWidth = this.ImgWarningSubscription.Width + 8 + this.lblSubscribeInfo.Width;
                        this.pnlSubscriptionError.Width = textWidth + (15 * 2);
                        int x = this.pnlSubscriptionError.Width / 2 - textWidth / 2;

                        this.ImgWarningSubscription.Left = x;
                        this.lblSubscribeInfo.Left = this.ImgWarningSubscription.Right + 8;
                        lnkSubscribe.Left = this.pnlSubscriptionError.Width / 2 - lnkSubscribe.Width / 2;

                        // The form width follows the panel so FitPanelToView keeps this computed
                        // width.
                        _FormWidth = pnlSubscriptionError.Width;

                        _currentPanel = pnlSubscriptionError;
                    }
                    break;
                case SimpleError.ErrorServerAuthentication:
                    {
                        // The resource string is a format string; ServerUserName fills its
                        // placeholder.
                        lblSubscribeInfo.Text = String.Format(GHelper.GetResourceString("IDS_GP_NOPERMISSION_SERVER"), ServerUserName);
                        lnkSubscribe.Text = GHelper.GetResourceString("IDS_LINK_SERVER_AUTHENTICATION_CHANGE");
                        ImgWarningSubscription.BackgroundImage = ((Image)GHelper.GetResourceObject("WARNING"));

                        // Same centring as ErrorGoPremium but with 30 px margins on each side.
                        int textWidth = ImgWarningSubscription.Width + 8 + lblSubscribeInfo.Width;
                        pnlSubscriptionError.Width = textWidth + (30 * 2);
                        int x = pnlSubscriptionError.Width / 2 - textWidth / 2;

                        ImgWarningSubscription.Left = x;
                        lblSubscribeInfo.Left = ImgWarningSubscription.Right + 8;
                        lnkSubscribe.Left = pnlSubscriptionError.Width / 2 - lnkSubscribe.Width / 2;

                        _FormWidth = pnlSubscriptionError.Width;

                        _currentPanel = pnlSubscriptionError;
                    }
                    break;
            }

            // Runs for every kind after the switch, so these captions replace any set in the cases
            // above.
            this.btnOk.Text = GHelper.GetResourceString("ID_OK");
            this.btnRetry.Text = GHelper.GetResourceString("IDS_RETRY");
            this.btnCancel.Text = GHelper.GetResourceString("CANCEL");

            pnlRetryCancel.Top = pnlOk.Top;
            // Exactly one button panel is shown, centred horizontally on the content panel.
            switch (_buttons)
            {
                case MessageButtons.ButtonsOk:
                    pnlRetryCancel.Visible = false;
                    pnlOk.Visible = true;
                    pnlOk.Left = pnlSubscriptionError.Width / 2 - pnlOk.Width / 2;
                    break;
                case MessageButtons.ButtonsRetryCancel:
                    pnlRetryCancel.Visible = true;
                    pnlOk.Visible = false;
                    pnlRetryCancel.Left = pnlSubscriptionError.Width / 2 - pnlRetryCancel.Width / 2;
                    break;
            }

            FitPanelToView(_currentPanel);

            // Only user-specified errors with a message are refitted here; other kinds keep the
            // fixed size from FitPanelToView.
            if (_thisError == SimpleError.UserSpecifiedError)
                if (!String.IsNullOrEmpty(_GeneralData))
                    FixDimensions();
        }
        private void InitFormFonts()
        {
            // The font name from GHelper is applied at 14 px to the label, the link and the Ok
            // button.
            string fontname = GHelper.GetFont();

            this.lblSubscribeInfo.Font = new Font(fontname, 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lnkSubscribe.Font = new Font(fontname, 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.btnOk.Font = new Font(fontname, 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
        }
        /// <summary>
        /// Does nothing for a null panel or when both target sizes are zero. It sets the form to
        /// the target size and then adds the border, so the client area equals the target. Example:
        /// target 625 by 190 with a border of 16 by 39 gives a form of 641 by 229 and a client area
        /// of 625 by 190. The panel then fills the client area with AutoSize off and becomes
        /// visible.
        /// </summary>
        private void FitPanelToView(Panel panel)
        {
            if (panel == null)
                return;

            if (_FormHeight == _FormWidth && _FormHeight == 0)
                return;

            this.Width = _FormWidth;
            this.Height = _FormHeight;

            int formHeightDiff = this.Height - this.ClientRectangle.Height;
            int formWidthDiff = this.Width - this.ClientRectangle.Width;
            this.Width += formWidthDiff;
            this.Height += formHeightDiff;

            Size sz = this.ClientSize;

            panel.Size = sz;
            panel.AutoSize = false;
            panel.Left = this.ClientRectangle.Left;
            panel.Top = this.ClientRectangle.Top;
            panel.Visible = true;
        }
        /// <summary>
        /// Passes a fixed link id per error kind to LinkBuilder. UserSpecifiedError uses _linkID,
        /// falling back to 334 while it is unspecified. Server authentication launches an external
        /// app instead, and NoErrSpecified does nothing.
        /// </summary>
        private void lnkSubscribe_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            LinkBuilder LINK = LinkBuilder.GetInstance();

            switch (_thisError)
            {
                case SimpleError.ErrorSubscription:
                    LINK.GoLinkId(317);
                    break;
                case SimpleError.ErrorGoPremium:
                    LINK.GoLinkId(301);
                    break;
                case SimpleError.ConnectionError:
                    LINK.GoLinkId(334);
                    break;
                case SimpleError.UserSpecifiedError:
                    if (_linkID == LinkBuilder.LINK_DALVONIA2_UNSPECIFIED)
                        LINK.GoLinkId(334);
                    else
                        LINK.GoLinkId(_linkID);
                    break;
                case SimpleError.FrameworkError:
                    LINK.GoLinkId(335);
                    break;
                case SimpleError.ErrorServerAuthentication:
                    ShowServerAuthError();
                    break;
            }
        }

        /// <summary>
        /// Returns without closing while a previously launched process is still running. Otherwise
        /// it starts the app named in settings from the root directory through the shell, and logs
        /// when no process is returned or an exception occurs. The form closes after any launch
        /// attempt, whether or not it succeeded.
        /// </summary>
        private void ShowServerAuthError()
        {
            Settings m_settings = Settings.GetInstance();
            if (ProcServerError != null && !ProcServerError.HasExited) // Process is already running
            {
                if (_logger != null)
                    _logger.LogToFile("Server authentication app already running");

                return;
            }

            try
            {
                string AuthenticationPath = GHelper.AddBS(m_settings._DalvoniaPaths.RootDirectory) + m_settings.DalvoniaPWCheckAppName;
                if (_logger != null) // Log Here
                    _logger.LogToFile("Server Auth Path: " + AuthenticationPath);

                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.FileName = AuthenticationPath;
                startInfo.CreateNoWindow = false;
                // With shell execution, Process.Start may return null when no new process is
                // started, which the check below logs.
                startInfo.UseShellExecute = true;
                startInfo.WindowStyle = ProcessWindowStyle.Normal;
                startInfo.WorkingDirectory = m_settings._DalvoniaPaths.RootDirectory;

                ProcServerError = System.Diagnostics.Process.Start(startInfo);
                if (ProcServerError == null)
                {
                    if (_logger != null) // Log Here
                        _logger.LogToFile("Failed to start Server Auth Path: " + AuthenticationPath);
                }
            }
            catch (Exception e)
            {
                if (_logger != null) // Log Here
                {
                    _logger.LogException("Failed to start Server Auth app");
                    _logger.LogException("Exception: ", e);
                }
            }

            this.Close();
        }
        /// <summary>
        /// In NonBlock mode with an OkEvent handler, only the event is raised and the form stays
        /// open. In every other case the result is set to OK and the form closes.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            switch (_blockMode)
            {
                case BlockMode.NonBlock:
                    if (OkEvent != null)
                        OkEvent();
                    else
                    {
                        DialogResult = System.Windows.Forms.DialogResult.OK;
                        this.Close();
                    }
                    break;
                case BlockMode.Blocking:
                    DialogResult = System.Windows.Forms.DialogResult.OK;
                    this.Close();
                    break;
            }
        }

        /// <summary>
        /// Brings the window to the front and refreshes the data. It then hides the link for the
        /// basic edition, for user-specified errors without a link id, and for branded builds when
        /// the id is 334 or 335. This overrides the visibility UpdateData just set.
        /// </summary>
        private void SimpleErrorMessage_Shown(object sender, EventArgs e)
        {
            GMessageBox.Win32.SetForegroundWindow(this.Handle);

            UpdateData();

            Settings m_settings = Settings.GetInstance();
            var linkToCare = m_settings._brandingVars.IsBranded && (_linkID == 335 || _linkID == 334);
            // The edition setting is read as an integer and compared with
            // UserEdition.ProductBasic.
            var editionMode = Convert.ToInt32(m_settings.GetValue("AppConfig:EditionMode", Settings.SettingsType.LOCAL_ACTIVATION));

            if (editionMode == (int)UserEdition.ProductBasic || (_thisError == SimpleError.UserSpecifiedError && _linkID == LinkBuilder.LINK_DALVONIA2_UNSPECIFIED) || linkToCare)
            {
                lnkSubscribe.Visible = false;
            }
            else
            {
                lnkSubscribe.Visible = true;
            }
        }

        /// <summary>
        /// Same pattern as the Ok button: a Retry handler in NonBlock mode keeps the form open,
        /// otherwise the result is Retry and the form closes.
        /// </summary>
        private void btnRetry_Click(object sender, EventArgs e)
        {
            switch (_blockMode)
            {
                case BlockMode.NonBlock:
                    if (RetryEvent != null)
                        RetryEvent();
                    else
                    {
                        DialogResult = System.Windows.Forms.DialogResult.Retry;
                        this.Close();
                    }
                    break;
                case BlockMode.Blocking:
                    DialogResult = System.Windows.Forms.DialogResult.Retry;
                    this.Close();
                    break;
            }
        }

        /// <summary>
        /// Same pattern with CancelEvent and a Cancel result.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            switch (_blockMode)
            {
                case BlockMode.NonBlock:
                    if (CancelEvent != null)
                        CancelEvent();
                    else
                    {
                        DialogResult = System.Windows.Forms.DialogResult.Cancel;
                        this.Close();
                    }
                    break;
                case BlockMode.Blocking:
                    DialogResult = System.Windows.Forms.DialogResult.Cancel;
                    this.Close();
                    break;
            }
        }

        /// <summary>
        /// Load, VisibleChanged and Activated all call UpdateData, so values from SetData appear
        /// when the form opens, is shown again or regains focus.
        /// </summary>
        private void SimpleErrorMessage_Load(object sender, EventArgs e)
        {
            UpdateData();
        }

        private void SimpleErrorMessage_VisibleChanged(object sender, EventArgs e)
        {
            UpdateData();
        }
        /// <summary>
        /// Has an effect only for UserSpecifiedError. It sets the label to the message or its
        /// fallback, and hides the link while no link id is set. Otherwise it shows the link with
        /// the given text or a resource default. It then re-fits the layout, which may run
        /// repeatedly because Activated fires on every focus.
        /// </summary>
        private void UpdateData()
        {
            if (_thisError == SimpleError.UserSpecifiedError)
            {
                if (String.IsNullOrEmpty(_GeneralData))
                {
                    lblSubscribeInfo.Text = GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION");
                }
                else
                {
                    lblSubscribeInfo.Text = _GeneralData;
                }

                if (_linkID == LinkBuilder.LINK_DALVONIA2_UNSPECIFIED)
                {
                    this.lnkSubscribe.Visible = false;
                }
                else
                {
                    this.lnkSubscribe.Text = String.IsNullOrEmpty(_LinkText) ? GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION") : _LinkText;
                    this.lnkSubscribe.Visible = true;
                }

                FixDimensions();
            }
        }

        private void SimpleErrorMessage_Activated(object sender, EventArgs e)
        {
            UpdateData();
        }
    }
}
