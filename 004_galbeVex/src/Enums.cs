namespace galbeVex
{
    /// <summary>
    /// Command-line arguments the programs pass to each other and record with their last run.
    /// </summary>
    public enum Arguments
    {
        NULL,
        Listener,
        Info,
        Status,
        Signal,
        SendProgress,
        UpdateSender,
        Register,
        Unregister
    }

    public enum Trigger
    {
        ALWAYS,
        MINUTLY,
        HOURLY,
        DAILY,
        WEEKLY,
        MONTHLY
    }

    /// <summary>
    /// Slots of Settings.SchedulerTasks: Listener to Alive for the four-slot array of Init,
    /// Search and Send for the two-slot constructor.
    /// </summary>
    public enum TaskTypeEnum
    {
        Listener = 0,
        Info = 1,
        Status = 2,
        Alive = 3,
        Search = 0,
        Send = 1
    }

    public enum PrinterType
    {
        USB
    }
}
