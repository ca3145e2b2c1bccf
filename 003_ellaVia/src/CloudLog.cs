/*
 * Holds one log entry (timestamp, severity, title and message) and renders it as a name/value text
 * block or as JSON for sending. The constructors that take a Log stamp Logged with the current
 * local time through InitMessage. The parameterless constructor leaves every property null.
 * GetStatus and GetMessage pull one value out of a '||'-separated key=value string, and ClearChars
 * strips a set of characters from text.
 */
using epsHelper;
using epsLog;
using galbeVex;
using lanmeNex;
using Newtonsoft.Json;
using System;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace ellaVia
{
    public class CloudLog
    {

        /// <summary>
        /// Logger handed in by the caller; stays null when the parameterless constructor is used.
        /// </summary>
        private Log log = null;
        /// <summary>
        /// Pattern for Logged: four-digit year, month and day, then 24-hour time to the second,
        /// always 19 characters long.
        /// </summary>
        private string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        public String Logged { get; set; }
        public String Severity { get; set; }
        public String Message { get; set; }
        public String Title { get; set; }
        public CloudLog()
        {
        }
        public CloudLog(Log mLog)
        {
            log = mLog;
            InitMessage();
        }

        /// <summary>
        /// Sets the content properties before InitMessage, so the timestamp and the values are all
        /// present once construction ends.
        /// </summary>
        public CloudLog(Log mLog, String theMsg, Settings settings, string sMySev, string sTitle)
        {
            log = mLog;
            Message = theMsg;
            Title = sTitle;
            Severity = sMySev;
            InitMessage();
        }
        /// <summary>
        /// Removes every character listed in strChars from txt by first turning each one into '#'
        /// and then deleting all '#', so a '#' already in txt is removed as well. Null or empty txt
        /// gives an empty string. Example: txt "a-b#c" with strChars "-" becomes "a#b#c" and then
        /// "abc".
        /// </summary>
        private string ClearChars(string txt, string strChars)
        {
            if (!String.IsNullOrEmpty(txt))
            {
                foreach (Char c in strChars.ToCharArray())
                {
                    txt = txt.Replace(c, '#');
                }
                txt = txt.Replace("#", "");
                return txt;
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Sets only the timestamp, using the local clock and DateTimeFormat.
        /// </summary>
        private void InitDateTime()
        {
            DateTime theTime = System.DateTime.Now;
            this.Logged = theTime.ToString(DateTimeFormat);
        }
        private void InitMessage()
        {
            // Logged is overwritten on every call, so it reflects the time of construction rather
            // than any earlier value.
            DateTime theTime = System.DateTime.Now;
            this.Logged = theTime.ToString(DateTimeFormat);
            PropertyInfo[] properties = this.GetType().GetProperties();
            foreach (PropertyInfo property in properties)
            {
                Type p2 = property.GetType();
                object value = property.GetValue(this, null);
                if (property.PropertyType == typeof(string))
                {
                    if (value != null)
                    {
                        value.ToString();
                    }
                }
                else if (property.PropertyType == typeof(int))
                {
                    if (value == null)
                    {
                        (-1).ToString();
                    }
                    else
                    {
                        value.ToString();
                    }
                }
                else if (property.PropertyType == typeof(bool))
                {
                    if (value == null)
                    {
                        false.ToString();
                    }
                    else
                    {
                        value.ToString();
                    }
                }
            }
        }
        /// <summary>
        /// Returns "Online" or "Sleep" from the ONLINE=... segment of a '||'-separated string,
        /// matching the key and the TRUE value case-insensitively. If several segments match, the
        /// last one wins. Example: "Name=A||Online=true" splits into "Name=A" and "Online=true" and
        /// gives "Online".
        /// </summary>
        private string GetStatus(string value)
        {
            string sShowStatus = "";
            if (value.Contains("||"))
            {
                // Turning '||' into '$' allows a single-character split, so any '$' already in the
                // text also acts as a separator.
                value = value.Replace("||", "$");

                string[] messAry = value.Split('$');
                if (messAry != null && messAry.Length > 0)
                {
                    foreach (String str in messAry)
                    {
                        if (str.ToUpper().Contains("ONLINE") && str.ToUpper().Contains("="))
                        {
                            // Only the text between the first and second '=' is read; anything
                            // other than TRUE, including an empty value, maps to Sleep.
                            sShowStatus = str.Split('=')[1].ToUpper() == "TRUE" ? "Online" : "Sleep";
                        }

                    }

                    // With no ONLINE segment the result is the whole string with '||' already
                    // turned into '$', not the original input.
                    if (sShowStatus == "")
                    {
                        sShowStatus = value;
                    }
                }
            }
            else
            {
                // Input without '||' is returned unchanged.
                sShowStatus = value;
            }
            return sShowStatus;
        }
        /// <summary>
        /// Same parsing as GetStatus but for a DISPLAY=... segment, returning the text after the
        /// first '=' with its case kept. Example: "Display=Hi||Id=7" gives "Hi".
        /// </summary>
        private string GetMessage(string value)
        {
            string sMessage = "";
            if (value.Contains("||"))
            {
                value = value.Replace("||", "$");

                string[] messAry = value.Split('$');
                if (messAry != null && messAry.Length > 0)
                {
                    foreach (String str in messAry)
                    {
                        if (str.ToUpper().Contains("DISPLAY") && str.ToUpper().Contains("="))
                        {
                            sMessage = str.Split('=')[1];
                        }

                    }
                    // An empty DISPLAY value is treated like a missing one and also falls back to
                    // the '$'-joined string.
                    if (sMessage == "")
                    {
                        sMessage = value;
                    }
                }
            }
            else
            {
                sMessage = value;
            }
            return sMessage;
        }
        /// <summary>
        /// Copies only Logged; Severity, Message and Title of this instance stay as they were.
        /// </summary>
        public void CopyObject(CloudLog msg)
        {
            this.Logged = msg.Logged;
        }
        /// <summary>
        /// Writes one "Name: value" line per public property, in the order reflection returns them,
        /// with null values shown as NA.
        /// </summary>
        public override string ToString()
        {
            PropertyInfo[] _PropertyInfos = this.GetType().GetProperties();
            var sb = new StringBuilder();
            foreach (var info in _PropertyInfos)
            {
                var value = info.GetValue(this, null) ?? "NA";
                sb.AppendLine(info.Name + ": " + value.ToString());
            }
            return sb.ToString();
        }
        /// <summary>
        /// JavaScriptSerializer includes the public properties Logged, Severity, Message and Title;
        /// the private log and DateTimeFormat fields are left out.
        /// </summary>
        public String ToJson()
        {
            var json = new JavaScriptSerializer();
            return json.Serialize(this);
        }


    }
}
