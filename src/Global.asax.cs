/*
 * Ties the application lifecycle to the logger. Start configures and opens the log file, and end
 * records the shutdown and, when it can be read, the shutdown reason. The error and session
 * handlers do nothing.
 */
using System;
using System.Web;
using System.Web.SessionState;

namespace Dratavo.HealthMonitor
{
    public class Global : HttpApplication
    {
        void Application_Start(object sender, EventArgs e)
        {
            // The file name must be set before the path, because setting the path opens the file
            // at once with whatever name is set then. Each start gets a new file named by the UTC
            // tick count.
            Logger.SetLogFilename = DateTime.UtcNow.Ticks + ".log";
            Logger.SetLogPath = "C:\\Dratavo\\Logs\\HealthMonitor";
            // Info lets Error, Warning and Info entries through the check in Logger.Log.
            Logger.SetLogLevel = ELogLevel.Info;
            Logger.Log("Application Started", ELogLevel.Info);
        }

        void Application_End(object sender, EventArgs e)
        {
            Logger.Log("Application Ended", ELogLevel.Info);
            // Reading the shutdown reason is guarded, so a failure there only adds one more log
            // line.
            try
            {
                var shutdownReason = System.Web.Hosting.HostingEnvironment.ShutdownReason;
                Logger.Log("Application Shutdown Reason: " + shutdownReason.ToString(), ELogLevel.Info);
            }
            catch (Exception ex)
            {
                Logger.Log("Unable to determine shutdown reason: " + ex.Message, ELogLevel.Info);
            }
        }

        void Application_Error(object sender, EventArgs e) {}

        void Session_Start(object sender, EventArgs e) {}

        void Session_End(object sender, EventArgs e) {}
    }
}
