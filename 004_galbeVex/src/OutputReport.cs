/*
 * Base for output reports, whose buffer starts as a zero-filled array sized to the device's
 * OutputReportLength.
 */
namespace galbeVex
{
    public abstract class OutputReport : Report
    {
        #region Construction
        public OutputReport(HIDDevice oDev)
            : base(oDev)
        {
            SetBuffer(new byte[oDev.OutputReportLength]);
        }
        #endregion Construction
    }
}
