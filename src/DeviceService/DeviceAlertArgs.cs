/*
 * Carries an alert's subject and an optional body, which defaults to empty, as event data.
 */
namespace DeviceService
{
    public class DeviceAlertArgs : System.EventArgs
    {
        public string Subject { get; set; }
        public string Body { get; set; }

        public DeviceAlertArgs(string subject, string body = "")
        {
            Subject = subject;
            Body = body;
        }
    }
}
