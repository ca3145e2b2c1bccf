namespace galbeVex
{
    /// <summary>
    /// Stand-in for a HID device: it opens no device and only carries the output report length
    /// that OutputReport sizes its buffer by.
    /// </summary>
    public class HIDDevice
    {
        public int OutputReportLength { get; set; }
    }
}
