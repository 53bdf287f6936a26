/*
 * Holds the outcome of one health check and keeps streaks of consecutive failures in static fields
 * shared by every instance. Those fields decide when an alert or a recovery notice is mailed.
 * Creating a status is what drives the notices: the failure constructor bumps the counters and
 * calls SendAlert, and the success constructor resets them and calls SendSuccess. Each check is
 * expected to create exactly one status, in check order. The thresholds are read from appSettings
 * once, when the type is first used.
 */
using System;
using System.Configuration;
using System.Timers;

namespace Dratavo.HealthMonitor
{
    public class HealthCheckStatus
    {
        /// <summary>
        /// Time of the last alert mail. It stays set until a recovery mail goes out, which is how
        /// SendAlert throttles and how SendSuccess knows an alert was sent.
        /// </summary>
        private static DateTime? _lastNotification = null;
        /// <summary>
        /// Start of the current failure streak. The first failure sets it, the next success clears
        /// it, and it is used to report the time to resolve.
        /// </summary>
        private static DateTime? _failureTimestamp = null;
        private static TimeSpan _notificationThrottle = TimeSpan.FromMinutes(5);
        private static int _failureCount = 0;
        private static int _timeoutCount = 0;
        /// <summary>
        /// Number of timeouts that are tolerated before a timeout counts as a failed check. It can
        /// be overridden by the TimeoutIncidentThreshold app setting.
        /// </summary>
        private static readonly int TimeoutIncidentThreshold = 6;
        private static readonly int FailureAlertThreshold = 10;

        /// <summary>
        /// A missing or non-numeric setting makes int.Parse throw, so the default is kept and the
        /// fallback message is logged.
        /// </summary>
        static HealthCheckStatus()
        {
            try
            {
                TimeoutIncidentThreshold = int.Parse(ConfigurationManager.AppSettings["TimeoutIncidentThreshold"]);
                Logger.Log("Timeout incident threshold has been update to " + TimeoutIncidentThreshold, ELogLevel.Info);
            }
            catch
            {
                Logger.Log("The default timeout incident threshold of " + TimeoutIncidentThreshold + " will be used", ELogLevel.Info);
            }

            try
            {
                FailureAlertThreshold = int.Parse(ConfigurationManager.AppSettings["FailureAlertThreshold"]);
                Logger.Log("Failure alert threshold has been update to " + FailureAlertThreshold, ELogLevel.Info);
            }
            catch
            {
                Logger.Log("The default failure alert threshold of " + FailureAlertThreshold + " will be used", ELogLevel.Info);
            }
        }

        public bool IsSuccessful { get; set; }
        public TimeSpan ResponseTime { get; set; }
        public long ContentLength { get; set; }
        public string ResponseContent { get; set; }
        public FailureReason FailureReason { get; set; }
        public string FailureMessage { get; set; }
        public string Host { get; set; }

        /// <summary>
        /// Failure path. A timeout below the threshold is reported as successful: with the default
        /// 6, timeouts 1 to 5 give IsSuccessful true and content "Timeout #1" to "Timeout #5", and
        /// from the 6th on IsSuccessful keeps its default of false. Every call, tolerated or not,
        /// still counts toward the failure streak and can trigger an alert.
        /// </summary>
        public HealthCheckStatus(string host, FailureReason failureReason, string failureMessage = null, TimeSpan? responseTime = null)
        {
            Host = host;
            if (failureReason == FailureReason.Timeout)
            {
                _timeoutCount++;
                if (_timeoutCount < TimeoutIncidentThreshold)
                {
                    this.IsSuccessful = true;
                    this.ResponseContent = "Timeout #" + _timeoutCount.ToString();
                    this.ContentLength = this.ResponseContent.Length;
                }
            }
            else
            {
                this.IsSuccessful = false;
            }
            if (responseTime.HasValue)
            {
                ResponseTime = responseTime.Value;
            }
            FailureReason = failureReason;
            FailureMessage = failureMessage;

            // Only the first failure of a streak records the start time.
            if (!_failureTimestamp.HasValue)
            {
                _failureTimestamp = DateTime.UtcNow;
            }
            _failureCount++;
            this.SendAlert();
        }

        /// <summary>
        /// Success path. It zeroes both counters so the next failure starts a new streak.
        /// responseContent must not be null, because its length is read.
        /// </summary>
        public HealthCheckStatus(string host, TimeSpan responseTime, string responseContent)
        {
            Host = host;
            IsSuccessful = true;
            ResponseTime = responseTime;
            ContentLength = responseContent.Length;
            ResponseContent = responseContent;
            _failureCount = 0;
            _timeoutCount = 0;

            this.SendSuccess();
        }

        /// <summary>
        /// A recovery mail goes out only if an alert was actually sent for this streak. The streak
        /// start time is cleared either way, so the next streak starts its own.
        /// </summary>
        private void SendSuccess()
        {
            if (_failureTimestamp.HasValue)
            {
                if (_lastNotification.HasValue)
                {
                    TimeSpan duration = DateTime.UtcNow - _failureTimestamp.Value;
                    string subject = "[Resolved] " + this.Host + " on " + Environment.MachineName + " at " + DateTime.Now.ToString("h:mm:ss tt");
                    string body = "The health check failure for <b>" + this.Host + "</b> has been resolved on server <b>" + Environment.MachineName + "</b>. Time to resolve: " + duration.TotalMinutes.ToString("n0") + " minutes.";
                    SimpleMailUtility.SendMessage(subject, body);
                    _lastNotification = null;
                }
                _failureTimestamp = null;
            }
        }

        /// <summary>
        /// Mails only once the streak reaches FailureAlertThreshold (default 10), and then at most
        /// once per throttle window. The 10th failure in a row sends a mail, and failures within 5
        /// minutes of that mail stay silent. The first failure at least 5 minutes later mails again
        /// and restarts the window.
        /// </summary>
        private void SendAlert()
        {
            if (_failureCount >= FailureAlertThreshold)
            {
                TimeSpan? lastNotificationDuration = (_lastNotification.HasValue ? new TimeSpan?(DateTime.UtcNow - _lastNotification.Value) : null);
                if (!lastNotificationDuration.HasValue || lastNotificationDuration.Value >= _notificationThrottle)
                {
                    // The time is recorded before sending, and SimpleMailUtility does not rethrow
                    // send errors, so a failed mail still starts the 5-minute quiet period.
                    _lastNotification = DateTime.UtcNow;
                    string subject = "[" + this.FailureReason + "] " + this.Host + " on " + Environment.MachineName + " at " + DateTime.Now.ToString("h:mm:ss tt");
                    string body = "<p>The health check for <b>" + this.Host + "</b> has failed on <b>" + Environment.MachineName + "</b> due to a <b>" + this.FailureReason.ToString() + "</b>: " + this.FailureMessage + "</p>" +
                        "<p>This email alert was triggered, because this failure condition occurred <b>" + _failureCount.ToString() + " times</b> in a row.</p>";
                    // Which wording the body gets depends on whether an earlier alert in this
                    // streak is still recorded.
                    if (lastNotificationDuration.HasValue)
                    {
                        body += "<p>You were last notified about this event <b>" + lastNotificationDuration.Value.TotalMinutes.ToString("###,##0") + " minutes</b> ago. We will not notify you again for <b>" + _notificationThrottle.TotalMinutes.ToString("###,##0") + " minutes</b></p>";
                    }
                    else
                    {
                        body += "<p>This is your first notification of this event. We will not notify you again for <b>" + _notificationThrottle.TotalMinutes.ToString("###,##0") + " minutes.</b></p>";
                    }
                    SimpleMailUtility.SendMessage(subject, body);
                }
            }
        }
    }
}
