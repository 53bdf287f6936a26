/*
 * Sends HTML mail to a shared recipient list that HealthMonitorManager replaces at start-up. The
 * parameterless SmtpClient takes its server settings from the application configuration. Send
 * errors are logged rather than thrown.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace Dratavo.HealthMonitor
{
    public static class SimpleMailUtility
    {
        /// <summary>
        /// Default recipient, used until the list is replaced.
        /// </summary>
        private static MailAddress[] _mailAddresses = new MailAddress[]
		{
			new MailAddress("health-check-alerts@mail.example")
		};

        public static MailAddress[] MailAddresses
        {
            get
            {
                return _mailAddresses;
            }
            set
            {
                _mailAddresses = value;
            }
        }

        public static void SendMessage(string subject, string body)
        {
            MailMessage msg = new MailMessage();
            // Every recipient goes into To on a single message, so one send reaches them all.
            foreach (var address in MailAddresses)
            {
                msg.To.Add(address);
            }
            msg.From = new MailAddress("health-check-alerts@mail.example");
            msg.Subject = subject;
            msg.Body = body;
            msg.IsBodyHtml = true;

            try
            {
                using (SmtpClient smtpClient = new SmtpClient())
                {
                    smtpClient.Credentials = new NetworkCredential("SMTP_USERNAME", "SMTP_PASSWORD");
                    smtpClient.Send(msg);
                }
            }
            catch (Exception ex)
            {
                // A failed send is logged at Error and dropped without a retry.
                Logger.Log("Unable to send email: " + ex.Message + ", Stack: " + ex.StackTrace, ELogLevel.Error);
            }
            finally
            {
                msg.Dispose();
            }
        }
    }
}
