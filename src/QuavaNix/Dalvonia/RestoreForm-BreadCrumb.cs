/*
 * Scrolls a breadcrumb panel sideways while the mouse hovers over left or right edge panels, drags
 * the borderless form from its main panel, and adjusts list view check changes. The hover handlers
 * set the shared _breadCrumbSpeed and start a worker thread running MoveBreadCrumb. That thread
 * moves the panel one step every 30 ms and passes each step to the UI thread through
 * SetBreadCrumbLocation. A mouse-leave handler sets the speed to zero, which ends the loop.
 * Dragging stores the starting Y values under YLock in the mouse-down handler, and ResizeEnd reads
 * them after the move.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using DalvoniaListViewLib;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        #region BreadCrumb

        private void pnlBreadCrumbLeft_MouseEnter(object sender, EventArgs e)
        {
            int xLocation = panelNavServer.Location.X;
            int pnlWidth = panelNavServer.Width;

            // Scrolling right starts only while the panel's left edge is still left of x 20.
            if (xLocation < 20)
            {
                _breadCrumbSpeed = 5; //move right
                new System.Threading.Thread(() => MoveBreadCrumb(xLocation, pnlWidth)).Start();
            }
        }

        private void pnlBreadCrumbLeft_MouseLeave(object sender, EventArgs e)
        {
            _breadCrumbSpeed = 0; //stop moving
        }

        private void pnlBreadCrumbRight_MouseEnter(object sender, EventArgs e)
        {
            int xLocation = panelNavServer.Location.X;
            int pnlWidth = panelNavServer.Width;

            // 820 - pnlWidth is the leftmost x that MoveBreadCrumb allows, so scrolling left
            // starts only while the panel lies to the right of that limit.
            if (xLocation > 820 - pnlWidth)
            {
                _breadCrumbSpeed = -5; //move left
                new System.Threading.Thread(() => MoveBreadCrumb(xLocation, pnlWidth)).Start();
            }
        }

        private void pnlBreadCrumbRight_MouseLeave(object sender, EventArgs e)
        {
            _breadCrumbSpeed = 0; //stop moving
        }

        private void MoveBreadCrumb(int xLocation, int pnlWidth)
        {
            // The speed is read again on every pass, so a mouse-leave on the UI thread stops the
            // loop. Example: xLocation 10, speed 5 and pnlLeft.Right 20 give 15, then 20, then 25,
            // which is clamped to 20 and stops.
            while (_breadCrumbSpeed != 0)
            {
                //new location
                if (xLocation + _breadCrumbSpeed > pnlLeft.Right)
                {
                    xLocation = pnlLeft.Right;
                    _breadCrumbSpeed = 0; //max right position has been reached
                }
                else if (xLocation + _breadCrumbSpeed < 820 - pnlWidth)
                {
                    xLocation = 820 - pnlWidth;
                    _breadCrumbSpeed = 0; //max left position has been reached
                }
                else
                {
                    xLocation += _breadCrumbSpeed;
                }
                //invokes main thread
                panelNavServer.Invoke(new VoidIntDelegate(SetBreadCrumbLocation), xLocation, true);
                // This pause sets the scroll rate at about 5 pixels per 30 ms.
                System.Threading.Thread.Sleep(30);
            }
        }

        //since panelNavServer is located on the main thread, this method have to be called from thread
        private void SetBreadCrumbLocation(int xLocation, bool ChangeVisibility = true)
        {
            panelNavServer.Location = new Point(xLocation, panelNavServer.Location.Y);

            if (!ChangeVisibility)
                return;

            // At the right clamp the left hover panel is hidden, at the left clamp the right one
            // is hidden, and between them both are shown.
            if (xLocation == pnlLeft.Right)
            {
                pnlLeft.Visible = false;
                pnlRight.Visible = true;
            }
            else if (xLocation == 820 - panelNavServer.Width)
            {
                pnlRight.Visible = false;
                pnlLeft.Visible = true;
            }
            else
            {
                pnlLeft.Visible = true;
                pnlRight.Visible = true;
            }
        }

        #endregion


        private void btnBrowserClose_Click(object sender, EventArgs e)
        {
            _bFormClosing = true;
            this.Close();
        }

        #region FormDrag
        public void DragMe()
        {
            _beginTrace = true;
            // Sends WM_NCLBUTTONDOWN with HTCAPTION so that Windows moves the form as if its title
            // bar were dragged; _beginTrace tells ResizeEnd to run its check.
            SendMessage(this.Handle, 0xA1, 0x2, 0);
        }

        private void OnMainPanelMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            lock (YLock)
            {
                nFirstY = this.Location.Y;
                nFirstMouseY = Control.MousePosition.Y;
            }

            Control c = sender as Control;
            ReleaseCapture(c.Handle);
            this.DragMe();
        }

        private void RestoreForm_ResizeEnd(object sender, EventArgs e)
        {
            if (!_beginTrace)
                return;

            System.Drawing.Point pt = Control.MousePosition;
            var nSecondY = pt.Y;
            // Example: nFirstY 50 and a mouse move from 300 to 150 give an offset of 150 and
            // newYPos -100, which is applied. A positive result leaves the location unchanged.
            var nOffSetY = nFirstMouseY - nSecondY;
            var newYPos = nFirstY - nOffSetY;
            if (newYPos < 0)
            {
                lock (YLock)
                {
                    this.Location = new System.Drawing.Point(this.Location.X, newYPos);
                }
            }

            _beginTrace = false;
        }
        #endregion

        #region Control Method
        private void myListView1_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // An indeterminate request becomes a toggle of the current state, so a click moves an
            // item only between checked and unchecked.
            if (e.NewValue == CheckState.Indeterminate)
            {
                switch (e.CurrentValue)
                {
                    case CheckState.Checked:
                        e.NewValue = CheckState.Unchecked;
                        break;
                    case CheckState.Unchecked:
                        e.NewValue = CheckState.Checked;
                        break;
                }
            }
            if (e.NewValue == CheckState.Checked)
            {
                MyListViewItem Item = (MyListViewItem)myListView1.Items[e.Index];
                // An item tagged "Manual" uses up the tag on this check and skips the
                // coupled-extension handling.
                if ((string)Item.Tag == "Manual")
                {
                    Item.Tag = "";
                    return;
                }

                // Only non-folder items pass their text to SetCoupledExtension.
                if (Item.IsFolder == false)
                {
                    SetCoupledExtension(Item.Text);
                }
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
