using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Reflection;


// Log Module for EPS
namespace epsLog
{
  //---------------------------------------------------------------------
  // Log
  //-------------------------------------------------------------- ------
  public class Log
  {
    public string ModelName{get; set;}
    private int  MaxLogRecords = 1000;
    public bool IsDebug{get;set;}
    private bool LogToFile;

    private string LogFile{ get;set; }
    private string LogFolder {get{
	if (String.IsNullOrEmpty(LogFile))
	  return "";
	try {
	  int lastIndex = LogFile.LastIndexOfAny(new[] { '\\', '/' });
	  if (lastIndex >= 0)
	    return LogFile.Substring(0, lastIndex);
	  return "."; 
	}
	catch (Exception e)
	{
	  Write(new LogItem(ModelName,Severity.ERROR,e.Message));
	  return "";	  
	}
      }}
    
    List<string> LogList = new List<string>();
    String[] headers = new String[]{"Date", "Time", "Severity", "Message"};

    
    private const string NullMsg = "[Null-Log-Massage]";

    static ReaderWriterLockSlim readWriteLock = new ReaderWriterLockSlim();
    
    public Log(string modelName)
    {
      IsDebug = CheckDebugFlag();
      ModelName = modelName;
      LogFile = "";
      LogToFile = false;

    }
    public Log(string modelName, string logFile)
    {
      IsDebug = CheckDebugFlag();      
      ModelName = modelName;
      
      if (String.IsNullOrWhiteSpace(logFile))
      {
	LogFile = "";
	LogToFile = false;
	return;
      }

      LogFile = logFile;
      string folder = LogFolder;
      if (String.IsNullOrEmpty(folder))
      {
	LogFile = "";
	LogToFile = false;
	return;
      }
      
      if (!Directory.Exists(folder)) {
	Directory.CreateDirectory(folder);
      }
      LogToFile = true;
    }

    private bool CheckDebugFlag()
    {
      bool flag = false;
      #if DEBUG
      flag = true;
      #endif
      return flag;
    }

    // -------------------------------------------------------------------------
    public void Write(string msg)
    {
      msg = ValidateMessage(msg);	
      Write(new LogItem(ModelName,msg));
    }

    // -------------------------------------------------------------------------
    public void Write(Severity sev, string msg)
    {
      msg = ValidateMessage(msg);	
      Write(new LogItem(ModelName,sev,msg));
    }

    // -------------------------------------------------------------------------
    public void Write(Exception exception)
    {
      if (exception != null) {
	if (IsDebug)
	  WriteException(exception);
	else
	  Write(new LogItem(ModelName,Severity.ERROR,exception.Message));
      } else
	Write(new LogItem(ModelName,Severity.ERROR,"Exception is NULL"));
      
    }

    // -------------------------------------------------------------------------
    public void WriteException(Exception exp)
    {

		if(exp == null)
			return;

		Write(new LogItem(ModelName, Severity.ERROR, exp.Message));

		if (exp.InnerException != null)
			Write(new LogItem(ModelName,Severity.ERROR,"InnerException: " +exp.InnerException.Message));

		if (!String.IsNullOrEmpty(exp.StackTrace))
			Write(new LogItem(ModelName,Severity.ERROR,"StackTrace: " +exp.StackTrace));

		if (!String.IsNullOrEmpty(exp.Source))
			Write(new LogItem(ModelName,Severity.ERROR,"Source: " +exp.Source));
	
	}
	
	// -------------------------------------------------------------------------
    public void WriteArgs(String[] args)
    {
      if (args != null && args.Length > 0)
      {
		for (int i=0; i < args.Length; i++)
		  Write(new LogItem(ModelName, Severity.INFO, "args[" +i.ToString() + "] = " + args[i]));
      }
      else
		Write(new LogItem(ModelName, Severity.INFO, "args[] is NULL"));
    }

    public void AppStart()
    {
      WriteBold("App Started");
    }
    public void AppEnd()
    {
      WriteBold("App Exit");
    }
    public void WriteBold(string msg)
    {
      msg = ValidateMessage (msg);
      msg += " (" + ModelName + ")";
      string top = ">>>>>> ";
      string bot = "<<<<<< ";
      Write(new LogItem(ModelName,Severity.NONE,top + " " +  msg + " " + bot));
    }

    public void WriteConsole(Severity sev, string msg)
    {
      msg = ValidateMessage(msg);
      new LogItem("Console",sev,msg).WriteLine();
    }

    private string ValidateMessage(string msg)
    {
      try {
	if(String.IsNullOrEmpty(msg) || String.IsNullOrWhiteSpace(msg))
	  return NullMsg;
	return msg;
      }
      catch(Exception e)
      {
		Write(new LogItem(ModelName, Severity.ERROR, e.Message));
		return NullMsg;
      }
    }

    private void Write(LogItem logItem)
    {
      try {
	logItem.WriteLine();
	if (IsAllowedToFile(logItem.Severity))
	    WriteToFile(logItem.ToString(),3);

      }catch(Exception e)
      {
		new LogItem(ModelName, Severity.ERROR, e.Message).WriteLine();
      }
    }

    private bool IsAllowedToFile(Severity sev)
    {
      if (LogToFile)
      {
		if (sev == Severity.DEBUG)
		{
		  if (IsDebug)
			return true;
		  return false;
		}
		return true;
      }
      return false;
    }

    // -------------------------------------------------------------------------
    private void WriteToFile (string msg, int retry) {

      int RetryInteval = 250;
      int line = 0;
      line = 1;
      try {
      LogItem cleared = ClearHistory ();
      if (cleared.Severity == Severity.ERROR)
	cleared.WriteLine ();

      try {
	readWriteLock.EnterWriteLock ();
	try {
	  using (StreamWriter w = new StreamWriter(LogFile, true)) {
	    w.WriteLine (msg);
	  }
	} finally {
	  readWriteLock.ExitWriteLock ();
	}
      }
      catch (Exception e)
      {
	retry--;
	if (retry > 0)
	{
	  Thread.Sleep (RetryInteval);
	  new LogItem (ModelName, Severity.WARNING, "Retry WriteToFile() ...").WriteLine ();
	  WriteToFile(msg,retry);
	} else
	{
	  new LogItem (ModelName, Severity.ERROR, e.Message).WriteLine ();		
	  new LogItem (ModelName, Severity.ERROR, "EnterWriteLock : File is Locked !!").WriteLine ();
	}
      }
      }
      catch(Exception e){
	Console.WriteLine ("Line: " + line.ToString ());
	new LogItem(ModelName,Severity.ERROR,"WriteToFile " + e.Message).WriteLine();
      }


    }

    // -------------------------------------------------------------------------
    private LogItem ClearHistory()
    {
      LogItem item = new LogItem(ModelName, Severity.INFO,"ClearHistory()");
      try {
		var history = new History ();
	
		if (history.Clear (readWriteLock, ModelName, LogFile, MaxLogRecords)) {
		  item = new LogItem(ModelName, Severity.INFO,"ClearHistory() Success.");
		}
		else
		{
		  item = new LogItem(ModelName, Severity.ERROR,"ClearHistory() Failed !!");
		}
      }
      catch (Exception e)
      {
		item = new LogItem (ModelName, Severity.ERROR, e.Message);
      }
      return item;
    }

    

  } // Class Log

} // namespaece epsLog
