/*
 * Get returns an empty string and Set returns true. If Get ever raised an exception, its handler
 * would log it through LogItem with Error severity and return null.
 */
using System;
using epsLog;

namespace lanmeNex
{
    public class DataVersion
    {
        public static string Get()
        {
            try
            {
                return "";
            }
            catch (Exception e)
            {
                LogItem log = new LogItem("DataVersion", Severity.Error, e.Message);
                log.WriteLine();
                return null;
            }
        }

        public static bool Set()
        {
            return true;            
        }
    }
}
