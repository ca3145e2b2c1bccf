/*
 * Defines the severity levels and a log entry. The entry renders as a timestamped line with a
 * padded severity column and prints itself to the console in a colour chosen by severity.
 */
using System;

namespace epsLog
{
    // -------------------------------------------------------------------------
  public enum Severity{
    NONE,
    DEBUG,
    INFO,
    WARNING,
    ERROR,
    // The same levels under the names the callers write.
    Debug = DEBUG,
    Trace = DEBUG,
    TRACE = DEBUG,
    Verbose = DEBUG,
    Info = INFO,
    Success = INFO,
    Warning = WARNING,
    Error = ERROR
  }
  
  //---------------------------------------------------------------------
  // LogItem
  //-------------------------------------------------------------- ------
  public class LogItem
  {
    public Severity Severity{ get; set; }
    public string Message{get; set;}

    public string ModelName{get; set;}

    public LogItem(string modelName, string _Message)
    {
      ModelName = modelName;
      Severity = Severity.NONE;
      Message = _Message;
    }
    public LogItem(string modelName,Severity _Severity, string _Message)
    {
      ModelName = modelName;
      Severity = _Severity;
      Message = _Message;
    }
    public override string ToString()
    {
      // Joins date, time, model name, a 10-character severity column and the message, separated by
      // spaces.
      return Format.FullDateTime + " " + ModelName + " " + SeverityStr(Severity) + ":: "  + Message;
    }

    private string SeverityStr(Severity sev)
    {
      int length = 10;
      string severity = "";
      string space = " ";
      space = "_";
      space = ":";
      // Only this last assignment takes effect, so the padding is spaces.
      space = " ";

      // The item's own Severity is padded to 10 characters: WARNING gets 3 spaces, INFO gets 6,
      // and NONE becomes 10 spaces.
      if (Severity == Severity.NONE) {
	for (int i = 0; i < length; i++)
	  severity += space;
      }
      else
      {
	int count = length - Severity.ToString().Length;
	severity = Severity.ToString();
	for (int i = 0; i < count; i++)
	  severity += space;
      }
      return severity;

      
    }
    public void WriteLine()
    {
      try {
		// Setting the title can throw where the console has no window or output is redirected. The
		// error is printed and the line is still written.
		Console.Title = "Epaper Log Panel (" + ModelName + ")";
      }catch(Exception e)
      {
		Console.WriteLine(e.Message);
      }
      if (Severity == Severity.ERROR)
	Console.ForegroundColor = ConsoleColor.Red;
      if (Severity == Severity.WARNING)
	Console.ForegroundColor = ConsoleColor.DarkYellow;
      
      Console.WriteLine(ToString());
      // The colour is restored after every line so the next console output starts in the default
      // colour.
      Console.ForegroundColor = ConsoleColor.Gray;
      Console.ResetColor ();
    }
  }

}
