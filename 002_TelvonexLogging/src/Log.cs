/*
 * Wraps log4net behind a static facade. Init reads settings from a registry key under
 * HKEY_LOCAL_MACHINE and builds a size-rolling file appender and a debug-output appender, each
 * with its own level threshold. It registers both on the root configuration and stores a named
 * logger in the shared static field. The Info, Debug, Warn and Error methods forward to that
 * logger and do nothing while it is null, so calls made before Init, or after Init found no key,
 * are dropped.
 */
using System;
using log4net;
using log4net.Core;
using log4net.Layout;
using log4net.Appender;
using log4net.Config;
using Microsoft.Win32;

namespace Telvonex.Logging
{
    /// <summary>
    /// Logging class, implemented as log4net wrapper class
    /// </summary>
    public static class Log
    {
        // Private members
        private static log4net.ILog log;
        /// <summary>
        /// Each %property{...} prints whatever is stored under that name in log4net's context
        /// properties; this class sets none of them.
        /// </summary>
        private static readonly string fileLayoutFormat = "%date  %-5level [%property{contextStack}] [%4thread] %property{file}(%property{line}), %property{category} %property{method} <%property{objectId}> - %message%newline";
        private static readonly string consoleLayoutFormat = "[%level] - %message%newline";

        /// <summary>
        /// Init logging by using application registry key.
        /// </summary>
        /// <param name="loggerName">Name of the logger.</param>
        /// <param name="appKey">Application registry key.</param>
        /// <returns>True if no exception were found. False otherwise.</returns>
        public static bool Init(string loggerName, string appKey)
        {
            try
            {
                using RegistryKey settings = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Telvonex Communications\" + appKey);

                // A missing key is not treated as an error: nothing is configured, log stays null,
                // and Init still returns true.
                if ( settings != null )
                {
                    PatternLayout layoutFormatFile = new PatternLayout(fileLayoutFormat);
                    PatternLayout layoutFormatConsole = new PatternLayout(consoleLayoutFormat);
                    // log4net components take effect only after ActivateOptions is called, once
                    // their properties are set.
                    layoutFormatFile.ActivateOptions();
                    layoutFormatConsole.ActivateOptions();

                    RollingFileAppender rAppender = new RollingFileAppender();
                    rAppender.File = (string)settings.GetValue("logPath");
                    rAppender.Layout = layoutFormatFile;
                    rAppender.RollingStyle = RollingFileAppender.RollingMode.Size;
                    // FileSizeKB is in kilobytes, so 512 gives 524288 bytes per file before
                    // rolling. Each (int) cast throws if the value is absent or not a DWORD, which
                    // lands in the catch below.
                    rAppender.MaxFileSize = 1024 * (int)settings.GetValue("FileSizeKB");
                    rAppender.MaxSizeRollBackups = (int)settings.GetValue("NbrFiles");
                    rAppender.Threshold = ConvertLogLevelThreshold((int)settings.GetValue("DBGFile"));
                    rAppender.ActivateOptions();
                    // Configure attaches the appender to the root logger, so the named logger
                    // fetched later writes to both appenders.
                    BasicConfigurator.Configure(rAppender);

                    DebugAppender DbgAppender = new DebugAppender();
                    DbgAppender.Layout = layoutFormatConsole;
                    DbgAppender.Threshold = ConvertLogLevelThreshold((int)settings.GetValue("DBGView"));
                    DbgAppender.ActivateOptions();
                    BasicConfigurator.Configure(DbgAppender);

                    // Assigned last, so the log methods stay inactive unless every registry read
                    // above succeeded.
                    log = LogManager.GetLogger(loggerName);
                }

                return true;
            }
            catch (Exception e)
            {
                // In this overload the second argument is the category, so the exception text is
                // shown as the category label.
                System.Diagnostics.Trace.WriteLine("Failed to init logging: ", e.Message);
                return false;
            }
        }

        // Public methods:
        public static void Info(string text, params object[] args)
        {
            if (log != null)
            {
                // The text always goes through String.Format, so literal braces must be doubled
                // and each {n} needs an argument, otherwise a FormatException reaches the caller.
                log.Info(String.Format(text, args));
            }
        }

        public static void Debug(string text, params object[] args)
        {
            if (log != null)
            {
                log.Debug(String.Format(text, args));
            }
        }

        public static void Warn(string text, params object[] args)
        {
            if (log != null)
            {
                log.Warn(String.Format(text, args));
            }
        }
 
        /// <summary>
        /// The text is passed unformatted, and log4net writes the exception details after it.
        /// </summary>
        public static void Warn(string text, Exception e)
        {
            if (log != null)
            {
                log.Warn(text, e);
            }
        }

        public static void Error(string text, params object[] args)
        {
            if (log != null)
            {
                log.Error(String.Format(text, args));
            }
        }

        public static void Error(string text, Exception e)
        {
            if (log != null)
            {
                log.Error(text, e);
            }
        }

        /// <summary>
        /// Maps a registry integer to a threshold; for example, 2 keeps Info, Warn and Error but
        /// drops Debug. Zero or any value outside 1–4 yields Off, which silences that appender.
        /// </summary>
        private static Level ConvertLogLevelThreshold(int level)
        {
            switch (level)
            {
                case 1:
                    return Level.Error;

                case 2:
                    return Level.Info;

                case 3:
                    return Level.Debug;

                case 4:
                    return Level.All;

                default:
                    return Level.Off;
            }
        }
    }
}
