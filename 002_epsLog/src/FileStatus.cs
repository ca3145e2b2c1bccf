/*
 * Wraps acquiring and releasing a ReaderWriterLock with logging, and tests whether a file can be
 * opened for writing, retrying after short sleeps. LockFile and ReleaseFile must be called with
 * the same isForWrite value on the same thread. History.ClearOLD calls IsBusy before it reads a
 * log file and again before it replaces it.
 */
using System;
using System.IO;
using System.Threading;

namespace epsLog
{
  //---------------------------------------------------------------------
  // FileStatus
  //---------------------------------------------------------------------
  public class FileStatus
  {
	// -------------------------------------------------------------------------
		public static bool IsExist(string file, bool create)
	{

		return false;
	}
	// -------------------------------------------------------------------------
	public static bool LockFile(ReaderWriterLock Lock,string modelName,string file, int retry, bool isForWrite)
	{
		bool success = false;
		// This value is both the acquire timeout and the pause between attempts. With retry 3
		// there are at most three 250 ms waits plus two 250 ms sleeps.
		int sleepTime = 250;
		try
		{
			if(isForWrite)
				Lock.AcquireWriterLock(sleepTime);
			else
				Lock.AcquireReaderLock(sleepTime);
			new LogItem(modelName,Severity.INFO,"LockFile Success").WriteLine();
			success = true;
		}
		catch(Exception e)
		{
			new LogItem(modelName,Severity.ERROR,"LockFile " + e.Message).WriteLine();
			retry--;
			if(retry>0)
			{
				Thread.Sleep(sleepTime);
				new LogItem(modelName,Severity.WARNING,"Try to open log file ...").WriteLine();
				return LockFile(Lock,modelName,file,retry, isForWrite);
			}
		}
		return success;
	}

	// -------------------------------------------------------------------------
	public static bool ReleaseFile(ReaderWriterLock Lock,string modelName,string file, bool isForWrite)
	{
		bool success = false;
		try
		{
			// Releasing a kind of lock the thread does not hold throws. That lands in the catch,
			// which logs it and returns false.
			if(isForWrite)
				Lock.ReleaseWriterLock();
			else
				Lock.ReleaseReaderLock();
			success = true;
		}
		catch(Exception e)
		{
			new LogItem(modelName,Severity.ERROR,"LockFile " + e.Message).WriteLine();
		}
		return success;
	}

	// -------------------------------------------------------------------------
	public static bool IsBusy(string modelName, string file, int retry)
	{
	try {
	  // FileNotFoundException is also an IOException, so a missing file is retried and in the end
	  // reported as busy.
	  using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Write))
		fs.Close ();
	}
	catch(IOException e){
	      // file was busy..try again after 200 ms
	      retry--;
	      if (retry > 0) {
		Thread.Sleep(200);
		new LogItem(modelName, Severity.WARNING, "Try to open log file ...").WriteLine();
		return IsBusy(modelName,file,retry);
	      } else
	      {
		new LogItem(modelName, Severity.ERROR, "ERR - IsFileBusy " + e.Message).WriteLine();
		return true;
	      }
	}
	return false;
	}
  }// FileStatus
}
