/*
 * Trims a log file to its most recent lines once it grows past a limit. The kept lines are written
 * to a temp file, which is then swapped in for the log. ClearOLD does all of this in one static
 * method guarded by FileStatus.IsBusy. The instance path runs Clear, which calls ReadHistory under
 * the shared read lock, SaveLastRecords to build the temp file, and MoveFile to replace the log.
 * Failures are logged and returned as false or an empty string instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;


namespace epsLog
{
  
  public class History
  {

	public static bool ClearOLD(string modelName, string file, int maxRecords)
	{
	  try {
		// GetTempFileName creates an empty file, so each early return below deletes it.
		string tempFile = Path.GetTempFileName();
		int linesLength = 0;
		bool saveToTemp = false;
		List<string> sub = new List<string> ();
		try {
		  if (!FileStatus.IsBusy (modelName, file, 5)) {
			  string content = "";
			  using (StreamReader reader = new StreamReader (file)) {
				content = reader.ReadToEnd ();
			  }

			  string[] lines = content.Split ('\n');
			  linesLength = lines.Count ();
			  saveToTemp = linesLength > maxRecords;
			  if (linesLength > maxRecords) {
				// Keeps exactly 100 lines and skips the final split element, which is the empty
				// piece after a trailing newline. With 1002 elements, indices 901 to 1000 are
				// copied.
				for (int i = linesLength - 100 - 1; i < linesLength - 1; i++) {
				  sub.Add (lines [i]);
				}
			  }
			} else {
				new LogItem(modelName,Severity.WARNING,"The process cannot access the log file, it is being used by another process.").WriteLine();
			  File.Delete(tempFile);
			  return false;
			}
		}
		catch(Exception e){
		  new LogItem(modelName,Severity.ERROR,"ERR_Clear_Read: " + e.Message).WriteLine();
		  File.Delete(tempFile);
		  return false;
		}

		if (sub.Count > 0) {
		  using (StreamWriter writer = new StreamWriter (tempFile)) {
			writer.Write (String.Join ("\n", sub) + "\n");
		  }
		}

		if (saveToTemp) {
		  if (File.Exists (tempFile)) {
			try{
		  if(!FileStatus.IsBusy(modelName,file,5)){
					// File.Move(string, string) throws when the destination exists, so the old log
					// is deleted first.
					File.Delete (file);
					File.Move (tempFile, file);
					return true;
				}
				else
			{
				new LogItem(modelName,Severity.WARNING,"The process cannot access the log file, it is being used by another process.").WriteLine();
				File.Delete(tempFile);
				return false;						  
			}
			}catch(Exception e){
			  new LogItem(modelName,Severity.ERROR,"ERR_Clear_Move: " + e.Message).WriteLine();
			  return false;
			}
		  } else {
			new LogItem (modelName, Severity.WARNING, "Temp File does NOT exist!").WriteLine ();
			return false;
		  }
		} else {
		  
		  // Under the limit the empty temp file is not needed, so it is removed.
		  if(File.Exists(tempFile)) 
			File.Delete(tempFile);
		}

		return true;
	  }
	  catch (Exception e)
	  {
		new LogItem (modelName, Severity.ERROR, "ERR_Clear: " + e.Message).WriteLine ();
		return false;
	  }
	}
	
	private bool MoveFile(string modelName, string tempFile, string logFile, int retry)
	{
	  int RetryInteval = 250;
	  bool success = false;
	  try{
		  File.Delete (logFile); 
		  File.Move (tempFile, logFile);
		  success = true;
	  }
	  catch(Exception e){
		// Each failure of the delete or the move waits 250 ms and retries recursively. Retry 3
		// gives three attempts before the error is logged and false is returned.
		retry--;
		if (retry > 0) {
		  Thread.Sleep (RetryInteval);
		  new LogItem (modelName, Severity.WARNING, "Retry MoveFile() ...").WriteLine ();
		  return MoveFile(modelName, tempFile, logFile, retry);
		}

		new LogItem(modelName,Severity.ERROR,"MoveFile: "  + e.Message).WriteLine();
	  }
	  return success;
	}
	
	private string SaveLastRecords(string modelName, int last, string[] lines, int linesCount)
	{
	  string tempFile = "";
	  try{
		List<string> sub = new List<string>();
		for (int i=linesCount-last-1; i < linesCount-1; i++)
		{
		  sub.Add(lines[i]);
		}
		// The oldest kept line is replaced by a History Cleared entry, so the trimmed file holds
		// that marker plus the 99 newest lines. The loop below adds a newline only where a line
		// lacks one.
		sub[0] = new LogItem(modelName, Severity.INFO, "History Cleared !!").ToString() + "\n";
		tempFile = Path.GetTempFileName();
		using (StreamWriter writer = new StreamWriter(tempFile))
		{
		  foreach(string line in sub)
		  {
			writer.Write(line.EndsWith("\n") ? line : line + "\n");
		  }
		}
	  }catch(Exception e){
		new LogItem(modelName, Severity.ERROR, "SaveLastRecords() : " + e.Message).WriteLine();
	  }
	  return tempFile;
	}

	private string ReadHistory(ReaderWriterLockSlim readWriteLock, string modelName, string logFile,int retry)
	{
	  int RetryInteval = 250;
	  string oldTxt = "";
	  try {
		// This is the same static ReaderWriterLockSlim that Log takes for writing, so within this
		// process a read cannot overlap an append.
		readWriteLock.EnterReadLock ();
		try {
		  using (StreamReader reader = new StreamReader (logFile)) {
			oldTxt = reader.ReadToEnd ();
		  }
		} finally {
		  readWriteLock.ExitReadLock ();
		}
	  }catch(Exception e){
		retry--;
		if (retry > 0) {
		  Thread.Sleep (RetryInteval);
		  new LogItem (modelName, Severity.WARNING, "Retry ReadFile() ...").WriteLine ();
		  return ReadHistory(readWriteLock, modelName, logFile,retry);
		}

		new LogItem (modelName, Severity.ERROR, e.Message).WriteLine ();		
		new LogItem (modelName, Severity.ERROR, "EnterReadLock : File is Locked !!").WriteLine ();
	  }
	  // After the last failed retry this is still empty. Clear reads an empty result as nothing to
	  // trim and returns true.
	  return oldTxt;
	}

	public bool Clear(ReaderWriterLockSlim readWriteLock, string modelName, string logFile, int maxRecords)
	{
	  
	  bool success = false;
	  try{
		if (File.Exists (logFile)) {
		  string oldTxt = ReadHistory (readWriteLock, modelName, logFile, 3);

		  if (String.IsNullOrEmpty (oldTxt)) {
			return true;
		  }

		  string[] lines = oldTxt.Split ('\n');
		  int linesCount = lines.Count ();

		  // The count includes the empty piece after a trailing newline. 1000 newline-terminated
		  // records split into 1001 elements, which triggers a trim at maxRecords 1000.
		  if (linesCount > maxRecords)
		  {
			int numLast = 100;
			string tempFile = SaveLastRecords(modelName, numLast, lines, linesCount);
			if (String.IsNullOrEmpty (tempFile)){
			  success = false;
			}else
			{
			  try{
				success = MoveFile(modelName, tempFile, logFile, 3);
			  }
			  catch (Exception e)
			  {
						new LogItem(modelName, Severity.ERROR,"Clear@MoveFile: " + e.Message).WriteLine();
						success = false;
			  }
			}
		  }
		  else
		  {
			success = true;
		  }
		} else {
		  success = true;
		}
	  }
	  catch (Exception e)
	  {
				new LogItem(modelName, Severity.ERROR, "Clear: " + e.Message).WriteLine();
				success = false;
	  }
	  return success;	  
	}
  } // CLASS History

}// Namespace epsLog
