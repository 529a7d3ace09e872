/*
 * Static facade that sends plugin messages to Serilog's global logger. Its static constructor
 * configures logging once, on first use, with a log folder taken from the registry. Info, Debug
 * and Trace pass their text straight through, and Trace is written at Information level. Error and
 * both ErrorException overloads go through LogErrorInternal, which adds the caller name as a
 * prefix and attaches any exception.
 */
using Valbevel.Common.Logging;
using Valbevel.RalraVia.Utils;
using System;

namespace Valbevel.RalraVia
{
    public static class Logger
    {
        static Logger()
        {
            // GetLogPathFromRegistry returns null on any failure, so SetUpLogger can receive a
            // null path; how it handles that is up to LogManager.
            string logPath = GetLogPathFromRegistry();
            LogManager.SetUpLogger("5D_Смета", logPath);
        }

        public static void Info(string message)
        {
            Serilog.Log.Information(message);
        }

        /// <summary>
        /// A non-empty caller name becomes a prefix: ("Run", "done") logs "Run: done", while a null
        /// or empty caller logs the message unchanged.
        /// </summary>
        public static void Info(string callerMethodName, string message)
        {
            if (!String.IsNullOrEmpty(callerMethodName))
            {
                Serilog.Log.Information($"{callerMethodName}: {message}");
                return;
            }

            Serilog.Log.Information(message);
        }

        public static void Debug(string message)
        {
            Serilog.Log.Debug(message);
        }

        /// <summary>
        /// Writes at Information level rather than a verbose level, so trace text appears wherever
        /// info text does.
        /// </summary>
        public static void Trace(string message)
        {
            Serilog.Log.Information(message);
        }

        public static void Error(string callerMethodName, string message)
        {
            LogErrorInternal(callerMethodName, message);
        }

        public static void ErrorException(string callerMethodName, string message, Exception exception)
        {
            LogErrorInternal(callerMethodName, message, exception);
        }

        /// <summary>
        /// Passes an empty message, so with caller "X" the logged text is "X: " with the exception
        /// attached.
        /// </summary>
        public static void ErrorException(string callerMethodName, Exception exception)
        {
            ErrorException(callerMethodName, string.Empty, exception);
        }

        /// <summary>
        /// exception defaults to null so that plain Error shares this path; a non-null exception
        /// goes to Serilog's Error overload that records it alongside the text.
        /// </summary>
        private static void LogErrorInternal(string callerMethodName, string message, Exception exception = null)
        {
            if (!string.IsNullOrEmpty(callerMethodName))
            {
                message = $"{callerMethodName}: {message}";
            }

            if (exception != null)
            {
                Serilog.Log.Error(exception, message);
                return;
            }

            Serilog.Log.Error(message);
        }

        /// <summary>
        /// The log folder is a "log" subfolder next to the plugin file registered in the registry;
        /// for example, C:\P\addin.dll gives C:\P\log. The exception for an unset path is caught
        /// just below, so an unset path and any other failure both return null.
        /// </summary>
        private static string GetLogPathFromRegistry()
        {
            try
            {
                string addinFile = RegistryTools.GetServerPathFromRegistry();
                if (string.IsNullOrEmpty(addinFile))
                {
                    throw new Exception("Не установлен путь к плагину в реестре!");
                }

                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(addinFile), "log");
            }
            catch
            {
                return null;
            }
        }
    }
}
