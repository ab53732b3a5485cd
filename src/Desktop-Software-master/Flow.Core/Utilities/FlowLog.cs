/*
 * Appends timestamped lines to Flow.log under the user's local application data, opening the file
 * with the first line and keeping it open. One lock serializes all writes. Info lines stay
 * buffered until an Error line flushes them, or until SaveOnExit closes the file; SaveOnExit also
 * runs at process exit.
 */
using System;
using System.IO;

namespace Flow.Core.Utilities
{
    public enum Severity
    {
        Info,
        Error
    }

    public static class FlowLog
    {
        public static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Flow", "Flow.log");

        private static readonly object mLock = new object();
        private static StreamWriter mWriter;

        static FlowLog()
        {
            // Closing the file at process exit writes out any Info lines still buffered.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => SaveOnExit();
        }

        #region Log
        public static void Log(string source, Severity severity, Exception e)
        {
            Log(source, severity, null, e);
        }

        public static void Log(string source, Severity severity, string message)
        {
            Log(source, severity, message, null);
        }

        public static void Log(string source, Severity severity, string message, Exception e)
        {
            // Each line holds the timestamp to the millisecond, the severity in brackets, the
            // source, then the message; the exception's text starts on the next line.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + severity + "] " + source;
            if (message != null)
            {
                line += " " + message;
            }
            if (e != null)
            {
                line += Environment.NewLine + e;
            }

            lock (mLock)
            {
                try
                {
                    if (mWriter == null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                        // Opened for append with ReadWrite sharing, so the log can be read, or
                        // written by another process, while Flow holds it.
                        mWriter = new StreamWriter(new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                    }
                    mWriter.WriteLine(line);
                    // Only errors are flushed at once, so an error line reaches the disk together
                    // with the Info lines before it.
                    if (severity == Severity.Error)
                    {
                        mWriter.Flush();
                    }
                }
                catch (Exception)
                {
                    // Logging must never take Flow down.
                }
            }
        }

        /// <summary>Writes every buffered line to the log file and closes it; the next line opens it again.</summary>
        public static void SaveOnExit()
        {
            lock (mLock)
            {
                try
                {
                    if (mWriter != null)
                    {
                        mWriter.Dispose();
                    }
                }
                catch (Exception)
                {
                }
                // Cleared even when Dispose threw, so the next Log call reopens the file.
                mWriter = null;
            }
        }
        #endregion
    }
}
