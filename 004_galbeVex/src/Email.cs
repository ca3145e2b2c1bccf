/*
 * Holds SMTP mail settings. The parameterless constructor leaves every member at its type default,
 * and Init sets an explicit disabled state.
 */
namespace galbeVex
{
    public class Email
    {
        public bool UseEmail { get; set; }
        public string SMTPServer { get; set; }
        public int Port { get; set; }
        public string From { get; set; }
        public string[] To { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool EnableSSL { get; set; }

        public Email() { }

        /// <summary>
        /// Disabled state: Port is -1 and To holds one empty string rather than being an empty
        /// array.
        /// </summary>
        public void Init()
        {
            UseEmail = false;
            SMTPServer = "";
            Port = -1;
            From = "";
            To = new string[] { "" };
            Username = "";
            Password = "";
            EnableSSL = false;
        }
    }
}
