/*
 * Shows a modal dialog that starts Controller.DoThreadedJob on a background thread once the dialog
 * is shown, and redraws the controller's ExecContext progress every 100 ms. Cancel only sets the
 * context's abort flag, so the job stops only at a point where it checks that flag and throws
 * OperationCanceledException. Controller must be set before Run. The thread hands its result back
 * to the UI thread through BeginInvoke, which sets DialogResult and so closes the dialog.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit
{
	/// <summary>
	/// Runs a controller's job on a background thread, showing its progress with a Cancel button.
	/// It closes itself when the job ends: OK when done, Cancel when aborted, Abort on an error (logged).
	/// </summary>
	public class ThreadProgressDialog : Form
	{
		#region Member fields

		private readonly ProgressBar mProgressBar = new ProgressBar();
		private readonly Button mCancelButton = new Button();
		private readonly System.Windows.Forms.Timer mTimer = new System.Windows.Forms.Timer();
		private object mArg;

		#endregion

		#region Construction and Destruction

		public ThreadProgressDialog()
		{
			ClientSize = new Size(384, 80);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			mProgressBar.SetBounds(12, 12, 360, 23);
			mCancelButton.SetBounds(297, 45, 75, 23);
			mCancelButton.Click += delegate
			{
				// Disabling the button prevents repeated clicks. The job itself is not
				// interrupted; it sees the flag at its next check.
				mCancelButton.Enabled = false;
				Controller.ExecContext.Abort();
			};
			mTimer.Interval = 100;
			mTimer.Tick += delegate { ShowProgress(); };
			Controls.Add(mProgressBar);
			Controls.Add(mCancelButton);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				mTimer.Dispose();
			}
			base.Dispose(disposing);
		}

		#endregion

		public Controller Controller { get; set; }
		public bool EnableWhileBackgroundThreadRunningTimer { get; set; }

		public void AssureLocalizedStrings()
		{
			mCancelButton.Text = "Cancel";
		}

		public DialogResult Run(object arg)
		{
			mArg = arg;
			return ShowDialog();
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			mTimer.Start();
			// The thread starts from OnShown rather than from Run, so the window handle already
			// exists when the thread's BeginInvoke needs it. IsBackground keeps a job that is
			// still running from holding the process open.
			new Thread(RunJob) { IsBackground = true }.Start();
		}

		private void RunJob()
		{
			DialogResult result = DialogResult.OK;
			try
			{
				Controller.DoThreadedJob(mArg);
			}
			catch (OperationCanceledException)
			{
				result = DialogResult.Cancel;
			}
			catch (Exception e)
			{
				// Only the message is logged, under the Error category.
				Controller.ExecContext.LogException("{0}", e.Message);
				result = DialogResult.Abort;
			}
			// Setting DialogResult on a modal form closes it, and that has to happen on the UI
			// thread.
			BeginInvoke((MethodInvoker)delegate
			{
				mTimer.Stop();
				DialogResult = result;
			});
		}

		private void ShowProgress()
		{
			ExecContext context = Controller.ExecContext;
			// Maximum is kept at least 1 and Value is clamped into 0..Maximum, because ProgressBar
			// throws on an out-of-range value: progress 150 of 100 shows a full bar, and -5 shows
			// an empty one.
			mProgressBar.Maximum = Math.Max(context.Maximum, 1);
			mProgressBar.Value = Math.Max(0, Math.Min(context.Progress, mProgressBar.Maximum));
		}
	}
}
