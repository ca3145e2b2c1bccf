/*
 * Reads and writes single values in an INI file through the Windows kernel32 profile-string
 * functions, always against the absolute path fixed when the object is built.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LocalPrinterCUpdateListener
{
    public class IniFile
    {
        string m_path = null;
        public IniFile(string path) {

            // Resolving to a full path matters because the profile functions look for a bare file
            // name in the Windows directory, not in the working directory.
            m_path = System.IO.Path.GetFullPath(path);
        }
        public void WriteValue(string sectionName, string keyName, string value)
        {
            WritePrivateProfileString(sectionName,keyName,value,m_path);
        }

        public string ReadValue(string sectionName, string keyName)
        {
            // Zero means nothing was copied, so "" is returned; otherwise the text is in the
            // shared buffer, which holds at most MaxSectionSize characters.
            if (0 != GetPrivateProfileString(sectionName, keyName, sDefault, buffer, MaxSectionSize, m_path))
            {
                return buffer.ToString();
            }
            else {
                return "";
            }

        }
        [DllImport("kernel32.dll")]
        private static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName,string lpString,string lpFileName);

        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, System.Text.StringBuilder lpReturnedString, int nSize, string lpFileName);

        public string sDefault = "";
        public const int MaxSectionSize = 32767;
        private StringBuilder buffer = new StringBuilder(MaxSectionSize);
    }
}
