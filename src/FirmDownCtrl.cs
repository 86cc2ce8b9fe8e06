/*
 * Runs a firmware download and blocks until it ends, publishing progress and status through static
 * properties. DoFirmDown opens the FirmDown session, starts the download and then sleeps in a loop
 * while Timer1_Elapsed, firing on a timer thread, polls FirmDown for completion and progress; the
 * loop ends once the handler moves the shared status away from fdRunning. ErrorHandler records
 * each returned code as the status and throws on any non-zero code, which the catch blocks turn
 * into a failure and a closed session.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Timers;
using Timer = System.Timers.Timer;


namespace EcOnPc
{
	public class FirmDownCtrl : System.Windows.Forms.UserControl
	{
		private System.Timers.Timer Timer1;
		private System.ComponentModel.Container components;
		/// <summary>
		/// Static, so Progress and FirmDownStatus reflect the most recently created control; the
		/// timer thread writes these fields while DoFirmDown reads them.
		/// </summary>
		private static int mProgress;
		private bool mDemo;
		private static TFirmDownStatus mFirmDownStatus;
        private Logger m_Logger = null;

		public static int Progress
		{
			get { return mProgress; }
		}

		public static TFirmDownStatus FirmDownStatus
		{
			get { return mFirmDownStatus; }
		}
		public FirmDownCtrl(bool demo)
		{
			mDemo = demo;

			InitializeComponent();
            m_Logger = new Logger("LogFiDo.Net");
            m_Logger.EnableLog = false;
            m_Logger.WriteLogLine("FirmDownCtrl");

			mFirmDownStatus = TFirmDownStatus.fdNoError;

			// Demo mode reports a finished download and never calls FirmDown.
			if (mDemo)
			{
				mProgress = 100;
			}
			else
			{
				mProgress = 0;
			}
		}

		public bool DoFirmDown()
		{
			bool retVal = true;

			if (mDemo)
			{
				mFirmDownStatus = TFirmDownStatus.fdNoError;
				return retVal;
			}

			try
			{
                m_Logger.WriteLogLine("FirmDownOpen");
                TFirmDownStatus error = FirmDown.FirmDownOpen();
				ErrorHandler((int)error, error.ToString());

                m_Logger.WriteLogLine("FirmDownDoDownload");
				error = FirmDown.FirmDownDoDownload(false);
                m_Logger.WriteLogLine("FirmDownDoDownload started");
				ErrorHandler((int)error, error.ToString());

				mFirmDownStatus = TFirmDownStatus.fdRunning;
				// The interval is never set, so System.Timers.Timer polls at its 100 ms default;
				// the wait loop below sleeps 105 ms per pass.
				Timer1.Enabled = true;

				do
				{
                    Thread.Sleep(105);
                    System.Diagnostics.Trace.WriteLine("progress = " + Progress.ToString());
                    m_Logger.WriteLogLine("progress = " + Progress.ToString());
				}
				while ( mFirmDownStatus == TFirmDownStatus.fdRunning);

                m_Logger.WriteLogLine("FirmDownClose normal");
                FirmDown.FirmDownClose();

				// Ending with under 10 percent progress, or with any status other than fdNoError,
				// counts as failure, e.g. finishing at progress 5 sets fdFailed and returns false.
				if (Progress < 10 || mFirmDownStatus != TFirmDownStatus.fdNoError) // 10%
				{
					mFirmDownStatus = TFirmDownStatus.fdFailed;
					retVal = false;
				}
			}
			catch (Exception e)
			{
				Timer1.Enabled = false;
                m_Logger.WriteError("catch DoFirmDown", 0);
				MessageBox.Show(e.ToString(), "DoFirmDown");
				retVal = false;
				FirmDown.FirmDownClose();
			}

			return retVal;
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			Timer1 = new System.Timers.Timer();
			((System.ComponentModel.ISupportInitialize)Timer1).BeginInit();
			// 
			// Timer1
			// 
			Timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.Timer1_Elapsed);
			((System.ComponentModel.ISupportInitialize)Timer1).EndInit();

		}
		#endregion

		private void Timer1_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			try
			{
				if (FirmDown.FirmDownIsFinished() == TFirmDownStatus.fdFinished)
				{
					TFirmDownStatus error = FirmDown.FirmDownError();
                    m_Logger.WriteLogLine("FormDown Timer1_Elapsed finished");
                    ErrorHandler((int)error, error.ToString());
					Timer1.Enabled = false;
				}
				else
				{
					// While running, the status is set back to fdRunning so DoFirmDown keeps
					// waiting, and progress is copied from FirmDown.
					mFirmDownStatus = TFirmDownStatus.fdRunning;
					mProgress = (int)FirmDown.FirmDownProgress();
				}
			}
			catch (Exception)
			{
				Timer1.Enabled = false;
				mFirmDownStatus = TFirmDownStatus.fdFailed;
                m_Logger.WriteError("catch Timer1_Elapsed", 0);
				FirmDown.FirmDownClose();
			}
		}

		public static void ErrorHandler(int err, string errTxt)
		{
			// The code is stored before the check, so a zero code becomes the status value 0, and
			// a non-zero code is thrown with both its name and its number in the message.
			mFirmDownStatus = (TFirmDownStatus)err;
			if (err != 0)
			{
				throw new FirmwareDownloadException(errTxt + " " + err.ToString());
			}
		}
	}
}
