/*
 * Provides the base job type that ThreadProgressDialog runs and the ExecContext that the job's
 * thread and the UI share. The job reports progress and checks the abort flag; the UI reads the
 * progress and sets the flag. DoThreadedJob does nothing and returns null unless a subclass
 * overrides it.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace TELTATRO.CoreKit
{
	public class Controller
	{
		private ExecContext mExecContext = new ExecContext();

		public ExecContext ExecContext
		{
			get { return mExecContext; }
			set { mExecContext = value; }
		}

		public virtual object DoThreadedJob(object arg)
		{
			return null;
		}
	}

	public class LogEntry
	{
		public string Subsystem { get; set; }
		public string Message { get; set; }
	}

	/// <summary>
	/// The context a job runs in: its log (System.Diagnostics.Trace, by category), its progress and its abort flag.
	/// </summary>
	public class ExecContext
	{
		#region Member fields

		private int mProgress;
		private int mMaximum;
		/// <summary>
		/// Marked volatile so the job thread sees an Abort set on the UI thread without any lock.
		/// </summary>
		private volatile bool mAborted;

		#endregion

		public int Progress
		{
			get { return mProgress; }
		}

		public int Maximum
		{
			get { return mMaximum; }
		}

		public void LogLine(string category, string text)
		{
			Trace.WriteLine(text, category);
		}

		public void Log(string category, LogEntry entry)
		{
			Trace.WriteLine(entry.Subsystem + ": " + entry.Message, category);
		}

		public void LogException(string format, params object[] args)
		{
			Trace.WriteLine(String.Format(format, args), "Error");
		}

		public void Abort()
		{
			mAborted = true;
		}

		public void ThrowOnAborted()
		{
			// This check is the only place where Abort becomes an OperationCanceledException,
			// which ThreadProgressDialog turns into DialogResult.Cancel.
			if (mAborted)
			{
				throw new OperationCanceledException();
			}
		}

		/// <summary>
		/// Maximum is written before Progress, and the two writes are not made together atomically.
		/// </summary>
		public void SetProgress(int value, int maximum)
		{
			mMaximum = maximum;
			mProgress = value;
		}

		public void IncProgress(int n)
		{
			// Interlocked keeps increments from several threads from being lost. The result is not
			// checked against Maximum.
			Interlocked.Add(ref mProgress, n);
		}
	}
}
