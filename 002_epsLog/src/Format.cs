/*
 * Formats the current local time for log lines as a date, a time, both together, or a 17-digit
 * sortable number.
 */
using System;

namespace epsLog
{
 //---------------------------------------------------------------------
  // Format 
  //---------------------------------------------------------------------
  public class Format {
	static String DateFormat = "dd/MM/yyyy";
	static String TimeFormat = "HH:mm:ss.fff"; // 25/11/2002 14:55:09.344 
	static String DateTimeIntFormat = "yyyyMMddHHmmssfff";

	public static string Date
	{
	  get{	  return DateTime.Now.ToString(Format.DateFormat);}
	}
	public static string Time
	{
	  get{ return DateTime.Now.ToString(Format.TimeFormat);}
	}
	public static string FullDateTime
	{
	  get{
	  // Reading Now once keeps the date and the time from the same instant. Separate Date and Time
	  // calls could fall on either side of midnight.
	  DateTime now = DateTime.Now;
	  return now.ToString(Format.DateFormat) + " " + now.ToString(Format.TimeFormat);
	  }
	}
	public static string FullDateTimeInt
	{
	  get{
	  return DateTime.Now.ToString (Format.DateTimeIntFormat);
	  }
	}
  }// Format
}//namespace
