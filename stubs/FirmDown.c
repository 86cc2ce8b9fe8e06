/* Stand-in for FirmDown.dll, the machine's firmware loader (a device library).
 * It talks to no device: FirmDownOpen accepts the port, a started download
 * rises to 100 percent over a few progress polls and then reports finished.
 * Status values are those of TFirmDownStatus. */

enum { fdNoError = 0, fdRunning, fdFinished, fdFailed, fdNotConnected };

static int mStarted;
static unsigned long mProgress;

int FirmDownOpen(int id)
{
	mStarted = 0;
	mProgress = 0;
	return fdNoError;
}

int FirmDownDoDownload(int sync)
{
	mStarted = 1;
	mProgress = 0;
	return fdNoError;
}

unsigned long FirmDownProgress(void)
{
	if (mStarted && mProgress < 100)
		mProgress += 25;
	return mProgress;
}

int FirmDownIsFinished(void)
{
	return (mStarted && mProgress >= 100) ? fdFinished : fdRunning;
}

int FirmDownError(void)
{
	return fdNoError;
}

int FirmDownClose(void)
{
	mStarted = 0;
	return fdNoError;
}
