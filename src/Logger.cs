/*
 * Appends timestamped, leveled lines to one log file, with a single lock around writes. Nothing is
 * written until SetLogPath runs, because it is the only public way to open a file and mark the
 * logger initialized. The file name, level and size options should therefore be set before it.
 * Each Log call filters by level, may roll over to a new file at the size limit, and swallows its
 * own errors so logging never breaks the caller. DumpHex and GetContents use the same file and
 * lock.
 */
using System;
using System.IO;

namespace Dratavo.HealthMonitor
{
    /// <summary>
    /// Ordered from most to least severe; a message is written when its level is at or below the
    /// configured level.
    /// </summary>
    public enum ELogLevel
    {
        Error,
        Warning,
        Info,
        Access,
        Debug
    }

    public static class Logger
    {
        //default behavior
        private static ELogLevel sLogLevel = ELogLevel.Debug;
        private static string sLogFileFullPath = null;
        /// <summary>
        /// Set only by CreateNewLogFile. Until then, Log and DumpHex do nothing and GetContents
        /// returns null.
        /// </summary>
        private static bool _isInitialized;

        //synchronization
        private static object sLock = new object();

        //overridable defaults
        private static string sLogPath = null;
        private static string sLogFilename = null;

        //auto-growth
        private static bool sAutoGrowLogFile = false;
        /// <summary>
        /// Size in bytes at which the logger rolls to a new file; it is checked only when
        /// auto-growth is on.
        /// </summary>
        private static int sAutoGrowBytes = 100000;

        //auto-truncate
        private static bool sAutoTruncateFile = false;
        /// <summary>
        /// Size above which an existing file is deleted when it is opened, if auto-truncate is on.
        /// </summary>
        private static int sAutoTruncateBytes = 100000;

        public static ELogLevel SetLogLevel
        {
            set { sLogLevel = value; }
        }
        public static string SetLogPath
        {
            set
            {
                // The file opens immediately, so the file name must already be set. With no name
                // set, a UTC-timestamped .txt name is generated.
                sLogPath = value;
                CreateNewLogFile();
            }
        }
        public static string SetLogFilename
        {
            set { sLogFilename = value; }
        }
        public static int SetAutoGrowthMegabytes
        {
            set
            {
                // Converts megabytes to bytes, so 5 becomes 5,242,880. Setting it also turns the
                // feature on, and no setter turns it off.
                sAutoGrowBytes = value * 1048576; //1024 * 1024
                sAutoGrowLogFile = true;
            }
        }
        public static int SetAutoTruncateMegabytes
        {
            set
            {
                // Uses the same conversion. The limit applies only when a file is opened, not
                // while writing.
                sAutoTruncateBytes = value * 1048576; //1024 * 1024
                sAutoTruncateFile = true;
            }
        }

        public static string LogFileFullPath
        {
            get { return sLogFileFullPath; }
        }

        /// <summary>
        /// Filters by level: with level Info, Access and Debug messages are dropped. The prefix is
        /// built outside the lock, and only the file append is locked.
        /// </summary>
        public static void Log(ELogLevel pLevel, string pHost, string pFormat, params object[] pArgs)
        {
            if(!_isInitialized)
            {
                return;
            }
            if (pLevel <= sLogLevel && sLogFileFullPath != null)
            {
                //check size growth
                try
                {
                    GrowLogFile();
                }
                catch
                {
                }

                //never fail if logging fails
                try
                {
                    var spec = "[{0} {1}{2}] ";
                    var timestamp = DateTime.UtcNow;
                    // Produces a prefix such as "[<timestamp> Warning web1] " with a host, or
                    // "[<timestamp> Info] " without one.
                    string logEntry = string.Format(spec, timestamp.ToString("yyyy-MM-dd HH:mm:ss"), pLevel, (pHost != null ? " " + pHost : ""));
                    lock (sLock)
                    {
                        using (StreamWriter sw = File.AppendText(sLogFileFullPath))
                        {
                            // Only the message is a format string, and only when arguments are given,
                            // so braces in a host or a plain message are written as they are.
                            sw.WriteLine(logEntry + (pArgs.Length == 0 ? pFormat : string.Format(pFormat, pArgs)));
                        }
                    }
                }
                catch
                {
                    //don't do anything
                }
            }
        }

        /// <summary>
        /// Convenience overload with the message first and no host.
        /// </summary>
        public static void Log(string pFormat, ELogLevel pLevel, params object[] pArgs)
        {
            Log(pLevel, null, pFormat, pArgs);
        }

        /// <summary>
        /// Returns the whole current log file as text, or null before any file has been opened.
        /// </summary>
        public static string GetContents()
        {
            if(!_isInitialized)
            {
                return null;
            }
            lock (sLock)
            { //synchronize every time in this method so we can read an existing log while we are appending to it
                using (StreamReader sr = new StreamReader(sLogFileFullPath))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// The action and user are formatted into the prefix first, and then prefix plus reason is
        /// formatted again with pArgs when arguments are given. Braces coming from pAction are
        /// therefore read as format items in that case.
        /// </summary>
        public static void IgnoredAction(int pUserId, string pHost, string pAction, string pReason, params object[] pArgs)
        {
            string spec = string.Format("Ignored {0}: User {1}, Reason: ", pAction, pUserId);
            Log(ELogLevel.Warning, pHost, spec + pReason, pArgs);
        }

        /// <summary>
        /// Writes a byte range as space-separated hex pairs, 48 characters per line. For example,
        /// 20 bytes become 59 characters, written as one line of 16 bytes and one line of 4. The
        /// condition holds only when the level is Debug. Unlike Log, it has no try/catch, so a
        /// write error reaches the caller.
        /// </summary>
        public static void DumpHex(byte[] pBuffer, int pStart, int pLength)
        {
            if (_isInitialized && sLogLevel >= ELogLevel.Debug)
            {
                String buffer = BitConverter.ToString(pBuffer, pStart, pLength).Replace("-", " ");
                int pos = 0;
                lock (sLock)
                {
                    using (StreamWriter sw = File.AppendText(sLogFileFullPath))
                    {
                        //max of 16 bytes per 48 chars
                        while (pos < buffer.Length)
                        {
                            sw.WriteLine(buffer.Substring(pos, Math.Min(48, buffer.Length - pos)));
                            pos += 48;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the path and creates the folder if needed. It then optionally deletes an
        /// oversized old file and either creates the file or appends three blank lines to separate
        /// this session. Finally it marks the logger ready and writes "Log Opened", which passes
        /// the initialization check because the flag is set first.
        /// </summary>
        private static void CreateNewLogFile()
        {
            lock (sLock)
            {
                //calculate a fresh log file name
                sLogFileFullPath = GetLogFilename();

                if (!Directory.Exists(sLogPath))
                {
                    Directory.CreateDirectory(sLogPath);
                }
                //truncate old file
                if (sAutoTruncateFile)
                {
                    var fi = new FileInfo(sLogFileFullPath);
                    if (fi.Exists)
                    {
                        if (fi.Length > sAutoTruncateBytes)
                        {
                            try
                            {
                                fi.Delete();
                            }
                            catch
                            {
                                //continue
                            }
                        }
                    }
                }

                if (!File.Exists(sLogFileFullPath))
                {
                    using (StreamWriter sw = File.CreateText(sLogFileFullPath))
                    {
                    }
                }
                else
                {
                    using (StreamWriter sw = File.AppendText(sLogFileFullPath))
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            sw.WriteLine();
                        }
                    }
                }
            }

            _isInitialized = true;

            Logger.Log(ELogLevel.Info, null, "Log Opened");
        }

        private static string GetLogFilename()
        {
            if (sLogFilename == null)
            {
                // With no file name set, the file inside the folder is named for the time.
                return Path.Combine(sLogPath, DateTime.UtcNow.ToString("yyyy-MM-dd-HHmmss") + ".txt");
            }
            else
            {
                return Path.Combine(sLogPath, sLogFilename);
            }
        }

        private static void GrowLogFile()
        {
            if (!sAutoGrowLogFile)
            {
                return;
            }

            FileInfo fi = null;
            lock (sLock)
            {
                // Only creating the FileInfo is done under the lock; the length is read after the
                // lock is released.
                fi = new FileInfo(sLogFileFullPath);
            }

            // When the file reaches the size limit, a new file path is computed. With a fixed file
            // name that is the same file, so no new file is opened and it just keeps growing.
            if (fi.Length >= sAutoGrowBytes && GetLogFilename() != sLogFileFullPath)
            {
                CreateNewLogFile();
            }
        }
    }
}
