/*
 * Describes a program to launch, by path and arguments, and when to launch it, and works out how
 * many minutes remain before it should run. Each constructor overload picks one Trigger from its
 * parameter types and sets the fields that trigger does not use to zero or empty strings. RunAfter
 * dispatches on RunTrigger to a per-trigger calculation, where a result of 0 means due now. The
 * interval triggers read LastRun, which is parsed with the same format string the constructors
 * write it in, so the two must stay in step; the calendar triggers only compare the clock with
 * RunOnTime, RunOnWeek and RunOnDay.
 */
using System;
using System.Linq;

namespace galbeVex
{
   public class Scheduler
    {
        public string Name { get; set; }
        public string LastRun { get; set; }
        public string ExePath { get; set; }
        public string Arguments { get; set; }
        public int RunEvery { get; set; }
        public int RunOnDay { get; set; }
        public string RunOnTime { get; set; }
        public string RunOnWeek { get; set; }
        public Trigger RunTrigger { get; set; }
        public Scheduler() { }
       
        public Scheduler ( string name, string exePath, string args)
        {
            this.Name = name;
            // Starting LastRun 12 hours in the past means an interval schedule of up to 720
            // minutes is already due on its first check: with RunEvery 30, elapsed 720 is at least
            // 30, so RunAfter returns 0.
            this.LastRun = DateTime.Now.AddHours(-12).ToString(epsHelper.Validator.DateTimeDigitFormat);
            this.ExePath = exePath;
            this.Arguments = args;
            RunTrigger =Trigger.ALWAYS;
            RunEvery = 1;
            RunOnDay = 0;
            RunOnTime = "";
            RunOnWeek = "";
        }
       public Scheduler ( string name, string exePath, string args, int runEvery,bool isMinutes)
        {
            this.Name = name;
            this.LastRun = DateTime.Now.AddHours(-12).ToString(epsHelper.Validator.DateTimeDigitFormat);
            this.ExePath = exePath;
            this.Arguments = args;
            RunTrigger =Trigger.MINUTLY;
            RunEvery = runEvery;
            RunOnDay = 0;
            RunOnTime = "";
            RunOnWeek = "";
        }
        public Scheduler(string name, string exePath, string args, int runEvery)
        {
            this.Name = name;
            this.LastRun = DateTime.Now.AddHours(-12).ToString(epsHelper.Validator.DateTimeDigitFormat);
            this.ExePath = exePath;
            this.Arguments = args;
            RunTrigger = Trigger.HOURLY;
            RunEvery = runEvery;
            RunOnDay = 0;
            RunOnTime = "";
            RunOnWeek = "";
        }
        public Scheduler(string name, string exePath, string args, string runOnTime)
        {
            this.Name = name;
            this.LastRun = DateTime.Now.AddHours(-12).ToString(epsHelper.Validator.DateTimeDigitFormat);
            this.ExePath = exePath;
            this.Arguments = args;
            RunTrigger = Trigger.DAILY;
            RunEvery = 0;
            RunOnDay = 0;
            RunOnTime = runOnTime;
            RunOnWeek ="";
        }
        public Scheduler(string name, string exePath, string args, string runOnTime, string runOnWeek)
        {
            this.Name = name;
            this.LastRun = DateTime.Now.AddHours(-12).ToString(epsHelper.Validator.DateTimeDigitFormat);
            this.ExePath = exePath;
            this.Arguments = args;
            RunTrigger = Trigger.WEEKLY;
            RunEvery = 0;
            RunOnDay = 0;
            RunOnTime = runOnTime;
            RunOnWeek = runOnWeek;
        }
        /// <summary>
        /// RunEvery is not assigned here and keeps its default of 0.
        /// </summary>
        public Scheduler(string name, string exePath, string args, int runOnDay,string runOnTime)
        {
            this.Name = name;
            this.LastRun = DateTime.Now.AddHours(-12).ToString(epsHelper.Validator.DateTimeDigitFormat);
            this.ExePath = exePath;
            this.Arguments = args;
            RunTrigger = Trigger.MONTHLY;
            RunOnDay = runOnDay;
            RunOnTime = runOnTime;
            RunOnWeek = "";
        }
        /// <summary>
        /// Returns the minutes to wait before running, or 0 when the run is due now.
        /// </summary>
        public int RunAfter()
        {
            try
            {
                switch (RunTrigger)
                {
                    case Trigger.ALWAYS:
                        return 0;

                    // MINUTLY and HOURLY both compare RunEvery against the whole minutes elapsed
                    // since LastRun.
                    case Trigger.MINUTLY:
                        return CalcHourlyMins(RunEvery);

                    case Trigger.HOURLY:
                        return CalcHourlyMins(RunEvery);

                    case Trigger.DAILY:
                        return CalcDailyMins(RunOnTime);

                    case Trigger.WEEKLY:
                        return CalcWeeklyMins(RunOnWeek,RunOnTime);

                    case Trigger.MONTHLY:
                        return CalcMonthlyMins(RunOnDay,RunOnTime);

                    // Any Trigger value without a case yields int.MaxValue, which pushes the run
                    // out indefinitely.
                    default:
                        return int.MaxValue;
                }
            }
            catch (Exception ex)
            {

                // Parse errors from the helpers, such as a RunOnTime without a colon, arrive here
                // already wrapped and are wrapped once more.
                throw new Exception("RunAfter() Error", ex);
            }
        }

        /// <summary>
        /// Compares only the day of the month with runOnDay, then the hour, then the minute. For
        /// example, runOnDay 20 on the 15th gives 5 * 1440 = 7200 minutes.
        /// </summary>
        private int CalcMonthlyMins(int runOnDay, string runOnTime)
        {
            try
            {
                var dt = DateTime.Now;
                var dayDif = runOnDay - dt.Day;
                int mins;
                if (dayDif > 0)
                {
                    mins = (dayDif) * 24 * 60;
                }
                else if (dayDif < 0)
                {
                    // Once the day has passed this month, the result is 0, so the job reads as due
                    // for the rest of the month.
                    mins = 0;
                }
                else
                {
                    // RunOnTime is split on ':' and is expected as hour then minute, for example
                    // "14:30". The minute part is read only when the hours match.
                    int hDif = int.Parse(runOnTime.Split(':')[0]) - dt.Hour;
                    if (hDif > 0)
                    {
                        mins = hDif * 60;
                    }
                    else if (hDif < 0)
                    {
                        mins = 0;
                    }
                    else
                    {
                        int mDif = int.Parse(runOnTime.Split(':')[1]) - dt.Minute;
                        if (mDif > 0)
                        {
                            mins = mDif;
                        }
                        else
                        {
                            mins = 0;
                        }
                    }
                }

                return mins;
            }
            catch (Exception ex)
            {

                throw new Exception("CalcMonthlyMins() Error", ex);
            }
        }

        private int CalcWeeklyMins(string runOnWeek,string runOnTime)
        {
            try { 
                var dt = DateTime.Now;
                // The "ddd" pattern gives the abbreviated day name in the current culture, for
                // example "Mon", so RunOnWeek must use the same culture's names.
                var dayOfWeek = DateTime.Now.ToString("ddd");
                int mins;
                // The check is a case-insensitive substring test, so a RunOnWeek such as "mon,wed"
                // matches on both days.
                if(runOnWeek.ToUpper().Contains(dayOfWeek.ToUpper())){

                    int hDif = int.Parse(runOnTime.Split(':')[0]) - dt.Hour;
                        if (hDif > 0)
                        {
                            mins = hDif * 60;
                        }
                        else if (hDif < 0)
                        {
                            mins = 0;
                        }
                        else
                        {
                            int mDif = int.Parse(runOnTime.Split(':')[1]) - dt.Minute;
                            if (mDif > 0)
                            {
                                mins = mDif;
                            }
                            else
                            {
                                mins = 0;
                            }
                        }
                    }
                    else
                    {
                    // On a day not listed, the method returns a full day, 1440 minutes, and the
                    // check is repeated later.
                    mins = 1440;
                     }

                return mins;
            }
            catch (Exception ex)
            {

                throw new Exception("CalcWeeklyMins() Error", ex);
            }
        }

        private int CalcDailyMins(string runOnTime)
        {
            try
            {
                var dt = DateTime.Now;
                int mins;
                // When the hour is still ahead, the minutes part is ignored: with "14:30" at
                // 12:45, hDif is 2 and the result is 120.
                int hDif = int.Parse(runOnTime.Split(':')[0]) - dt.Hour;
                if (hDif > 0)
                {
                    mins = hDif * 60;
                }
                else if (hDif < 0)
                {
                    // Once the hour has passed, 0 is returned for the rest of the day.
                    mins = 0;
                }
                else
                {
                    int mDif = int.Parse(runOnTime.Split(':')[1]) - dt.Minute;
                    if (mDif > 0)
                    {
                        // Same hour: with "12:50" at 12:45, the result is 5.
                        mins = mDif;
                    }
                    else
                    {
                        mins = 0;
                    }
                }

                return mins;
            }
            catch (Exception ex)
            {

                throw new Exception("CalcDailyMins() Error", ex);
            }
        }

        /// <summary>
        /// Gets minutes left in the interval as RunEvery minus the minutes elapsed since LastRun,
        /// and returns 0 once the interval has elapsed.
        /// </summary>
        private int CalcHourlyMins(int runEvery)
        {
            try
            {
                DateTime dt = DateTime.Now;
                DateTime lastDT = DateTime.Now;
                try
                {
                    // LastRun must match epsHelper.Validator.DateTimeDigitFormat exactly, or the
                    // parse throws.
                    lastDT = DateTime.ParseExact(LastRun, epsHelper.Validator.DateTimeDigitFormat,null);
                }
                catch (Exception ex)
                {
                    throw new Exception("CalcDailyMins() Error", ex);
                }

                // The cast truncates, so 29.9 elapsed minutes count as 29.
                int diff =(int) dt.Subtract(lastDT).TotalMinutes;
                if (diff >= runEvery)
                {
                    return 0;
                }
                else
                {
                    // Example: RunEvery 60 with 45 minutes elapsed returns 15.
                    return (runEvery - diff);
                }
            }
            catch (Exception ex)
            {

                throw new Exception("CalcDailyMins() Error", ex);
            }
        }
         /// <summary>
         /// Performs the same elapsed-minutes computation as CalcHourlyMins, with its own error
         /// messages.
         /// </summary>
         private int CalcMins(int runEvery)
        {
            try
            {
                DateTime dt = DateTime.Now;
                DateTime lastDT = DateTime.Now;
                try
                {
                    lastDT = DateTime.ParseExact(LastRun, epsHelper.Validator.DateTimeDigitFormat, null);
                }
                catch (Exception ex)
                {
                    throw new Exception("CalcMins() Error", ex);
                }

                int diff =(int) dt.Subtract(lastDT).TotalMinutes;
                if (diff >= runEvery)
                {
                    return 0;
                }
                else
                {
                    return (runEvery - diff);
                }
            }
            catch (Exception ex)
            {

                throw new Exception("CalcMins() Error", ex);
            }
        }
    }
}
