/*
 * Shows an update's progress in a fixed-size dialog with a status label, a progress bar and a
 * Cancel button, and drives an UpdateManager. The update starts when the window is first shown.
 * The manager's StatusChanged, ErrorEncounterd and Finished events are posted with BeginInvoke to
 * the UI thread, where they refresh the label and bar, show the error or close the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AutoUpdate
{
    /// <summary>
    /// Shows the update's progress; the manager's events come from its worker thread.
    /// </summary>
    internal class UpdateForm : Form
    {
        #region PrivateMembers

        private UpdateManager _Manager = new UpdateManager();
        private Label _lblStatus = new Label();
        private ProgressBar _Progress = new ProgressBar();
        private Button _btnCancel = new Button();

        #endregion

        #region Constructor
        public UpdateForm()
        {
            Text = "AutoUpdate";
            ClientSize = new Size(360, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            _lblStatus.SetBounds(12, 12, 336, 20);
            _Progress.SetBounds(12, 38, 336, 20);
            _btnCancel.SetBounds(273, 66, 75, 25);
            _btnCancel.Text = "Cancel";
            _btnCancel.Click += OnCancel;
            Controls.AddRange(new Control[] { _lblStatus, _Progress, _btnCancel });

            // BeginInvoke needs the window handle; StartUpdate runs only from OnShown, after the
            // handle exists.
            _Manager.StatusChanged += () => BeginInvoke(new MethodInvoker(ShowStatus));
            _Manager.ErrorEncounterd += () => BeginInvoke(new MethodInvoker(ShowError));
            _Manager.Finished += () => BeginInvoke(new MethodInvoker(Close));
        }
        #endregion

        #region EventHandlers
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // If the manager already reports an error when the window first appears, the update is
            // never started and only the error is shown.
            if (_Manager.InError)
            {
                ShowError();
            }
            else
            {
                ShowStatus();
                _Manager.StartUpdate();
            }
        }

        private void OnCancel(object sender, EventArgs e)
        {
            // The manager is told to stop before the window closes, so a running update is asked
            // to end and does not go on after its window is gone.
            _Manager.Cancel();
            Close();
        }

        private void ShowStatus()
        {
            _lblStatus.Text = _Manager.InError ? _Manager.Error : _Manager.Status;
            // A ProgressBar throws if Value falls outside Minimum..Maximum, which default to 0 and
            // 100, so PercentComplete must stay within that range.
            _Progress.Value = _Manager.PercentComplete;
        }

        private void ShowError()
        {
            _lblStatus.Text = _Manager.Error;
        }
        #endregion
    }
}
