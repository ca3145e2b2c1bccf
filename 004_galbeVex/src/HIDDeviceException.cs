/*
 * Exception for HID device failures, with a factory that appends the current Win32 error code to
 * the message.
 */
using System;
using System.Runtime.InteropServices;

namespace galbeVex
{
    public class HIDDeviceException : ApplicationException
    {
        public HIDDeviceException(string strMessage)
            : base(strMessage)
        {
        }

        /// <summary>
        /// Formats the last Win32 error as eight uppercase hex digits, e.g. "Msg:open
        /// WinEr:00000005". Call it right after the failing native call, before any other call can
        /// overwrite the error.
        /// </summary>
        public static HIDDeviceException GenerateWithWinError(string strMessage)
        {
            return new HIDDeviceException(string.Format("Msg:{0} WinEr:{1:X8}",
                                                        strMessage,
                                                        Marshal.GetLastWin32Error()
                              ));
        }
    }
}
