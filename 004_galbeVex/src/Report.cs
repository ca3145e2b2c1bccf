/*
 * Base for HID reports. It keeps a byte buffer and its length, which subclasses set through
 * SetBuffer; InputReport and OutputReport build on it.
 */
using System;

namespace galbeVex
{
    public abstract class Report
    {
        #region Card member fields

        private byte[] m_arrBuffer;
        private int m_nLength;

        #endregion Card member fields

        #region Construction

        /// <summary>
        /// The device argument is not used here; subclasses use it.
        /// </summary>
        public Report(HIDDevice oDev)
        {
        }

        #endregion Construction

        #region Public interface

        /// <summary>
        /// The length is read from the array when the buffer is set, so BufferLength stays 0 and
        /// Buffer stays null until the first call. A null array throws here.
        /// </summary>
        protected void SetBuffer(byte[] arrBytes)
        {
            m_arrBuffer = arrBytes;
            m_nLength = m_arrBuffer.Length;
        }

        public byte[] Buffer
        {
            get { return m_arrBuffer; }
        }

        public int BufferLength
        {
            get { return m_nLength; }
        }

        #endregion Public interface
    }
}
