// Stand-in for Unity: Debug, the log. Each message goes to standard output, to the file given by
// -logFile PATH, and to Application.logMessageReceived.
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    /// <summary>Writes log messages.</summary>
    public class Debug
    {
        private static readonly object s_lock = new object();
        private static StreamWriter s_logFile;

        /// <summary>Logs a message; null is written as "Null".</summary>
        public static void Log(object message)
        {
            Write(Text(message), "", LogType.Log);
        }

        /// <summary>Logs a message; the context object only marks it in the editor.</summary>
        public static void Log(object message, Object context)
        {
            Write(Text(message), "", LogType.Log);
        }

        /// <summary>Logs a warning.</summary>
        public static void LogWarning(object message)
        {
            Write(Text(message), "", LogType.Warning);
        }

        /// <summary>Logs a warning; the context object only marks it in the editor.</summary>
        public static void LogWarning(object message, Object context)
        {
            Write(Text(message), "", LogType.Warning);
        }

        /// <summary>Logs an error, with the stack trace of the call.</summary>
        public static void LogError(object message)
        {
            Write(Text(message), new StackTrace(1, true).ToString().TrimEnd(), LogType.Error);
        }

        /// <summary>Logs an exception as "Type: message" with its stack trace.</summary>
        public static void LogException(Exception exception)
        {
            Write(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        private static string Text(object message)
        {
            return message == null ? "Null" : message.ToString();
        }

        private static void Write(string condition, string stackTrace, LogType type)
        {
            lock (s_lock)
            {
                string line = stackTrace.Length > 0 && (type == LogType.Exception || type == LogType.Error)
                    ? condition + Environment.NewLine + stackTrace
                    : condition;
                Console.Out.WriteLine(line);
                if (s_logFile != null)
                {
                    s_logFile.WriteLine(line);
                    s_logFile.Flush();
                }
            }
            Application.RaiseLog(condition, stackTrace, type);
        }

        /// <summary>Starts a new log file (-logFile PATH); "-" or null means standard output only.</summary>
        internal static void OpenLogFile(string path)
        {
            lock (s_lock)
            {
                CloseLogFile();
                if (!string.IsNullOrEmpty(path) && path != "-")
                {
                    string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                    Directory.CreateDirectory(dir);
                    s_logFile = new StreamWriter(path, false);
                }
            }
        }

        /// <summary>Closes the log file, if one is open.</summary>
        internal static void CloseLogFile()
        {
            lock (s_lock)
            {
                if (s_logFile != null)
                {
                    s_logFile.Dispose();
                    s_logFile = null;
                }
            }
        }
    }
}
