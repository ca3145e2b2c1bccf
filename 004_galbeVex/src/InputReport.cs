/*
 * Base for input reports. SetData stores the received bytes through SetBuffer and then calls
 * ProcessData, which each subclass implements to decode Buffer.
 */
namespace galbeVex
{
    public abstract class InputReport : Report
    {
        #region Abstract Methods

        public abstract void ProcessData();

        #endregion Abstract Methods

        #region Construction

        public InputReport(HIDDevice oDev)
            : base(oDev)
        {
        }

        #endregion Construction

        #region Public interface

        public void SetData(byte[] arrData)
        {
            SetBuffer(arrData);
            ProcessData();
        }

        #endregion Public interface
    }
}
